/*
 * Finds the frontmost top-level window of another process whose visible bounds contain a given
 * screen point. The Z-order walk skips hidden, minimized, cloaked, zero-size and desktop or
 * taskbar shell windows. Bounds come from DWM extended frame bounds, falling back to
 * GetWindowRect.
 */
using System.Runtime.InteropServices;

namespace ScreenSnipNext;

internal static class WindowDetector
{
    /// <summary>
    /// Compared case-insensitively; windows of these classes are never returned.
    /// </summary>
    private static readonly HashSet<string> IgnoredClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Progman",
        "WorkerW",
        "Shell_TrayWnd",
        "Shell_SecondaryTrayWnd"
    };

    internal static WindowTarget? FindVisibleWindowInfo(System.Drawing.Point point)
    {
        var currentProcessId = (uint)Environment.ProcessId;
        // Starts at the top of the Z-order and steps downward, so the first match is the frontmost
        // window under the point.
        for (var window = NativeMethods.GetTopWindow(IntPtr.Zero); window != IntPtr.Zero; window = NativeMethods.GetWindow(window, NativeMethods.GwHWndNext))
        {
            if (!NativeMethods.IsWindowVisible(window) || NativeMethods.IsIconic(window))
            {
                continue;
            }

            NativeMethods.GetWindowThreadProcessId(window, out var processId);
            // Skipping this process's own windows lets the hit test see what lies beneath them.
            if (processId == currentProcessId)
            {
                continue;
            }

            var className = new System.Text.StringBuilder(256);
            NativeMethods.GetClassName(window, className, className.Capacity);
            if (IgnoredClasses.Contains(className.ToString()))
            {
                continue;
            }

            // A window is skipped only when the DWM query succeeds and reports it cloaked; if the
            // query fails, the window is kept.
            if (NativeMethods.DwmGetWindowAttributeInt(window, NativeMethods.DwmWaCloaked, out var cloaked, sizeof(int)) == 0
                && cloaked != 0)
            {
                continue;
            }

            var bounds = GetVisibleBounds(window);
            // Rejects Empty results from failed bound lookups before the hit test.
            if (bounds.Width <= 0 || bounds.Height <= 0 || !bounds.Contains(point))
            {
                continue;
            }

            return new WindowTarget(window, GetWindowTitle(window), bounds);
        }

        return null;
    }

    internal static System.Drawing.Rectangle? FindVisibleWindow(System.Drawing.Point point)
    {
        return FindVisibleWindowInfo(point)?.Bounds;
    }

    private static string GetWindowTitle(nint hWnd)
    {
        var length = NativeMethods.GetWindowTextLength(hWnd);
        if (length <= 0)
        {
            return "未命名窗口";
        }

        // The extra character leaves room for the terminator; titles are truncated to 511
        // characters.
        var text = new System.Text.StringBuilder(Math.Min(length + 1, 512));
        NativeMethods.GetWindowText(hWnd, text, text.Capacity);
        return string.IsNullOrWhiteSpace(text.ToString()) ? "未命名窗口" : text.ToString();
    }

    private static System.Drawing.Rectangle GetVisibleBounds(nint hWnd)
    {
        // If the DWM call fails or gives an empty or inverted rectangle, GetWindowRect is used
        // instead.
        if (NativeMethods.DwmGetWindowAttribute(hWnd, NativeMethods.DwmWaExtendedFrameBounds, out NativeMethods.Rect rect, Marshal.SizeOf<NativeMethods.Rect>()) != 0
            || rect.Right <= rect.Left
            || rect.Bottom <= rect.Top)
        {
            if (!NativeMethods.GetWindowRect(hWnd, out rect))
            {
                return System.Drawing.Rectangle.Empty;
            }
        }

        // For example, left 100 and right 400 give a width of 300.
        return System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }
}
