// TEMPORARY PLACEHOLDER (recording area) - replace with the real code and delete this file.
namespace ScreenSnipNext
{
    internal sealed class RecordingHudForm : Form
    {
        internal RecordingHudForm(Action onStop) => throw new NotImplementedException();
        internal void Begin() => throw new NotImplementedException();
        internal void SetFinishing() => throw new NotImplementedException();
        internal void ForceClose() => throw new NotImplementedException();
    }
}
namespace SourceRecorder.Core
{
    internal static class ScreenRecorderService
    {
        internal static void StopExistingRecordingSession() => throw new NotImplementedException();
        internal static void CancelExistingRecordingSession() => throw new NotImplementedException();
    }
}
