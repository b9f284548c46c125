using System.Runtime.InteropServices;

namespace ScreenSnipNext;

internal static class ClipboardService
{
    internal static void SetImage(Bitmap image)
    {
        Exception? lastError = null;
        // Up to four attempts 40 ms apart, about 120 ms of waiting in all, while another program
        // holds the clipboard.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                // A copy of its own, because Mono hands the image over only when a program pastes,
                // after the caller may have disposed it.
                Clipboard.SetImage(new Bitmap(image));
                return;
            }
            catch (Exception ex) when (ex is ExternalException or ThreadStateException)
            {
                lastError = ex;
                Thread.Sleep(40);
            }
        }

        // The last underlying error is kept as the inner exception.
        throw new InvalidOperationException("剪贴板正被其他程序占用。", lastError);
    }
}
