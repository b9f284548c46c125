using System.IO;

namespace SourceRecorder.Core;

/// <summary>
/// Stop or cancel requests from another launch to the tray's recording. Named events stay inside
/// one process under Mono, so a request is an empty file in the program's folder; the tray takes
/// it while recording and drops a stale one when a recording begins.
/// </summary>
internal static class ScreenRecorderService
{
    private static readonly string Folder = ScreenSnipNext.SettingsStore.SettingsDirectory;

    private static readonly string StopRequestPath = Path.Combine(Folder, "record-stop.request");
    private static readonly string CancelRequestPath = Path.Combine(Folder, "record-cancel.request");

    internal static void StopExistingRecordingSession() => WriteRequest(StopRequestPath);

    internal static void CancelExistingRecordingSession() => WriteRequest(CancelRequestPath);

    /// <summary>
    /// Removes any waiting request; null when there was none, true when it was a cancel. The kind
    /// is told by the file's name, so a half-written file cannot be misread.
    /// </summary>
    internal static bool? TakeRequest()
    {
        bool? request = File.Exists(CancelRequestPath) ? true : File.Exists(StopRequestPath) ? false : null;
        if (request is not null)
        {
            File.Delete(CancelRequestPath);
            File.Delete(StopRequestPath);
        }

        return request;
    }

    private static void WriteRequest(string path)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(path, "");
    }
}
