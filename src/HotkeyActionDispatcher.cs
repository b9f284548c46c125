namespace ScreenSnipNext;

/// <summary>
/// Hands a capture request from a second launch to the running tray instance through a request
/// file, because named mutexes and events are process-local under Mono.
/// </summary>
internal static class HotkeyActionDispatcher
{
    private static readonly string RequestPath = Path.Combine(SettingsStore.SettingsDirectory, "capture.request");

    internal static bool RequestCapture()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RequestPath)!);
        File.WriteAllText(RequestPath, string.Empty);
        // The tray looks every 200 ms; a request nobody took in 600 ms is withdrawn, so it cannot
        // start a capture later. Taking and withdrawing are the same rename, so only one wins.
        for (var wait = 0; wait < 12; wait++)
        {
            Thread.Sleep(50);
            if (!File.Exists(RequestPath))
            {
                return true;
            }
        }

        return !TryTake();
    }

    /// <summary>
    /// Called once by the tray instance; the timer runs on its UI thread for the process's life.
    /// </summary>
    internal static System.Windows.Forms.Timer Listen(Action startCapture)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            if (File.Exists(RequestPath) && TryTake())
            {
                startCapture();
            }
        };
        timer.Start();
        return timer;
    }

    private static bool TryTake()
    {
        var taken = RequestPath + "." + Guid.NewGuid().ToString("N");
        try
        {
            File.Move(RequestPath, taken);
        }
        catch (IOException)
        {
            return false;
        }

        File.Delete(taken);
        return true;
    }
}
