namespace ScreenSnipNext;

/// <summary>
/// Edits one MP4: preview at a chosen time, trim, crop, scale and captions, then export through
/// VideoEditingService with progress and cancel. Service errors are shown in the status line.
/// </summary>
internal sealed class VideoEditorForm : Form
{
    private readonly Label _sourceLabel;
    private readonly PictureBox _preview;
    private readonly TrackBar _position;
    private readonly Label _positionLabel;
    private readonly NumericUpDown _trimStart;
    private readonly NumericUpDown _trimEnd;
    private readonly NumericUpDown _cropLeft;
    private readonly NumericUpDown _cropTop;
    private readonly NumericUpDown _cropRight;
    private readonly NumericUpDown _cropBottom;
    private readonly NumericUpDown _scale;
    private readonly NumericUpDown _subtitleStart;
    private readonly NumericUpDown _subtitleEnd;
    private readonly TextBox _subtitleText;
    private readonly ListBox _subtitles;
    private readonly List<VideoSubtitle> _subtitleItems = [];
    private readonly Button _openButton;
    private readonly Button _exportButton;
    private readonly Button _cancelButton;
    private readonly ProgressBar _progress;
    private readonly Label _status;
    private readonly string? _initialPath;
    private string? _sourcePath;
    private CancellationTokenSource? _export;
    private int _previewRequest;

    internal VideoEditorForm(string? sourcePath)
    {
        _initialPath = sourcePath;
        AutoScaleDimensions = new SizeF(96F, 96F);
        // Coordinates below are written for 96 DPI and are scaled to the monitor's DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "编辑录像 - ScreenSnipNext";
        ClientSize = new Size(820, 530);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        _openButton = new Button { Location = new Point(12, 12), Size = new Size(82, 30), Text = "打开…" };
        _openButton.Click += OpenOnClick;
        _sourceLabel = new Label
        {
            AutoEllipsis = true,
            Location = new Point(104, 18),
            Size = new Size(700, 22),
            Text = "未打开视频",
        };
        _preview = new PictureBox
        {
            BackColor = Color.Black,
            Location = new Point(12, 52),
            Size = new Size(480, 270),
            SizeMode = PictureBoxSizeMode.Zoom,
        };
        _position = new TrackBar { Location = new Point(12, 330), Size = new Size(380, 45), TickStyle = TickStyle.None };
        _position.ValueChanged += (_, _) => ShowPreview();
        _positionLabel = new Label { Location = new Point(400, 334), Size = new Size(92, 22), Text = "预览 0.0 秒" };

        var editGroup = new GroupBox { Location = new Point(508, 48), Size = new Size(300, 224), Text = "裁剪与缩放" };
        _trimStart = AddNumber(editGroup, "开头去掉（秒）", 18, 24, 86400, 2);
        _trimEnd = AddNumber(editGroup, "结尾去掉（秒）", 158, 24, 86400, 2);
        _cropLeft = AddNumber(editGroup, "左边距（像素）", 18, 74, 10000, 0);
        _cropTop = AddNumber(editGroup, "上边距（像素）", 158, 74, 10000, 0);
        _cropRight = AddNumber(editGroup, "右边距（像素）", 18, 124, 10000, 0);
        _cropBottom = AddNumber(editGroup, "下边距（像素）", 158, 124, 10000, 0);
        _scale = AddNumber(editGroup, "缩放比例（0.1 - 2）", 18, 174, 2, 2);
        _scale.Minimum = 0.1M;
        _scale.Increment = 0.1M;
        _scale.Value = 1;

        var subtitleGroup = new GroupBox { Location = new Point(508, 282), Size = new Size(300, 190), Text = "字幕" };
        _subtitleStart = AddNumber(subtitleGroup, "开始（秒）", 18, 24, 86400, 2);
        _subtitleEnd = AddNumber(subtitleGroup, "结束（秒）", 158, 24, 86400, 2);
        _subtitleText = new TextBox { Location = new Point(18, 76), Size = new Size(190, 25) };
        var addSubtitleButton = new Button { Location = new Point(214, 74), Size = new Size(68, 28), Text = "添加" };
        addSubtitleButton.Click += AddSubtitleOnClick;
        _subtitles = new ListBox { Location = new Point(18, 110), Size = new Size(190, 70) };
        var removeSubtitleButton = new Button { Location = new Point(214, 110), Size = new Size(68, 28), Text = "删除" };
        removeSubtitleButton.Click += RemoveSubtitleOnClick;
        subtitleGroup.Controls.AddRange([_subtitleText, addSubtitleButton, _subtitles, removeSubtitleButton]);

        _exportButton = new Button
        {
            Enabled = false,
            Location = new Point(12, 488),
            Size = new Size(82, 30),
            Text = "导出…",
        };
        _exportButton.Click += ExportOnClick;
        _cancelButton = new Button { Enabled = false, Location = new Point(102, 488), Size = new Size(82, 30), Text = "取消" };
        _cancelButton.Click += (_, _) => _export?.Cancel();
        _progress = new ProgressBar { Location = new Point(196, 492), Size = new Size(612, 22) };
        _status = new Label { Location = new Point(12, 384), Size = new Size(480, 90) };

        Controls.AddRange([_openButton, _sourceLabel, _preview, _position, _positionLabel, editGroup, subtitleGroup,
            _exportButton, _cancelButton, _progress, _status]);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_initialPath is null)
        {
            SetStatus("请点击“打开…”选择一个 MP4 视频。");
        }
        else
        {
            LoadSource(_initialPath);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // A running export is cancelled so ffmpeg does not keep working for a closed window.
        _export?.Cancel();
        _preview.Image?.Dispose();
        base.OnFormClosed(e);
    }

