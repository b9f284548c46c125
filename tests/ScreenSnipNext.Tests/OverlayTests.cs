/*
 * Drives the screenshot overlay without real input. It builds a screenshot whose pixel colours
 * encode their own coordinates, shows the form left of the screen, and calls its protected mouse
 * and key handlers by reflection. Each test then checks which callback got a crop and whether the
 * form disposed itself. The last test covers the capture request passed to a listening tray.
 */
using System.Reflection;

namespace ScreenSnipNext.Tests;

public sealed class OverlayTests
{
    // Left of the screen, so the real pointer never moves over the form during a test.
    private static readonly Rectangle VirtualBounds = new(-300, 0, 200, 150);

    /// <summary>
    /// Red is x (0–199) and green is y (0–149), both within a byte, with blue fixed at 90; the
    /// pixel at 10,20 is (255,10,20,90).
    /// </summary>
    private static Bitmap Screen()
    {
        var screen = new Bitmap(200, 150, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        for (var x = 0; x < 200; x++)
        {
            for (var y = 0; y < 150; y++)
            {
                screen.SetPixel(x, y, Color.FromArgb(255, x, y, 90));
            }
        }

        return screen;
    }

    /// <summary>
    /// Given as a callback that must not be called; it throws if it is.
    /// </summary>
    private static readonly Action<Bitmap> Never = _ => throw new InvalidOperationException();

    private static ScreenshotOverlayForm Show(CaptureIntent intent, AppSettings settings, Action<Bitmap> onOcr, Action<Bitmap> onEdit, Action onClosed, Rectangle? hovered = null)
    {
        var form = new ScreenshotOverlayForm(Screen(), VirtualBounds, hovered, settings, intent, onOcr, onEdit, onClosed);
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// Finds the form's non-public handler by name, including inherited ones, and calls it
    /// directly.
    /// </summary>
    private static void Invoke(Form form, string handler, EventArgs args) =>
        form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [args]);

    private static void Drag(Form form, int x1, int y1, int x2, int y2)
    {
        Invoke(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
        Invoke(form, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x2, y2, 0));
        Invoke(form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
    }

    private static void RightClick(Form form) => Invoke(form, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 9, 9, 0));

    /// <summary>
    /// Given the colours from Screen, the top-left pixel must hold area.X and area.Y and the
    /// bottom-right Right−1 and Bottom−1, which fixes the crop's place as well as its size.
    /// </summary>
    private static void AssertCropOf(Bitmap? crop, Rectangle area)
    {
        Assert.NotNull(crop);
        Assert.Equal(area.Size, crop!.Size);
        Assert.Equal(Color.FromArgb(255, area.X, area.Y, 90), crop.GetPixel(0, 0));
        Assert.Equal(Color.FromArgb(255, area.Right - 1, area.Bottom - 1, 90), crop.GetPixel(area.Width - 1, area.Height - 1));
    }

    [Fact]
    public void DragThenEditHandsOverACropOfTheRegion()
    {
        Bitmap? edited = null;
        var closed = 0;
        var form = Show(CaptureIntent.WindowOrRegion, new AppSettings(), Never, image => edited = image, () => closed++);
        // Dragging from 70,20 back to 10,60 must give the normalised rectangle 10,20 to 70,60, a
        // 60x40 crop.
        Drag(form, 70, 20, 10, 60);
        var edit = form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(button => button.Text == "编辑");
        Assert.True(edit.Visible);
        edit.PerformClick();
        AssertCropOf(edited, Rectangle.FromLTRB(10, 20, 70, 60));
        Assert.Equal(1, closed);
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void OcrIntentSendsTheClickedWindowStraightToOcr()
    {
        Bitmap? recognised = null;
        // The hovered window is in screen coordinates and reaches past the screenshot's bottom.
        var form = Show(CaptureIntent.Ocr, new AppSettings(), image => recognised = image, Never, () => { }, new Rectangle(-270, 100, 40, 80));
        // A click at 40,120 falls in the hovered window: with the form's origin at screen x −300,
        // its left edge −270 becomes x 30, and its height of 80 from y 100 is cut to 50 by the
        // 150-pixel screenshot, giving 30,100,40,50.
        Drag(form, 40, 120, 40, 120);
        AssertCropOf(recognised, new Rectangle(30, 100, 40, 50));
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void CopyHotkeyAndRightClickCopyTheSelection()
    {
        var settings = new AppSettings { CopyHotkey = "Ctrl+Shift+K" };
        var form = Show(CaptureIntent.WindowOrRegion, settings, _ => { }, _ => { }, () => { });
        Drag(form, 5, 5, 45, 35);
        // Mono's in-process Clipboard.GetImage returns null, so only the image's presence is checked.
        Clipboard.Clear();
        // Ctrl+C is not the configured copy hotkey here, so the form must stay open.
        Invoke(form, "OnKeyDown", new KeyEventArgs(Keys.C | Keys.Control));
        Assert.False(form.IsDisposed);
        Invoke(form, "OnKeyDown", new KeyEventArgs(Keys.K | Keys.Control | Keys.Shift));
        Assert.True(form.IsDisposed);
        Assert.True(Clipboard.ContainsImage());

        // The same settings object is changed again while the form is open, and the next right
        // click follows it, so the form reads RightClickCopy at click time.
        settings.RightClickCopy = false;
        form = Show(CaptureIntent.WindowOrRegion, settings, _ => { }, _ => { }, () => { });
        Clipboard.Clear();
        Drag(form, 5, 5, 25, 15);
        RightClick(form);
        Assert.False(form.IsDisposed);
        settings.RightClickCopy = true;
        RightClick(form);
        Assert.True(form.IsDisposed);
        Assert.True(Clipboard.ContainsImage());
    }

    [Fact]
    public void EscClosesOnceWithoutHandingAnythingOver()
    {
        var closed = 0;
        var form = Show(CaptureIntent.WindowOrRegion, new AppSettings(), Never, Never, () => closed++);
        Drag(form, 5, 5, 45, 35);
        Invoke(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
        Assert.True(form.IsDisposed);
        Assert.Equal(1, closed);
    }

    [Fact]
    public void CaptureRequestIsTakenByTheTrayOrWithdrawn()
    {
        var requestPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenSnipNext", "capture.request");
        // With nothing listening the request is refused at once and leaves no request file.
        Assert.False(HotkeyActionDispatcher.RequestCapture());
        Assert.False(File.Exists(requestPath));

        var captures = 0;
        // Mono holds back a timer started on a thread with no message queue yet, so this thread
        // gets one first, as the tray's UI thread has.
        Application.DoEvents();
        using var listener = HotkeyActionDispatcher.Listen(() => captures++);
        bool? taken = null;
        // The request waits on another thread, as a second launch would, while this thread pumps
        // the listener's timer as the tray's message loop does.
        new Thread(() => taken = HotkeyActionDispatcher.RequestCapture()).Start();
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (taken is null && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }

        // The request succeeds, the callback ran exactly once, and the request file is gone.
        Assert.True(taken);
        Assert.Equal(1, captures);
        Assert.False(File.Exists(requestPath));
    }
}
