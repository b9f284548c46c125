// TEMPORARY PLACEHOLDER (overlay area) - replace with the real code and delete this file.
namespace ScreenSnipNext;
internal sealed class ScreenshotOverlayForm : Form
{
    internal ScreenshotOverlayForm(Bitmap screen, Rectangle virtualBounds, Rectangle? hoveredWindow, AppSettings settings, CaptureIntent intent, Action<Bitmap> onOcr, Action<Bitmap> onEdit, Action onClosed) => throw new NotImplementedException();
}
internal static class HotkeyActionDispatcher
{
    internal static bool RequestCapture() => throw new NotImplementedException();
}
