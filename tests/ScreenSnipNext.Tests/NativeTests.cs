/*
 * Runs the program's X11 window detection and hotkey registration against real X clients: an xterm
 * placed at a known spot must be found under a point, and a combination grabbed by a second X
 * connection must be refused until that connection closes. Needs an X server with xterm and
 * xdotool.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ScreenSnipNext.Tests;

public sealed class NativeTests
{
    [Fact]
    public void WindowDetectorFindsAnotherProcessWindowUnderThePoint()
    {
        // The geometry puts the window's top-left corner at 140,120, which the bounds check
        // expects; 150,130 lies just inside it.
        using var xterm = Process.Start("xterm", "-title SnipNativeTest -geometry 40x10+140+120");
        try
        {
            var target = Assert.NotNull(WaitForWindow("SnipNativeTest", new Point(150, 130)));
            Assert.Equal("SnipNativeTest", target.Title);
            Assert.Equal(new Point(140, 120), target.Bounds.Location);
            // Five pixels past the right edge must give another window or none.
            Assert.NotEqual(target.Handle, WindowDetector.FindVisibleWindowInfo(new Point(target.Bounds.Right + 5, 130))?.Handle);
        }
        finally
        {
            xterm.Kill();
        }
    }

    // A window another process has just started is found once it is mapped.
    internal static WindowTarget? WaitForWindow(string title, Point point)
    {
        WindowTarget? found = null;
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Polls every 100 ms for up to 10 s and stops early only on a title match; otherwise the
        // last result, another window or null, is returned for the caller to assert on.
        while (found?.Title != title && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
            found = WindowDetector.FindVisibleWindowInfo(point);
        }

        return found;
    }

    [Fact]
    public void HotkeyIsRefusedWhileAnotherClientHoldsItAndFiresOnceFree()
    {
        var binding = new HotkeyBinding(Keys.F9, NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT);
        var fired = false;
        var window = new HotkeyWindow(() => fired = true);
        try
        {
            // Another X client (as a second instance would be) holds Ctrl+Shift+F9.
            var other = XOpenDisplay(null);
            // The grab is taken on the root window with the binding's key and modifiers, and XSync
            // makes the server process it before TryRegister runs.
            XGrabKey(other, XKeysymToKeycode(other, 0xFFC6), 4 | 1, XDefaultRootWindow(other), false, 1, 1);
            XSync(other, false);
            Assert.False(window.TryRegister(binding));
            // Closing the connection drops its grabs, which frees the combination for the second
            // TryRegister.
            XCloseDisplay(other);

            Assert.True(window.TryRegister(binding));
            // Messages are pumped for up to 5 s afterwards so the window can receive the key event
            // and run the callback.
            Process.Start("xdotool", "key ctrl+shift+F9")!.WaitForExit();
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!fired && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }

            Assert.True(fired);
        }
        finally
        {
            window.Dispose();
        }
    }

    [DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(string? name);

    [DllImport("libX11.so.6")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport("libX11.so.6")]
    private static extern byte XKeysymToKeycode(nint display, nint keysym);

    [DllImport("libX11.so.6")]
    private static extern int XGrabKey(nint display, int keycode, uint modifiers, nint window, bool ownerEvents, int pointerMode, int keyboardMode);

    [DllImport("libX11.so.6")]
    private static extern int XSync(nint display, bool discard);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(nint display);
}