    private static NumericUpDown AddNumber(GroupBox group, string labelText, int x, int y, int maximum, int decimals)
    {
        var input = new NumericUpDown
        {
            DecimalPlaces = decimals,
            Location = new Point(x, y + 20),
            Maximum = maximum,
            Size = new Size(110, 25),
        };
        group.Controls.Add(new Label { AutoSize = true, Location = new Point(x - 2, y), Text = labelText });
        group.Controls.Add(input);
        return input;
    }

    private static TimeSpan Seconds(NumericUpDown input) => TimeSpan.FromSeconds((double)input.Value);

    private void SetStatus(string text, bool error = false)
    {
        _status.ForeColor = error ? Color.Firebrick : SystemColors.ControlText;
        _status.Text = text;
    }

    private void OpenOnClick(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "MP4 视频|*.mp4|所有文件|*.*",
            InitialDirectory = _sourcePath is null
                ? RecordingService.GetDefaultRecordingDirectory()
                : Path.GetDirectoryName(_sourcePath),
            Title = "打开视频",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            LoadSource(dialog.FileName);
        }
    }

    private async void LoadSource(string path)
    {
        SetStatus("正在读取视频…");
        try
        {
            var info = await VideoEditingService.InspectAsync(path);
            _sourcePath = path;
            _sourceLabel.Text =
                $"{Path.GetFileName(path)} · 时长 {info.Duration.TotalSeconds:0.00} 秒 · {info.Width}×{info.Height}";
            // The slider moves in tenths of a second and stops short of the end, where no frame is left.
            _position.Maximum = Math.Max(0, (int)Math.Ceiling(info.Duration.TotalSeconds * 10) - 1);
            _position.Value = 0;
            _exportButton.Enabled = true;
            SetStatus("");
            ShowPreview();
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message, error: true);
        }
    }

    private async void ShowPreview()
    {
        if (_sourcePath is null)
        {
            return;
        }

        var request = ++_previewRequest;
        var position = TimeSpan.FromSeconds(_position.Value / 10.0);
        _positionLabel.Text = $"预览 {position.TotalSeconds:0.0} 秒";
        try
        {
            var frame = await VideoEditingService.GetThumbnailAsync(_sourcePath, position, _preview.Width, _preview.Height);
            // A newer request (the slider moved on) or a closed form discards this frame.
            if (request != _previewRequest || IsDisposed)
            {
                frame.Dispose();
                return;
            }

            _preview.Image?.Dispose();
            _preview.Image = frame;
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message, error: true);
        }
    }

    private void AddSubtitleOnClick(object? sender, EventArgs e)
    {
        var subtitle = new VideoSubtitle(Seconds(_subtitleStart), Seconds(_subtitleEnd), _subtitleText.Text);
        _subtitleItems.Add(subtitle);
        _subtitles.Items.Add($"{subtitle.Start.TotalSeconds:0.00}-{subtitle.End.TotalSeconds:0.00} 秒  {subtitle.Text}");
        _subtitleText.Clear();
    }

    private void RemoveSubtitleOnClick(object? sender, EventArgs e)
    {
        var index = _subtitles.SelectedIndex;
        if (index >= 0)
        {
            _subtitleItems.RemoveAt(index);
            _subtitles.Items.RemoveAt(index);
        }
    }

    private async void ExportOnClick(object? sender, EventArgs e)
    {
        if (_sourcePath is null)
        {
            return;
        }

        using var dialog = new SaveFileDialog
        {
            DefaultExt = "mp4",
            FileName = Path.GetFileNameWithoutExtension(_sourcePath) + "-编辑.mp4",
            Filter = "MP4 视频|*.mp4",
            InitialDirectory = Path.GetDirectoryName(_sourcePath),
            Title = "导出视频",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var request = new VideoEditRequest(_sourcePath, dialog.FileName, Seconds(_trimStart), Seconds(_trimEnd),
            (int)_cropLeft.Value, (int)_cropTop.Value, (int)_cropRight.Value, (int)_cropBottom.Value,
            (double)_scale.Value, [.. _subtitleItems]);
        using var export = new CancellationTokenSource();
        _export = export;
        SetExporting(true);
        try
        {
            var result = await VideoEditingService.RenderAsync(
                request, new Progress<double>(value => _progress.Value = (int)(value * 100)), export.Token);
            _progress.Value = 100;
            SetStatus($"已导出 {Path.GetFileName(result.OutputPath)} · 时长 {result.TrimmedDuration.TotalSeconds:0.00} 秒" +
                $" · {result.OutputWidth}×{result.OutputHeight}");
        }
        catch (OperationCanceledException)
        {
            SetStatus("已取消导出。");
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message, error: true);
        }
        finally
        {
            // Cleared before the using disposes the source, so the cancel button never reaches a disposed one.
            _export = null;
            SetExporting(false);
        }
    }

    private void SetExporting(bool exporting)
    {
        _openButton.Enabled = !exporting;
        _exportButton.Enabled = !exporting;
        _cancelButton.Enabled = exporting;
        if (exporting)
        {
            _progress.Value = 0;
            SetStatus("正在导出…");
        }
    }
}
