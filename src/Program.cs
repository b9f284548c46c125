/*
 * Starts the process on one of three paths: an updater hand-off, a separate long-capture process,
 * or the tray application. The tray path allows one instance, checked by a named mutex and a file
 * lock, and a later launch forwards capture, stop or cancel requests and then exits. The
 * long-capture process stitches a scrolling capture of the screen under the pointer, saves it as a
 * temp PNG and passes its path to the editor.
 */
using SourceRecorder.Core;
using WinFormsApplication = System.Windows.Forms.Application;

namespace ScreenSnipNext;

internal enum StartupRequest
{
    None,
    Capture,
    FullScreenCapture
}

internal static class Program
{
    private static StartupRequest _startupRequest;

    [STAThread]
    private static void Main(string[] args)
    {
        // When TryRun reports that it took these arguments, nothing else starts.
        if (UpdateInstaller.TryRun(args))
        {
            return;
        }

        // Mono compiles a whole method before running it, and a downloaded update runs alone in its
        // folder, without the libraries beside the program: what needs them stays out of Main.
        Run(args);
    }

    private static void Run(string[] args)
    {
        // Tested before the instance checks, so this process runs beside a tray instance that
        // holds the mutex and the lock.
        if (args.Any(arg => string.Equals(arg, "--long-capture", StringComparison.OrdinalIgnoreCase)))
        {
            AppLog.Write("long capture exe process started");
            // A message loop keeps the process alive, and its windows working, until the capture
            // and the editor on its result are done.
            ApplicationConfiguration.Initialize();
            var longCaptureContext = new ApplicationContext();
            // Installed before the async call so its awaits resume on this thread and
            // FromCurrentSynchronizationContext below has a context; it throws without one.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The continuation runs however the task ends, and it stops the message loop so Run
            // can return.
            RunLongCaptureAsync().ContinueWith(_ => longCaptureContext.ExitThread(), TaskScheduler.FromCurrentSynchronizationContext());
            WinFormsApplication.Run(longCaptureContext);
            return;
        }

        // WaitOne(0) tries without waiting. An abandoned mutex means its holder exited without
        // releasing it, but the wait still acquires it, so this counts as the first instance. The
        // using keeps the mutex held until the tray loop ends.
        using var singleInstance = new Mutex(false, "ScreenSnipNext.SingleInstance");
        bool firstInstance;
        try
        {
            firstInstance = singleInstance.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            firstInstance = true;
        }

        // Mono keeps named mutexes inside one process, so a lock on a file in the program's folder
        // tells a second launch apart there as well.
        Directory.CreateDirectory(SettingsStore.SettingsDirectory);
        var instanceLockPath = Path.Combine(SettingsStore.SettingsDirectory, "instance.lock");
        // FileShare.ReadWrite lets a second launch open the file, so the clash appears as an
        // IOException from the one-byte Lock.
        using var instanceLock = new FileStream(instanceLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            instanceLock.Lock(0, 1);
        }
        catch (IOException)
        {
            firstInstance = false;
        }

        // Only the first matching flag acts, in this order, and with none of them a notice is
        // shown.
        if (!firstInstance)
        {
            if (args.Any(arg => string.Equals(arg, "/capture", StringComparison.OrdinalIgnoreCase)))
            {
                // Retries for up to about five seconds, and the notice follows whether or not the
                // request got through.
                FocusExistingInstanceForCapture();
                MessageBox.Show(
                    "Screen Snip Next 已在运行。主界面已打开，请使用主界面中的截图入口。",
                    "Screen Snip Next",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (args.Any(arg => string.Equals(arg, "/long-capture-stop", StringComparison.OrdinalIgnoreCase)))
            {
                AppLog.Write("orphan long capture stop request");
                LongCaptureController.RequestStop();
                return;
            }

            if (args.Any(arg => string.Equals(arg, "/long-capture-cancel", StringComparison.OrdinalIgnoreCase)))
            {
                AppLog.Write("orphan long capture cancel request");
                LongCaptureController.RequestCancel();
                return;
            }

            // A second instance hands stop or cancel to the recording session of the running one.
            if (args.Any(arg => string.Equals(arg, "/record-stop", StringComparison.OrdinalIgnoreCase)))
            {
                ScreenRecorderService.StopExistingRecordingSession();
                return;
            }

            if (args.Any(arg => string.Equals(arg, "/record-cancel", StringComparison.OrdinalIgnoreCase)))
            {
                ScreenRecorderService.CancelExistingRecordingSession();
                return;
            }

            MessageBox.Show(
                "Screen Snip Next 已在运行，系统托盘中可以找到它。",
                "Screen Snip Next",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // These flags also act when this is the first instance, and the process then exits without
        // starting the tray.
        if (args.Any(arg => string.Equals(arg, "/record-stop", StringComparison.OrdinalIgnoreCase)))
        {
            ScreenRecorderService.StopExistingRecordingSession();
            return;
        }

        if (args.Any(arg => string.Equals(arg, "/record-cancel", StringComparison.OrdinalIgnoreCase)))
        {
            ScreenRecorderService.CancelExistingRecordingSession();
            return;
        }

        // When both flags are given, /capture-full wins.
        _startupRequest = args.Any(arg => string.Equals(arg, "/capture-full", StringComparison.OrdinalIgnoreCase))
            ? StartupRequest.FullScreenCapture
            : args.Any(arg => string.Equals(arg, "/capture", StringComparison.OrdinalIgnoreCase))
                ? StartupRequest.Capture
                : StartupRequest.None;

        ApplicationConfiguration.Initialize();
        WinFormsApplication.Run(new TrayApplicationContext(_startupRequest));
    }

    /// <summary>
    /// A cancelled capture, or one with a single frame where nothing scrolled, ends without the
    /// editor. Otherwise the image goes to a temp PNG named with 32 hex digits from a Guid, and the
    /// quoted path follows --long-capture in the editor's arguments.
    /// </summary>
    private static async Task RunLongCaptureAsync()
    {
        var editorArguments = new List<string> { "--long-capture" };
        try
        {
            AppLog.Write("long capture method begin");
            AppLog.Write("long capture x64 segment");
            var captured = await LongCaptureStitchingService.CaptureAsync(Screen.FromPoint(Cursor.Position).Bounds);
            AppLog.Write($"long capture result {(captured is { } value ? $"frames={value.FrameCount} size={value.Image.Width}x{value.Image.Height}" : "empty")}");
            if (captured is null || captured.FrameCount <= 1)
            {
                LongCaptureController.MarkFinished();
                return;
            }

            AppLog.Write("long capture edit segment begin");
            var image = captured.Image;
            var localPath = Path.Combine(Path.GetTempPath(), $"ScreenSnipNext-capture-{Guid.NewGuid():N}.png");
            image.Save(localPath, System.Drawing.Imaging.ImageFormat.Png);
            AppLog.Write($"long capture local png saved size={image.Width}x{image.Height}");
            LongCaptureController.MarkFinished();
            editorArguments.Add($"\"{localPath}\"");
            if (!SnippingEditorForm.LaunchFromArguments(editorArguments.ToArray()))
            {
                throw new InvalidOperationException("Long capture editor failed to start.");
            }

            AppLog.Write("long capture editor process launched");
        }
        catch (Exception ex)
        {
            // Any failure, including an editor that reports it did not start, is logged in full
            // and shown as a warning, and the controller is still marked finished.
            AppLog.Write($"long capture failed {ex}");
            MessageBox.Show(
                LongCaptureStitchingService.FormatFailureMessage(ex),
                "长截屏",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            LongCaptureController.MarkFinished();
        }
    }

    /// <summary>
    /// Stops at the first accepted request, waiting 500 ms between tries, for ten tries at most.
    /// </summary>
    private static void FocusExistingInstanceForCapture()
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (HotkeyActionDispatcher.RequestCapture())
            {
                return;
            }

            Thread.Sleep(500);
        }
    }
}

internal static class ApplicationConfiguration
{
    /// <summary>
    /// The net48 form of the generated start-up configuration.
    /// </summary>
    internal static void Initialize()
    {
        // Both calls must come before the first window is created, because
        // SetCompatibleTextRenderingDefault throws after that.
        WinFormsApplication.EnableVisualStyles();
        WinFormsApplication.SetCompatibleTextRenderingDefault(false);
    }
}
