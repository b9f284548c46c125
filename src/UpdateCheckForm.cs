namespace ScreenSnipNext;

/// <summary>
/// Shows the running version and, when the manifest offers a newer one, its date and notes;
/// downloads and verifies it, then hands it to the installer and exits the tray.
/// </summary>
internal sealed class UpdateCheckForm : Form
{
    private readonly Label _status;
    private readonly TextBox _notes;
    private readonly ProgressBar _progress;
    private readonly Button _installButton;
    private readonly Action _exitApplication;
    // Cancelled when the form closes, so a running check or download stops with it.
    private readonly CancellationTokenSource _cancellation = new();
    private UpdateInfo? _update;

    internal UpdateCheckForm(UpdateInfo? knownUpdate, Action exitApplication)
    {
        _exitApplication = exitApplication;

        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "ScreenSnipNext 更新";
        ClientSize = new Size(440, 320);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;

        var currentVersion = new Label
        {
            AutoSize = true,
            Location = new Point(22, 20),
            Text = $"当前版本：{UpdateService.CurrentVersion}",
        };

        _status = new Label
        {
            AutoSize = false,
            Location = new Point(22, 48),
            Size = new Size(396, 40),
            Text = "正在检查更新…",
        };

        _notes = new TextBox
        {
            Location = new Point(22, 92),
            Size = new Size(396, 140),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            // Out of the tab order, so the notes are not shown all selected on opening.
            TabStop = false,
        };

        _progress = new ProgressBar
        {
            Location = new Point(22, 242),
            Size = new Size(396, 18),
            Visible = false,
        };

        _installButton = new Button
        {
            Enabled = false,
            Location = new Point(228, 274),
            Size = new Size(108, 30),
            Text = "下载并安装",
        };
        _installButton.Click += InstallButtonOnClick;

        var closeButton = new Button
        {
            Location = new Point(346, 274),
            Size = new Size(72, 30),
            Text = "关闭",
        };
        closeButton.Click += (_, _) => Close();

        Controls.AddRange([currentVersion, _status, _notes, _progress, _installButton, closeButton]);
        CancelButton = closeButton;

        // The start-up check passes the update it already found, so only the menu's check asks
        // the server here.
        if (knownUpdate is null)
        {
            CheckForUpdate();
        }
        else
        {
            ShowUpdate(knownUpdate);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
        base.OnFormClosed(e);
    }

    private async void CheckForUpdate()
    {
        try
        {
            var update = await UpdateService.CheckAsync(_cancellation.Token);
            // The form may have closed while the request ran; its controls are gone then.
            if (IsDisposed)
            {
                return;
            }

            if (update is null)
            {
                _status.Text = "已是最新版本。";
                return;
            }

            ShowUpdate(update);
        }
        catch (Exception error)
        {
            if (!IsDisposed)
            {
                _status.Text = $"检查更新失败：{error.Message}";
            }
        }
    }

    private void ShowUpdate(UpdateInfo update)
    {
        _update = update;
        _status.Text = string.IsNullOrWhiteSpace(update.PublishedAt)
            ? $"发现新版本 {update.Version}"
            : $"发现新版本 {update.Version}（发布于 {update.PublishedAt}）";
        _notes.Text = string.Join(Environment.NewLine, update.Notes.Select(note => "• " + note));
        _installButton.Enabled = true;
    }

    private async void InstallButtonOnClick(object? sender, EventArgs e)
    {
        _installButton.Enabled = false;
        _progress.Value = 0;
        _progress.Visible = true;
        _status.Text = "正在下载更新…";
        try
        {
            // Without a Content-Length the fraction rests on the manifest size and may pass 1.
            var progress = new Progress<double>(value =>
            {
                if (!IsDisposed)
                {
                    _progress.Value = (int)Math.Min(100, value * 100);
                }
            });
            var updatePath = await UpdateService.DownloadAsync(_update!, progress, _cancellation.Token);
            if (IsDisposed)
            {
                return;
            }

            _status.Text = "正在安装更新…";
            UpdateService.StartInstaller(updatePath);
            Close();
            // The installer waits for this process to exit before it replaces the executable.
            _exitApplication();
        }
        catch (Exception error)
        {
            if (!IsDisposed)
            {
                _progress.Visible = false;
                _status.Text = $"更新失败：{error.Message}";
                _installButton.Enabled = true;
            }
        }
    }
}
