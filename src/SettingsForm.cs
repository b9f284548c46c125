/*
 * Shows a modal settings dialog that copies an AppSettings snapshot into checkboxes, a directory
 * box and nine hotkey boxes, then builds a candidate AppSettings from them when Save is clicked or
 * Enter is pressed. The candidate must have distinct hotkey texts and a valid recording directory
 * before it is passed to the caller's applySettings callback. Only a true return from that
 * callback sets DialogResult.OK and closes the form. Cancel or Esc closes it with
 * DialogResult.Cancel without building anything.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ScreenSnipNext;

internal sealed class SettingsForm : Form
{
    private readonly CheckBox _rightClickCopy;
    private readonly CheckBox _startWithWindows;
    private readonly CheckBox _autoCheckUpdates;
    private readonly CheckBox _recordMousePointer;
    private readonly CheckBox _recordSystemAudio;
    private readonly CheckBox _recordMicrophone;
    /// <summary>
    /// The nine hotkey boxes occupy rows 0 to 8 of the shortcut group, in the same order as the
    /// shortcuts array checked on save.
    /// </summary>
    private readonly HotkeyTextBox _captureHotkey;
    private readonly HotkeyTextBox _fullScreenCaptureHotkey;
    private readonly HotkeyTextBox _longCaptureHotkey;
    private readonly HotkeyTextBox _stopLongCaptureHotkey;
    private readonly HotkeyTextBox _ocrHotkey;
    private readonly HotkeyTextBox _fullScreenRecordingHotkey;
    private readonly HotkeyTextBox _windowRecordingHotkey;
    private readonly HotkeyTextBox _copyHotkey;
    private readonly HotkeyTextBox _stopRecordingHotkey;
    private readonly TextBox _recordingDirectory;
    /// <summary>
    /// Receives each candidate that passes both checks; its bool result decides whether the dialog
    /// closes.
    /// </summary>
    private readonly Func<AppSettings, bool> _applySettings;
    /// <summary>
    /// Snapshot taken at construction. Each save starts from a fresh Clone of it, so fields the
    /// form has no control for come from here, and a candidate the callback rejects is never built
    /// upon.
    /// </summary>
    private readonly AppSettings _original;

    internal SettingsForm(AppSettings settings, Func<AppSettings, bool> applySettings)
    {
        _original = settings.Clone();
        _applySettings = applySettings;

        // Positions and sizes below are pixels at 96 DPI; Dpi scaling enlarges them on higher-DPI
        // displays.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "ScreenSnipNext 设置";
        ClientSize = new Size(520, 735);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;

        _rightClickCopy = new CheckBox
        {
            AutoSize = true,
            Checked = settings.RightClickCopy,
            Location = new Point(22, 22),
            Text = "完成框选后，单击右键直接复制并退出",
        };

        _startWithWindows = new CheckBox
        {
            AutoSize = true,
            Checked = settings.StartWithWindows,
            Location = new Point(22, 52),
            Text = "登录 Windows 后自动启动 ScreenSnipNext",
        };

        _autoCheckUpdates = new CheckBox
        {
            AutoSize = true,
            Checked = settings.AutoCheckUpdates,
            Location = new Point(22, 82),
            Text = "启动时检查在线更新",
        };

        var recordingGroup = new GroupBox
        {
            Location = new Point(18, 118),
            Size = new Size(434, 150),
            Text = "录屏",
        };

        _recordMousePointer = new CheckBox
        {
            AutoSize = true,
            Checked = settings.RecordMousePointer,
            Location = new Point(18, 24),
            Text = "录制鼠标指针和点击位置",
        };

        _recordSystemAudio = new CheckBox
        {
            AutoSize = true,
            Checked = settings.RecordSystemAudio,
            Location = new Point(18, 51),
            Text = "同时录制系统声音",
        };

        _recordMicrophone = new CheckBox
        {
            AutoSize = true,
            Checked = settings.RecordMicrophone,
            Location = new Point(18, 78),
            Text = "同时录制默认麦克风",
        };

        var directoryLabel = new Label
        {
            AutoSize = true,
            Location = new Point(18, 117),
            Text = "保存到",
        };

        // A blank stored directory is shown as the default directory, so the box starts with a
        // real path instead of being empty.
        _recordingDirectory = new TextBox
        {
            Location = new Point(78, 113),
            Size = new Size(282, 25),
            Text = string.IsNullOrWhiteSpace(settings.RecordingDirectory)
                ? RecordingService.GetDefaultRecordingDirectory()
                : settings.RecordingDirectory,
        };

        var browseDirectoryButton = new Button
        {
            Location = new Point(366, 111),
            Size = new Size(50, 28),
            Text = "浏览",
        };
        browseDirectoryButton.Click += BrowseDirectoryOnClick;

        recordingGroup.Controls.AddRange([
            _recordMousePointer, _recordSystemAudio, _recordMicrophone,
            directoryLabel, _recordingDirectory, browseDirectoryButton,
        ]);

        var hotkeyGroup = new GroupBox
        {
            Location = new Point(18, 280),
            Size = new Size(484, 392),
            Text = "快捷键",
        };

        // The row index picks each box's vertical slot; row 8 lands at y 299 in the group, just
        // above the hint at y 332.
        _captureHotkey = AddHotkeyRow("窗口/区域截图", settings.CaptureHotkey, 0, hotkeyGroup);
        _fullScreenCaptureHotkey = AddHotkeyRow("全屏截图", settings.FullScreenCaptureHotkey, 1, hotkeyGroup);
        _longCaptureHotkey = AddHotkeyRow("长截图", settings.LongCaptureHotkey, 2, hotkeyGroup);
        _stopLongCaptureHotkey = AddHotkeyRow("完成长截图", settings.StopLongCaptureHotkey, 3, hotkeyGroup);
        _ocrHotkey = AddHotkeyRow("截图文字识别", settings.OcrHotkey, 4, hotkeyGroup);
        _fullScreenRecordingHotkey = AddHotkeyRow("全屏录屏", settings.FullScreenRecordingHotkey, 5, hotkeyGroup);
        _windowRecordingHotkey = AddHotkeyRow("指定窗口录屏", settings.WindowRecordingHotkey, 6, hotkeyGroup);
        _copyHotkey = AddHotkeyRow("复制（截图界面内）", settings.CopyHotkey, 7, hotkeyGroup);
        _stopRecordingHotkey = AddHotkeyRow("停止录屏", settings.StopRecordingHotkey, 8, hotkeyGroup);

        var hint = new Label
        {
            AutoSize = false,
            Location = new Point(18, 332),
            Size = new Size(446, 46),
            ForeColor = SystemColors.GrayText,
            Text = "点击输入框后直接按下新的组合快捷键，必须包含修饰键。长截图进行中按完成后保留当前拼接结果，按 Esc 取消。",
        };
        hotkeyGroup.Controls.Add(hint);

        var saveButton = new Button
        {
            Location = new Point(328, 688),
            Size = new Size(82, 30),
            Text = "保存",
        };
        saveButton.Click += SaveButtonOnClick;

        var cancelButton = new Button
        {
            DialogResult = DialogResult.Cancel,
            Location = new Point(420, 688),
            Size = new Size(82, 30),
            Text = "取消",
        };

        Controls.AddRange([_rightClickCopy, _startWithWindows, _autoCheckUpdates, recordingGroup,
            hotkeyGroup, saveButton, cancelButton]);
        // Enter runs SaveButtonOnClick through AcceptButton, and Esc maps to the cancel button,
        // whose DialogResult closes the form.
        AcceptButton = saveButton;
        CancelButton = cancelButton;
    }

    private void BrowseDirectoryOnClick(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "选择录屏保存目录",
            ShowNewFolderButton = true,
            SelectedPath = Directory.Exists(_recordingDirectory.Text)
                ? _recordingDirectory.Text
                : RecordingService.GetDefaultRecordingDirectory(),
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // Only an OK result replaces the text; cancelling the folder dialog leaves the typed
            // value as it was.
            _recordingDirectory.Text = dialog.SelectedPath;
        }
    }

    private void SaveButtonOnClick(object? sender, EventArgs e)
    {
        var candidate = _original.Clone();
        candidate.RightClickCopy = _rightClickCopy.Checked;
        candidate.StartWithWindows = _startWithWindows.Checked;
        candidate.AutoCheckUpdates = _autoCheckUpdates.Checked;
        candidate.RecordMousePointer = _recordMousePointer.Checked;
        candidate.RecordSystemAudio = _recordSystemAudio.Checked;
        candidate.RecordMicrophone = _recordMicrophone.Checked;
        // Hotkeys are stored as their display text, which is also what the duplicate check below
        // compares.
        candidate.CaptureHotkey = _captureHotkey.Binding.DisplayText;
        candidate.FullScreenCaptureHotkey = _fullScreenCaptureHotkey.Binding.DisplayText;
        candidate.LongCaptureHotkey = _longCaptureHotkey.Binding.DisplayText;
        candidate.StopLongCaptureHotkey = _stopLongCaptureHotkey.Binding.DisplayText;
        candidate.OcrHotkey = _ocrHotkey.Binding.DisplayText;
        candidate.FullScreenRecordingHotkey = _fullScreenRecordingHotkey.Binding.DisplayText;
        candidate.WindowRecordingHotkey = _windowRecordingHotkey.Binding.DisplayText;
        candidate.CopyHotkey = _copyHotkey.Binding.DisplayText;
        candidate.StopRecordingHotkey = _stopRecordingHotkey.Binding.DisplayText;
        // Blank input falls back to the default directory; anything else is stored trimmed, while
        // the browse fallback tests the untrimmed text.
        candidate.RecordingDirectory = string.IsNullOrWhiteSpace(_recordingDirectory.Text)
            ? RecordingService.GetDefaultRecordingDirectory()
            : _recordingDirectory.Text.Trim();

        string[] shortcuts =
        [
            candidate.CaptureHotkey,
            candidate.FullScreenCaptureHotkey,
            candidate.LongCaptureHotkey,
            candidate.StopLongCaptureHotkey,
            candidate.OcrHotkey,
            candidate.FullScreenRecordingHotkey,
            candidate.WindowRecordingHotkey,
            candidate.CopyHotkey,
            candidate.StopRecordingHotkey,
        ];
        // Compares the nine texts ignoring case: if two boxes show the same text, Distinct yields
        // 8 against a length of 9, so a warning appears, the dialog stays open and no callback is
        // made.
        if (shortcuts.Distinct(StringComparer.OrdinalIgnoreCase).Count() != shortcuts.Length)
        {
            MessageBox.Show(this, "所有全局快捷键和截图界面内复制快捷键必须使用不同的组合。", "ScreenSnip",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Runs only once the hotkeys are distinct; any exception it throws is shown by its
            // message and keeps the dialog open, so an unusable directory never reaches the
            // callback.
            RecordingService.ValidateRecordingDirectory(candidate.RecordingDirectory);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "ScreenSnipNext", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The caller decides whether the candidate takes effect. A false return keeps the dialog
        // open, and _original is left untouched. The save button carries no DialogResult: Mono
        // closes a modal form as soon as a button sets one, before this handler could undo it.
        if (_applySettings(candidate))
        {
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }
    }

    private static HotkeyTextBox AddHotkeyRow(string labelText, string shortcut, int row, GroupBox group)
    {
        // Rows are 34 pixels apart starting at 27, so row 2 gives top 95; the label is moved 5
        // pixels lower to line up with the taller input.
        var top = 27 + row * 34;
        var label = new Label
        {
            AutoSize = true,
            Location = new Point(18, top + 5),
            Text = labelText,
        };
        HotkeyBinding.TryParse(shortcut, out var binding);
        var input = new HotkeyTextBox(binding)
        {
            Location = new Point(150, top),
            Size = new Size(310, 26),
        };
        // Both controls go into the group, so their locations are relative to it.
        group.Controls.Add(label);
        group.Controls.Add(input);
        return input;
    }
}
