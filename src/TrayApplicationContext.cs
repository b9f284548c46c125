/*
 * Runs a screen capture and recording tool from the notification area. The constructor loads
 * settings, builds the tray menu, registers global hotkeys and may schedule one startup action;
 * menu items, hotkeys and the tray double-click all lead into a small set of entry methods.
 * Boolean flags shared by those methods are checked before new work starts, so overlapping
 * captures, editors, pickers and recordings are refused. Recording runs through a service whose
 * Completed and Failed events are posted back to the UI thread, where they reset menus and the
 * HUD. Shutdown goes through one teardown method that disposes timers, hotkey windows and the tray
 * icon before ending the message loop.
 */
using System.Windows.Forms;

namespace ScreenSnipNext;

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    private readonly Icon _applicationIcon;
    private readonly HotkeyWindow _captureHotkeyWindow;
    private readonly HotkeyWindow _fullScreenCaptureHotkeyWindow;
    private readonly HotkeyWindow _longCaptureHotkeyWindow;
    private readonly HotkeyWindow _ocrHotkeyWindow;
    private readonly HotkeyWindow _fullScreenRecordingHotkeyWindow;
    private readonly HotkeyWindow _windowRecordingHotkeyWindow;
    private readonly HotkeyWindow _stopRecordingHotkeyWindow;
    private readonly System.Windows.Forms.Timer _recordingTargetTimer;
    private readonly ToolStripMenuItem _captureMenuItem;
    private readonly ToolStripMenuItem _fullScreenCaptureMenuItem;
    private readonly ToolStripMenuItem _recordScreenMenuItem;
    private readonly ToolStripMenuItem _recordWindowMenuItem;
    private readonly ToolStripMenuItem _stopRecordingMenuItem;
    /// <summary>
    /// A hidden control used only as a BeginInvoke target, so that work raised on other threads
    /// runs on the thread that created the tray UI.
    /// </summary>
    private readonly Control _uiDispatcher = new();
    private readonly RecordingService _recordingService = new();
    /// <summary>
    /// Created only when the launch asked for a capture or the settings window. Otherwise it stays
    /// null, which is why the exit path uses null-conditional calls on it.
    /// </summary>
    private readonly System.Windows.Forms.Timer? _startupCaptureTimer;
    private AppSettings _settings;
    private RecordingHudForm? _recordingHud;
    /// <summary>
    /// Set while a screenshot overlay is open. It is cleared by the overlay's close callback, or in
    /// the catch block if the start fails. Together with the flags below, it gates the capture and
    /// recording entry points.
    /// </summary>
    private bool _captureActive;
    private bool _ocrActive;
    private bool _editingActive;
    private bool _videoEditorActive;
    private bool _updateCheckActive;
    private bool _recordingPickerActive;
    private bool _recordingActive;
    /// <summary>
    /// Set when the user confirms exit during a recording. The completion or failure handler then
    /// performs the real exit once the service reports back.
    /// </summary>
    private bool _exitAfterRecording;
    /// <summary>
    /// True when the stop came from an external cancel request. HandleRecordingCompleted then
    /// deletes the file. It is reset to false each time a recording begins.
    /// </summary>
    private bool _recordingCancelled;
    /// <summary>
    /// Zero for full-screen recordings, which makes MonitorRecordingWindow skip its window checks.
    /// </summary>
    private IntPtr _recordingWindowHandle;
    /// <summary>
    /// Remembered so the video editor can open the latest recording.
    /// </summary>
    private string? _lastRecordingPath;

    internal TrayApplicationContext(StartupRequest startupRequest, bool settingsOnStart = false)
    {
        // Any request other than None counts as a capture request. FullScreenCapture is told apart
        // later, inside the startup timer.
        var captureOnStart = startupRequest != StartupRequest.None;
        _settings = SettingsStore.Load();
        // Forcing the handle here is what lets RunOnUiThread post work. Without a handle,
        // RunOnUiThread drops every action.
        _uiDispatcher.CreateControl();
        // Both service events are posted to the UI thread before they touch menus, the HUD or the
        // tray icon.
        _recordingService.Completed += (_, eventArgs) => RunOnUiThread(() => HandleRecordingCompleted(eventArgs.FilePath));
        _recordingService.Failed += (_, eventArgs) => RunOnUiThread(() => HandleRecordingFailed(eventArgs.Error, eventArgs.FilePath));
        // Startup registration is re-applied on each launch while the setting is on. The result is
        // ignored here.
        if (_settings.StartWithWindows)
        {
            StartupManager.TrySetEnabled(enabled: true, out _);
        }

        // If no icon can be extracted, a clone of the system icon is used, so the Dispose in
        // ExitApplicationCore acts on an instance this class owns.
        _applicationIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
            ?? (Icon)SystemIcons.Application.Clone();

        var menu = new ContextMenuStrip();
        _captureMenuItem = new ToolStripMenuItem("窗口/区域截图", null, (_, _) => StartCapture())
        {
            ShortcutKeyDisplayString = _settings.CaptureHotkey,
        };
        _fullScreenCaptureMenuItem = new ToolStripMenuItem("截取整个屏幕", null, (_, _) => CaptureFullScreen())
        {
            ShortcutKeyDisplayString = _settings.FullScreenCaptureHotkey,
        };
        var recordingMenu = new ToolStripMenuItem("录屏");
        _recordScreenMenuItem = new ToolStripMenuItem("录制全屏", null, (_, _) => StartFullScreenRecording())
        {
            ShortcutKeyDisplayString = _settings.FullScreenRecordingHotkey,
        };
        _recordWindowMenuItem = new ToolStripMenuItem("录制指定窗口…", null, (_, _) => StartWindowRecording())
        {
            ShortcutKeyDisplayString = _settings.WindowRecordingHotkey,
        };
        // Starts disabled. BeginRecording enables it; StopRecording and ResetRecordingState
        // disable it again.
        _stopRecordingMenuItem = new ToolStripMenuItem("停止录屏", null, (_, _) => StopRecording())
        {
            Enabled = false,
            ShortcutKeyDisplayString = _settings.StopRecordingHotkey,
        };
        var openRecordingsMenuItem = new ToolStripMenuItem("打开录屏文件夹", null, (_, _) => OpenRecordingFolder());
        var editVideoMenuItem = new ToolStripMenuItem("编辑录像…", null, (_, _) => OpenVideoEditor());
        recordingMenu.DropDownItems.AddRange(new ToolStripItem[]
        {
            _recordScreenMenuItem,
            _recordWindowMenuItem,
            new ToolStripSeparator(),
            _stopRecordingMenuItem,
            openRecordingsMenuItem,
            editVideoMenuItem,
        });
        menu.Items.Add(_captureMenuItem);
        menu.Items.Add(_fullScreenCaptureMenuItem);
        menu.Items.Add(recordingMenu);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("检查更新…", null, (_, _) => ShowUpdateCheck());
        menu.Items.Add("设置", null, (_, _) => ShowSettings());
        menu.Items.Add("退出", null, (_, _) => ExitApplication());

        _trayIcon = new NotifyIcon
        {
            Icon = _applicationIcon,
            Text = "ScreenSnipNext",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _trayIcon.DoubleClick += (_, _) => StartCapture();
        // StartCapture is also handed to HotkeyActionDispatcher.Listen, giving a further route
        // into a window/region capture besides the tray and the hotkey windows.
        HotkeyActionDispatcher.Listen(StartCapture);

        // Each HotkeyWindow holds one callback. Key binding happens separately in
        // TryRegisterHotkeys, so settings can rebind keys on these same windows. Long capture and
        // OCR reuse StartCapture with a different intent.
        _captureHotkeyWindow = new HotkeyWindow(StartCapture);
        _fullScreenCaptureHotkeyWindow = new HotkeyWindow(CaptureFullScreen);
        _longCaptureHotkeyWindow = new HotkeyWindow(() => StartCapture(CaptureIntent.LongCapture));
        _ocrHotkeyWindow = new HotkeyWindow(() => StartCapture(CaptureIntent.Ocr));
        _fullScreenRecordingHotkeyWindow = new HotkeyWindow(StartFullScreenRecording);
        _windowRecordingHotkeyWindow = new HotkeyWindow(StartWindowRecording);
        _stopRecordingHotkeyWindow = new HotkeyWindow(StopRecording);
        // At startup, failed keys only produce a balloon. The app keeps running with whatever keys
        // did register.
        TryRegisterHotkeys(_settings, showWarnings: true);
        // Started only while recording. Its two Tick handlers check the target window and poll for
        // stop or cancel requests, once a second.
        _recordingTargetTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _recordingTargetTimer.Tick += (_, _) => MonitorRecordingWindow();
        // Another launch's /record-stop or /record-cancel arrives as a request file.
        _recordingTargetTimer.Tick += (_, _) =>
        {
            // A non-null result means a request was found. True marks the recording as cancelled,
            // so the file is deleted on completion; false is a plain stop.
            if (SourceRecorder.Core.ScreenRecorderService.TakeRequest() is { } cancel)
            {
                _recordingCancelled = cancel;
                StopRecording();
            }
        };

        if (captureOnStart || settingsOnStart)
        {
            // The 250 ms delay runs the action after the constructor has returned. The timer stops
            // and disposes itself on its first tick, so the action runs once.
            _startupCaptureTimer = new System.Windows.Forms.Timer { Interval = 250 };
            _startupCaptureTimer.Tick += (_, _) =>
            {
                _startupCaptureTimer.Stop();
                _startupCaptureTimer.Dispose();
                // A FullScreenCapture request gives a full-screen copy, and any other request
                // gives a region capture. With no capture request, the timer only exists because
                // of settingsOnStart, so the settings dialog opens.
                if (startupRequest == StartupRequest.FullScreenCapture)
                {
                    CaptureFullScreen();
                }
                else if (captureOnStart)
                {
                    StartCapture();
                }
                else
                {
                    ShowSettings();
                }
            };
            _startupCaptureTimer.Start();
        }

        // The automatic update check runs only on a plain launch. The task is discarded because
        // the method catches its own exceptions.
        if (!captureOnStart && !settingsOnStart && _settings.AutoCheckUpdates)
        {
            _ = CheckForUpdatesAtStartupAsync();
        }
    }

    private void StartCapture() => StartCapture(CaptureIntent.WindowOrRegion);

    private void StartCapture(CaptureIntent intent)
    {
        // Refuses while any capture, editor, picker or recording is active, so repeated hotkey
        // presses cannot stack overlays.
        if (_captureActive || _ocrActive || _editingActive || _videoEditorActive || _recordingActive || _recordingPickerActive)
        {
            return;
        }

        try
        {
            // The screen is grabbed before the overlay form exists, so the overlay cannot appear
            // in the image. The cursor position picks the window to highlight first.
            var screenshot = ScreenCapture.CaptureVirtualScreen(out var virtualBounds);
            NativeMethods.GetCursorPos(out var cursor);
            var hoveredWindow = WindowDetector.FindVisibleWindow(new System.Drawing.Point(cursor.X, cursor.Y));
            // The flag is set only after the grab succeeds. The catch block clears it in case
            // building or showing the overlay throws.
            _captureActive = true;
            // The overlay gets BeginOcr and BeginEdit to hand off the selected image, plus a
            // callback that clears _captureActive when it is done.
            var captureForm = new ScreenshotOverlayForm(
                screenshot,
                virtualBounds,
                hoveredWindow,
                _settings,
                intent,
                BeginOcr,
                BeginEdit,
                () => _captureActive = false);
            captureForm.Show();
            captureForm.Activate();
        }
        catch (Exception error)
        {
            _captureActive = false;
            ShowError("截图失败", error.Message);
        }
    }

    private void CaptureFullScreen()
    {
        if (_captureActive || _ocrActive || _editingActive || _videoEditorActive || _recordingActive || _recordingPickerActive)
        {
            return;
        }

        try
        {
            // Only the monitor under the cursor is captured, not the whole virtual desktop. The
            // bitmap is disposed after the clipboard copy; a 1920×1080 monitor gives the text
            // "1920 × 1080".
            var screen = Screen.FromPoint(Cursor.Position);
            using var capture = ScreenCapture.CaptureRegion(screen.Bounds);
            ClipboardService.SetImage(capture);
            _trayIcon.BalloonTipTitle = "全屏截图已复制";
            _trayIcon.BalloonTipText = $"{capture.Width} × {capture.Height}，可立即粘贴使用。";
            _trayIcon.ShowBalloonTip(2200);
        }
        catch (Exception error)
        {
            ShowError("全屏截图失败", error.Message);
        }
    }

    /// <summary>
    /// async void because it is invoked straight from menu and hotkey handlers. The screen is
    /// chosen before the 220 ms wait, so moving the cursor during the wait does not change the
    /// target.
    /// </summary>
    private async void StartFullScreenRecording()
    {
        if (_captureActive || _ocrActive || _editingActive || _videoEditorActive || _recordingActive || _recordingPickerActive)
        {
            return;
        }

        var screen = Screen.FromPoint(Cursor.Position);
        await Task.Delay(220);
        // A zero window handle plus a device name asks for a screen recording. Window recordings
        // pass a handle and a null device name instead.
        var request = new RecordingRequest(
            IntPtr.Zero,
            screen.DeviceName,
            _settings.RecordMousePointer,
            _settings.RecordSystemAudio,
            _settings.RecordMicrophone,
            _settings.RecordingDirectory);
        BeginRecording(request, "屏幕 " + screen.DeviceName);
    }

    private void StartWindowRecording()
    {
        if (_captureActive || _ocrActive || _editingActive || _videoEditorActive || _recordingActive || _recordingPickerActive)
        {
            return;
        }

        try
        {
            // Freezes the desktop the same way StartCapture does. The picker flag stays set until
            // the picker reports either a choice or a cancel.
            var screenshot = ScreenCapture.CaptureVirtualScreen(out var virtualBounds);
            NativeMethods.GetCursorPos(out var cursor);
            var hoveredWindow = WindowDetector.FindVisibleWindowInfo(new System.Drawing.Point(cursor.X, cursor.Y));
            _recordingPickerActive = true;
            // The first callback runs on a choice: it clears the picker flag, then starts the
            // recording. The second callback only clears the flag.
            var picker = new RecordingWindowPickerForm(screenshot, virtualBounds, hoveredWindow, target =>
            {
                _recordingPickerActive = false;
                StartWindowRecordingCore(target);
            }, () =>
            {
                _recordingPickerActive = false;
            });
            picker.Show();
            picker.Activate();
        }
        catch (Exception error)
        {
            _recordingPickerActive = false;
            ShowError("无法选择录屏窗口", error.Message);
        }
    }

    private async void StartWindowRecordingCore(WindowTarget target)
    {
        await Task.Delay(220);
        var request = new RecordingRequest(
            target.Handle,
            null,
            _settings.RecordMousePointer,
            _settings.RecordSystemAudio,
            _settings.RecordMicrophone,
            _settings.RecordingDirectory);
        BeginRecording(request, target.Title);
    }

    private void BeginRecording(RecordingRequest request, string sourceLabel)
    {
        // The async callers reach this method after a delay, so the recording flag is checked
        // again here.
        if (_recordingActive)
        {
            return;
        }

        // The HUD is shown before the service starts, and its stop control routes to
        // StopRecording. If Start throws, CloseRecordingHud removes it again.
        _recordingHud = new RecordingHudForm(StopRecording);
        _recordingHud.Begin();

        try
        {
            // A request left while nothing was recording must not stop this recording.
            SourceRecorder.Core.ScreenRecorderService.TakeRequest();
            // Cleared after draining stale requests, so an old request cannot mark this recording
            // as cancelled.
            _recordingCancelled = false;
            // If Start throws, none of the state below is set: _recordingActive stays false and
            // the menus are unchanged, so only the HUD has to be undone.
            _recordingService.Start(request);
            _recordingWindowHandle = request.WindowHandle;
            _recordingActive = true;
            _recordingTargetTimer.Start();
            _recordScreenMenuItem.Enabled = false;
            _recordWindowMenuItem.Enabled = false;
            _stopRecordingMenuItem.Enabled = true;
            _trayIcon.Text = "ScreenSnipNext - 正在录屏";
            _trayIcon.BalloonTipTitle = "录屏已开始";
            _trayIcon.BalloonTipText = $"正在录制 {sourceLabel}。按 {_settings.StopRecordingHotkey} 或托盘菜单停止。";
            _trayIcon.ShowBalloonTip(2500);
        }
        catch (Exception error)
        {
            CloseRecordingHud();
            ShowError("无法开始录屏", error.Message);
            AppLog.Write($"recording start failed: {error}");
        }
    }

    /// <summary>
    /// Only asks the service to stop. State is reset later, when Completed or Failed arrives, so
    /// _recordingActive stays true until then. The stop item is disabled at once.
    /// </summary>
    private void StopRecording()
    {
        if (!_recordingActive)
        {
            return;
        }

        _recordingHud?.SetFinishing();
        _stopRecordingMenuItem.Enabled = false;
        _recordingService.Stop();
    }

    private void MonitorRecordingWindow()
    {
        // Full-screen recordings have a zero handle and are never checked here. The
        // request-polling handler on the same timer still runs.
        if (!_recordingActive || _recordingWindowHandle == IntPtr.Zero)
        {
            return;
        }

        // The target counts as lost if it is destroyed, hidden or minimized. The timer is stopped
        // first, so later ticks do not repeat the balloon.
        var isAvailable = NativeMethods.IsWindow(_recordingWindowHandle)
            && NativeMethods.IsWindowVisible(_recordingWindowHandle)
            && !NativeMethods.IsIconic(_recordingWindowHandle);
        if (isAvailable)
        {
            return;
        }

        _recordingTargetTimer.Stop();
        _trayIcon.BalloonTipTitle = "录制窗口已不可用";
        _trayIcon.BalloonTipText = "窗口已关闭或最小化，正在保存当前录像。";
        _trayIcon.ShowBalloonTip(2500);
        StopRecording();
    }

    private void HandleRecordingCompleted(string filePath)
    {
        // The cancel flag is read before anything else. The path is stored even for a cancelled,
        // deleted file; OpenVideoEditor's File.Exists check then falls back to no source.
        var cancelled = _recordingCancelled;
        _lastRecordingPath = filePath;
        ResetRecordingState();
        if (cancelled)
        {
            File.Delete(filePath);
        }

        _trayIcon.BalloonTipTitle = cancelled ? "录屏已取消" : "录屏完成";
        _trayIcon.BalloonTipText = cancelled ? "录像文件未保留。" : "已保存：" + filePath;
        _trayIcon.ShowBalloonTip(4500);
        // Finishes an exit that ExitApplication deferred until the file was finalized.
        if (_exitAfterRecording)
        {
            ExitApplicationCore();
        }
    }

    private void HandleRecordingFailed(string error, string filePath)
    {
        ResetRecordingState();
        // With error "E" and path "clip.mp4", the text is "E", a newline, then the kept-file note
        // with "clip.mp4". A blank or whitespace path gives just "E".
        var message = string.IsNullOrWhiteSpace(filePath)
            ? error
            : error + "\n可能保留的文件：" + filePath;
        ShowError("录屏失败", message);
        if (_exitAfterRecording)
        {
            ExitApplicationCore();
        }
    }

    /// <summary>
    /// Shared by the completion and failure handlers. It returns the timer, HUD, menus and tray
    /// tooltip to their idle state.
    /// </summary>
    private void ResetRecordingState()
    {
        _recordingActive = false;
        _recordingWindowHandle = IntPtr.Zero;
        _recordingTargetTimer.Stop();
        CloseRecordingHud();
        _recordScreenMenuItem.Enabled = true;
        _recordWindowMenuItem.Enabled = true;
        _stopRecordingMenuItem.Enabled = false;
        _trayIcon.Text = "ScreenSnipNext";
    }

    private void CloseRecordingHud()
    {
        if (_recordingHud is null)
        {
            return;
        }

        // The HUD may already be disposed, for example if it closed itself, so ForceClose runs
        // only on a live form. Dispose and the null reset always run, so the next recording builds
        // a fresh HUD.
        if (!_recordingHud.IsDisposed)
        {
            _recordingHud.ForceClose();
        }

        _recordingHud.Dispose();
        _recordingHud = null;
    }

    private void OpenRecordingFolder()
    {
        // A blank setting falls back to the service's default folder. CreateDirectory makes sure
        // the folder exists before Explorer opens it.
        var folder = string.IsNullOrWhiteSpace(_settings.RecordingDirectory)
            ? RecordingService.GetDefaultRecordingDirectory()
            : _settings.RecordingDirectory;
        try
        {
            Directory.CreateDirectory(folder);
            // The path is quoted so a folder name with spaces reaches Explorer as one argument.
            var startInfo = new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
            {
                UseShellExecute = true,
            };
            System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception error)
        {
            ShowError("无法打开录屏文件夹", error.Message);
        }
    }

    private void OpenVideoEditor()
    {
        // Blocked during a recording and while an editor is already open. The flag is cleared when
        // the editor form closes.
        if (_videoEditorActive || _recordingActive)
        {
            return;
        }

        _videoEditorActive = true;
        // Opens the last recording only if that file still exists; otherwise the editor starts
        // with no source.
        var sourcePath = !string.IsNullOrWhiteSpace(_lastRecordingPath) && File.Exists(_lastRecordingPath)
            ? _lastRecordingPath
            : null;
        var editorForm = new VideoEditorForm(sourcePath);
        editorForm.FormClosed += (_, _) => _videoEditorActive = false;
        editorForm.Show();
        editorForm.Activate();
    }

    private async Task CheckForUpdatesAtStartupAsync()
    {
        try
        {
            // Waits 2.5 seconds after launch, then checks. Every error is swallowed, so a failed
            // check shows nothing.
            await Task.Delay(2500);
            var update = await UpdateService.CheckAsync();
            if (update is not null)
            {
                // Only a found update opens the form. It is posted through RunOnUiThread, so the
                // form is created on the dispatcher's thread.
                RunOnUiThread(() => ShowUpdateCheck(update));
            }
        }
        catch
        {
        }
    }

    private void ShowUpdateCheck(UpdateInfo? knownUpdate = null)
    {
        if (_updateCheckActive)
        {
            return;
        }

        // Refused during a recording. ExitApplicationCore is passed in so the update form can end
        // the app directly, skipping the recording prompt.
        if (_recordingActive)
        {
            ShowError("请先停止录屏", "完成当前录像后再检查或安装更新。");
            return;
        }

        _updateCheckActive = true;
        var updateForm = new UpdateCheckForm(
            knownUpdate,
            ExitApplicationCore);
        updateForm.FormClosed += (_, _) => _updateCheckActive = false;
        updateForm.Show();
        updateForm.Activate();
    }

    private void BeginOcr(Bitmap image)
    {
        // Both handoffs take ownership of the bitmap. If that window is already open, the image is
        // disposed here; otherwise the new form receives it.
        if (_ocrActive)
        {
            image.Dispose();
            return;
        }

        _ocrActive = true;
        var ocrForm = new OcrResultForm(image);
        ocrForm.FormClosed += (_, _) => _ocrActive = false;
        ocrForm.Show();
        ocrForm.Activate();
    }

    private void BeginEdit(Bitmap image)
    {
        if (_editingActive)
        {
            image.Dispose();
            return;
        }

        _editingActive = true;
        var editor = new ScreenshotEditorForm(image);
        editor.FormClosed += (_, _) => _editingActive = false;
        editor.Show();
        editor.Activate();
    }

    private void ShowSettings()
    {
        // Modal. ApplySettings is passed in to validate and commit a candidate, reporting success
        // as a bool.
        using var form = new SettingsForm(_settings, ApplySettings);
        form.ShowDialog();
    }

    private bool ApplySettings(AppSettings candidate)
    {
        var values = new[]
        {
            candidate.CaptureHotkey,
            candidate.FullScreenCaptureHotkey,
            candidate.LongCaptureHotkey,
            candidate.StopLongCaptureHotkey,
            candidate.OcrHotkey,
            candidate.FullScreenRecordingHotkey,
            candidate.WindowRecordingHotkey,
            candidate.CopyHotkey,
            candidate.StopRecordingHotkey,
        };
        // All nine strings must parse, including the long-capture stop and copy keys, even though
        // this class does not register those two.
        if (values.Any(value => !HotkeyBinding.TryParse(value, out _)))
        {
            ShowError("快捷键格式无效。");
            return false;
        }
        // The candidate keys are registered on the same windows as the current ones, so any later
        // failure re-registers the current bindings with RestoreHotkeys.
        if (!TryRegisterHotkeys(candidate, showWarnings: false))
        {
            RestoreHotkeys(_settings);
            ShowError("部分快捷键已被其他程序占用，请更换后重试。");
            return false;
        }

        try
        {
            if (!StartupManager.TrySetEnabled(candidate.StartWithWindows, out var startupError))
            {
                RestoreHotkeys(_settings);
                ShowError("无法修改开机启动设置：" + startupError);
                return false;
            }

            // Settings are saved before _settings and the menu labels switch, so a throwing save
            // leaves the current settings in place. The catch block rolls back hotkeys and startup
            // registration.
            SettingsStore.Save(candidate);
            _settings = candidate;
            _captureMenuItem.ShortcutKeyDisplayString = candidate.CaptureHotkey;
            _fullScreenCaptureMenuItem.ShortcutKeyDisplayString = candidate.FullScreenCaptureHotkey;
            _recordScreenMenuItem.ShortcutKeyDisplayString = candidate.FullScreenRecordingHotkey;
            _recordWindowMenuItem.ShortcutKeyDisplayString = candidate.WindowRecordingHotkey;
            _stopRecordingMenuItem.ShortcutKeyDisplayString = candidate.StopRecordingHotkey;
            return true;
        }
        catch (Exception error)
        {
            RestoreHotkeys(_settings);
            StartupManager.TrySetEnabled(_settings.StartWithWindows, out _);
            ShowError("无法保存设置：" + error.Message);
            return false;
        }
    }

    /// <summary>
    /// All seven registrations are attempted even after one fails, collecting a label per failure.
    /// Two failures are joined with "、" into one balloon.
    /// </summary>
    private bool TryRegisterHotkeys(AppSettings settings, bool showWarnings)
    {
        var failures = new List<string>();
        RegisterHotkey(settings.CaptureHotkey, _captureHotkeyWindow, "窗口/区域截图", failures);
        RegisterHotkey(settings.FullScreenCaptureHotkey, _fullScreenCaptureHotkeyWindow, "全屏截图", failures);
        RegisterHotkey(settings.LongCaptureHotkey, _longCaptureHotkeyWindow, "长截图", failures);
        RegisterHotkey(settings.OcrHotkey, _ocrHotkeyWindow, "截图文字识别", failures);
        RegisterHotkey(settings.FullScreenRecordingHotkey, _fullScreenRecordingHotkeyWindow, "全屏录屏", failures);
        RegisterHotkey(settings.WindowRecordingHotkey, _windowRecordingHotkeyWindow, "指定窗口录屏", failures);
        RegisterHotkey(settings.StopRecordingHotkey, _stopRecordingHotkeyWindow, "停止录屏", failures);

        if (failures.Count == 0)
        {
            return true;
        }

        if (showWarnings)
        {
            _trayIcon.BalloonTipTitle = "快捷键注册失败";
            _trayIcon.BalloonTipText = string.Join("、", failures) + " 已被其他程序占用，请从托盘菜单修改。";
            _trayIcon.ShowBalloonTip(4000);
        }
        return false;
    }

    /// <summary>
    /// Re-registers the given settings' seven keys the same way, but ignores any failures.
    /// </summary>
    private void RestoreHotkeys(AppSettings settings)
    {
        var failures = new List<string>();
        RegisterHotkey(settings.CaptureHotkey, _captureHotkeyWindow, "窗口/区域截图", failures);
        RegisterHotkey(settings.FullScreenCaptureHotkey, _fullScreenCaptureHotkeyWindow, "全屏截图", failures);
        RegisterHotkey(settings.LongCaptureHotkey, _longCaptureHotkeyWindow, "长截图", failures);
        RegisterHotkey(settings.OcrHotkey, _ocrHotkeyWindow, "截图文字识别", failures);
        RegisterHotkey(settings.FullScreenRecordingHotkey, _fullScreenRecordingHotkeyWindow, "全屏录屏", failures);
        RegisterHotkey(settings.WindowRecordingHotkey, _windowRecordingHotkeyWindow, "指定窗口录屏", failures);
        RegisterHotkey(settings.StopRecordingHotkey, _stopRecordingHotkeyWindow, "停止录屏", failures);
    }

    private static void RegisterHotkey(
        string shortcut,
        HotkeyWindow window,
        string label,
        ICollection<string> failures)
    {
        // A shortcut that fails to parse and one that fails to register are both recorded as the
        // label followed by the shortcut in full-width parentheses.
        if (!HotkeyBinding.TryParse(shortcut, out var hotkey) || !window.TryRegister(hotkey))
        {
            failures.Add(label + "（" + shortcut + "）");
        }
    }

    private void RunOnUiThread(Action action)
    {
        // Once the dispatcher control's handle is gone, for example after disposal at exit, posted
        // actions are dropped.
        if (!_uiDispatcher.IsHandleCreated)
        {
            return;
        }

        _uiDispatcher.BeginInvoke(action);
    }

    private void ShowError(string title, string? message = null)
    {
        _trayIcon.BalloonTipTitle = title;
        // With no message, the title is reused as the balloon text.
        _trayIcon.BalloonTipText = message ?? title;
        _trayIcon.ShowBalloonTip(4500);
    }

    private void ExitApplication()
    {
        if (_recordingActive)
        {
            // Declining leaves the recording running. Accepting stops it and defers the exit to
            // the completion or failure handler.
            var confirm = MessageBox.Show(
                "正在录屏。停止录制、保存文件并退出吗？",
                "ScreenSnipNext",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            _exitAfterRecording = true;
            StopRecording();
            return;
        }

        ExitApplicationCore();
    }

    private void ExitApplicationCore()
    {
        _startupCaptureTimer?.Stop();
        _startupCaptureTimer?.Dispose();
        _recordingTargetTimer.Stop();
        _recordingTargetTimer.Dispose();
        _recordingService.Dispose();
        _captureHotkeyWindow.Dispose();
        _fullScreenCaptureHotkeyWindow.Dispose();
        _longCaptureHotkeyWindow.Dispose();
        _ocrHotkeyWindow.Dispose();
        _fullScreenRecordingHotkeyWindow.Dispose();
        _windowRecordingHotkeyWindow.Dispose();
        _stopRecordingHotkeyWindow.Dispose();
        // The icon is hidden before it is disposed, so it does not linger in the notification
        // area. ExitThread then ends this context's message loop.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _applicationIcon.Dispose();
        _uiDispatcher.Dispose();
        ExitThread();
    }
}
