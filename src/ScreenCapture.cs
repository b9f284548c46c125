/*
 * Copies the screen into new 32bpp premultiplied-alpha bitmaps, either the whole virtual desktop
 * across all monitors or a given screen rectangle. The caller owns, and must dispose, the returned
 * bitmap.
 */
namespace ScreenSnipNext;

internal static class ScreenCapture
{
    internal static Bitmap CaptureVirtualScreen(out Rectangle virtualBounds)
    {
        // The virtual-screen origin can be negative, so `virtualBounds` is returned so callers can
        // map screenshot pixels back to screen coordinates.
        var x = NativeMethods.GetSystemMetrics(NativeMethods.SmXVirtualScreen);
        var y = NativeMethods.GetSystemMetrics(NativeMethods.SmYVirtualScreen);
        var width = NativeMethods.GetSystemMetrics(NativeMethods.SmCxVirtualScreen);
        var height = NativeMethods.GetSystemMetrics(NativeMethods.SmCyVirtualScreen);
        if (width <= 0 || height <= 0)
        {
            throw new InvalidOperationException("无法获取当前屏幕尺寸。");
        }

        virtualBounds = new Rectangle(x, y, width, height);
        var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.CopyFromScreen(x, y, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);
        return bitmap;
    }

    internal static Bitmap CaptureRegion(Rectangle region)
    {
        if (region.Width <= 0 || region.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(region), "截图区域尺寸必须大于零。");
        }

        var bitmap = new Bitmap(region.Width, region.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(bitmap);
        // The region is given in screen coordinates and copied to the bitmap's top-left corner.
        graphics.CopyFromScreen(region.Location, Point.Empty, region.Size, CopyPixelOperation.SourceCopy);
        return bitmap;
    }
}
