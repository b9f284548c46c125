namespace ScreenSnipNext;

/// <summary>
/// Stop and cancel requests from other launches reach the capture process through a state file,
/// since named handles do not cross processes under Mono. The file exists only while a capture
/// runs, so a request made at any other time is dropped instead of ending a later capture.
/// </summary>
internal static class LongCaptureController
{
    private const string Running = "running";
    private const string Stop = "stop";
    private const string Cancel = "cancel";

    private static readonly string StatePath = Path.Combine(SettingsStore.SettingsDirectory, "long-capture.state");

    internal static bool IsStopRequested => ReadState() == Stop;

    internal static bool IsCancelRequested => ReadState() == Cancel;

    internal static void MarkRunning()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, Running);
    }

    internal static void RequestStop() => Request(Stop);

    internal static void RequestCancel() => Request(Cancel);

    internal static void MarkFinished() => File.Delete(StatePath);

    private static void Request(string request)
    {
        if (ReadState() is not null)
        {
            File.WriteAllText(StatePath, request);
        }
    }

    private static string? ReadState() => File.Exists(StatePath) ? File.ReadAllText(StatePath) : null;
}
