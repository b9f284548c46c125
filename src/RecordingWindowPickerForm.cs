/*
 * Shows a topmost, borderless overlay across the whole virtual screen that lets the user pick a
 * window to record. It paints a frozen, dimmed screenshot and reveals the window under the cursor
 * at full brightness, with a border and a title label. Mouse moves hit-test through
 * `WindowDetector` in screen coordinates. A left click or Enter reports the window to
 * `onSelected`; Esc, or any other close, calls `onCancelled`, and `_completed` ensures only one of
 * the two callbacks fires. The form owns the screenshot bitmap and its fonts and disposes them on
 * close.
 */
namespace ScreenSnipNext;

internal sealed class RecordingWindowPickerForm : Form
{
    private readonly Bitmap _screen;
    private readonly Rectangle _virtualBounds;
    private readonly Action<WindowTarget> _onSelected;
    private readonly Action _onCancelled;
    /// <summary>
    /// Both fonts use the message-box font family, or generic sans-serif if it is unavailable, and
    /// are disposed in `OnFormClosed`.
    /// </summary>
    private readonly Font _titleFont = new((SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif), 11, FontStyle.Bold);
    private readonly Font _hintFont = new((SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif), 9);
    private WindowTarget? _hoverWindow;
    /// <summary>
    /// Set before any callback runs, so `OnFormClosed` knows not to report a cancel as well.
    /// </summary>
    private bool _completed;

    internal RecordingWindowPickerForm(
        Bitmap screen,
        Rectangle virtualBounds,
        WindowTarget? initialWindow,
        Action<WindowTarget> onSelected,
        Action onCancelled)
    {
        _screen = screen;
        _virtualBounds = virtualBounds;
        _hoverWindow = initialWindow;
        _onSelected = onSelected;
        _onCancelled = onCancelled;

        // With no auto-scaling and bounds equal to the virtual screen, client pixels line up 1:1
        // with the screenshot pixels.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.Black;
        Bounds = virtualBounds;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.None;
        KeyPreview = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Bounds are applied again once the form is shown, then focus is taken so that Esc and
        // Enter reach `OnKeyDown` through `KeyPreview`.
        Bounds = _virtualBounds;
        Activate();
        Focus();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Closing without a selection, for example by Alt+F4, counts as a cancel.
        if (!_completed)
        {
            _onCancelled();
        }

        _titleFont.Dispose();
        _hintFont.Dispose();
        _screen.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
        // Painting is layered: the full screenshot, then a dim wash at alpha 120 of 255, then the
        // hovered window's rectangle redrawn undimmed from the screenshot through a clip.
        graphics.DrawImageUnscaled(_screen, 0, 0);

        using var dim = new SolidBrush(Color.FromArgb(120, 4, 8, 14));
        graphics.FillRectangle(dim, ClientRectangle);

        if (_hoverWindow is { } target)
        {
            var local = ToLocal(target.Bounds);
            using (var clip = new Region(local))
            {
                // The `Clip` getter returns a separate `Region`, which is disposed once it has
                // been restored.
                var previousClip = graphics.Clip;
                graphics.Clip = clip;
                graphics.DrawImageUnscaled(_screen, 0, 0);
                graphics.Clip = previousClip;
                previousClip.Dispose();
            }

            using var border = new Pen(Color.FromArgb(32, 210, 255), 3);
            // Subtracting 1 from width and height keeps the border inside the window's rectangle.
            graphics.DrawRectangle(border, local.X, local.Y, local.Width - 1, local.Height - 1);
            DrawWindowLabel(graphics, local, target.Title);
        }

        DrawInstructions(graphics);
    }

    private void DrawWindowLabel(Graphics graphics, Rectangle local, string title)
    {
        var text = "点击录制：" + title;
        var textSize = TextRenderer.MeasureText(text, _titleFont);
        // The label is the text width plus 28, capped at the client width minus 16, with X kept at
        // least 8 px from both edges. It sits 42 px above the window when the window's top is at
        // least 46, otherwise 8 px inside; for example, a top of 30 gives a label at 38.
        var width = Math.Min(ClientSize.Width - 16, textSize.Width + 28);
        var labelRect = new Rectangle(
            Math.Clamp(local.X, 8, Math.Max(8, ClientSize.Width - width - 8)),
            local.Y >= 46 ? local.Y - 42 : local.Y + 8,
            width,
            34);

        using var background = new SolidBrush(Color.FromArgb(235, 9, 20, 32));
        graphics.FillRectangle(background, labelRect);
        TextRenderer.DrawText(graphics, text, _titleFont, new Rectangle(labelRect.X + 12, labelRect.Y + 7, labelRect.Width - 24, labelRect.Height), Color.White, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    private void DrawInstructions(Graphics graphics)
    {
        var title = "选择要录制的窗口";
        var hint = "单击窗口开始 · Esc 取消";
        var titleSize = TextRenderer.MeasureText(title, _titleFont);
        var hintSize = TextRenderer.MeasureText(hint, _hintFont);
        var width = Math.Max(titleSize.Width, hintSize.Width) + 40;
        // The instruction panel is centered horizontally, 24 px from the top and 76 px tall.
        var rect = new Rectangle((ClientSize.Width - width) / 2, 24, width, 76);
        using var pill = new SolidBrush(Color.FromArgb(238, 9, 20, 32));
        graphics.FillRectangle(pill, rect);
        TextRenderer.DrawText(graphics, title, _titleFont, new Rectangle(rect.X + 20, rect.Y + 12, rect.Width - 40, 28), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(graphics, hint, _hintFont, new Rectangle(rect.X + 20, rect.Y + 43, rect.Width - 40, 22), Color.FromArgb(190, 208, 224), TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The detector works in screen coordinates, and the form repaints only when the window
        // under the cursor changes.
        var nextWindow = WindowDetector.FindVisibleWindowInfo(ToScreen(e.Location));
        if (!Equals(_hoverWindow, nextWindow))
        {
            _hoverWindow = nextWindow;
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // If no hover has happened yet, this hit-tests the click point; a click over no window is
        // ignored and the form stays open.
        var target = _hoverWindow ?? WindowDetector.FindVisibleWindowInfo(ToScreen(e.Location));
        if (target is null)
        {
            return;
        }

        Complete(target.Value);
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape)
        {
            // `_completed` is set first so that `OnFormClosed` does not call `onCancelled` a
            // second time.
            _completed = true;
            _onCancelled();
            Close();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Enter && _hoverWindow is { } target)
        {
            Complete(target);
            Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The virtual screen origin can be negative on multi-monitor setups; with a left edge of
    /// -1920, a local x of 100 maps to -1820.
    /// </summary>
    private Point ToScreen(Point local) => new(_virtualBounds.Left + local.X, _virtualBounds.Top + local.Y);

    private Rectangle ToLocal(Rectangle screenRect) => new(
        screenRect.X - _virtualBounds.Left,
        screenRect.Y - _virtualBounds.Top,
        screenRect.Width,
        screenRect.Height);

    private void Complete(WindowTarget target)
    {
        _completed = true;
        _onSelected(target);
    }
}
