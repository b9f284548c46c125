// TEMPORARY PLACEHOLDER (long capture area) - replace with the real code and delete this file.
namespace ScreenSnipNext;
internal static class LongCaptureStitchingService
{
    internal static Task<LongCaptureResult?> CaptureAsync(Rectangle bounds) => throw new NotImplementedException();
    internal static string FormatFailureMessage(Exception error) => throw new NotImplementedException();
}
internal static class LongCaptureController
{
    internal static void RequestStop() => throw new NotImplementedException();
    internal static void RequestCancel() => throw new NotImplementedException();
    internal static void MarkFinished() => throw new NotImplementedException();
}
