using System.Diagnostics;

namespace ScreenSnipNext;

/// <summary>
/// Full-virtual-screen overlay over a frozen screenshot: a click takes the hovered window, a drag
/// takes a region. Owns and disposes the screenshot; every bitmap passed to onOcr or onEdit is a
/// new crop the receiver owns, and onClosed runs once however the overlay closes.
/// </summary>
internal sealed class ScreenshotOverlayForm : Form
{
    private readonly Bitmap _screen;
    private readonly Rectangle _virtualBounds;
    private readonly AppSettings _settings;
    private readonly CaptureIntent _intent;
    private readonly Action<Bitmap> _onOcr;
    private readonly Action<Bitmap> _onEdit;
    private readonly Action _onClosed;
    private readonly Font _labelFont = new((SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif), 9);
    private readonly FlowLayoutPanel _actions;
    // Both are in client coordinates; _selection is the drag so far while _dragStart is set.
    private Rectangle? _hoverWindow;
    private Rectangle? _selection;
    private Point? _dragStart;

    internal ScreenshotOverlayForm(
        Bitmap screen,
        Rectangle virtualBounds,
        Rectangle? hoveredWindow,
        AppSettings settings,
        CaptureIntent intent,
        Action<Bitmap> onOcr,
        Action<Bitmap> onEdit,
        Action onClosed)
    {
        _screen = screen;
        _virtualBounds = virtualBounds;
        _hoverWindow = hoveredWindow is { } window ? ToLocal(window) : null;
        _settings = settings;
        _intent = intent;
        _onOcr = onOcr;
        _onEdit = onEdit;
        _onClosed = onClosed;

        // Auto scaling is off so the form keeps exactly the virtual-screen pixel bounds the
        // screenshot was taken at.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.Black;
        Bounds = virtualBounds;
        Cursor = Cursors.Cross;
        DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.None;
        KeyPreview = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;

        _actions = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.FromArgb(9, 20, 32),
            Padding = new Padding(3),
            Visible = false,
            WrapContents = false,
        };
        _actions.Controls.AddRange([
            ActionButton("复制", Copy),
            ActionButton("编辑", () => Finish(_onEdit)),
            ActionButton("文字识别", () => Finish(_onOcr)),
        ]);
        Controls.Add(_actions);
    }

    private bool Selected => _selection is not null && _dragStart is null;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Bounds are set again once shown in case the window manager moved or resized the form on
        // creation.
        Bounds = _virtualBounds;
        Activate();
        Focus();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _labelFont.Dispose();
        _screen.Dispose();
        _onClosed();
        base.OnFormClosed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.DrawImageUnscaled(_screen, 0, 0);
        using var dim = new SolidBrush(Color.FromArgb(120, 4, 8, 14));
        graphics.FillRectangle(dim, ClientRectangle);
        if ((_selection ?? _hoverWindow) is not { } area)
        {
            return;
        }

        // The chosen area is drawn again from the screenshot, undimmed, at the same place.
        graphics.DrawImage(_screen, area, area, GraphicsUnit.Pixel);
        using var border = new Pen(Color.FromArgb(32, 210, 255), 2);
        graphics.DrawRectangle(border, area.X, area.Y, area.Width - 1, area.Height - 1);

        var text = $"{area.Width} × {area.Height}";
        var textSize = TextRenderer.MeasureText(text, _labelFont);
        var label = new Rectangle(
            Math.Max(0, area.X),
            area.Y >= textSize.Height + 10 ? area.Y - textSize.Height - 10 : Math.Max(0, area.Y) + 4,
            textSize.Width + 12,
            textSize.Height + 6);
        using var background = new SolidBrush(Color.FromArgb(235, 9, 20, 32));
        graphics.FillRectangle(background, label);
        TextRenderer.DrawText(graphics, text, _labelFont, label, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // A new press starts over, so a wrong selection is redone without cancelling.
        _dragStart = e.Location;
        _selection = null;
        _actions.Visible = false;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragStart is { } start)
        {
            _selection = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Max(start.X, e.X), Math.Max(start.Y, e.Y));
            Invalidate();
            return;
        }

        var next = WindowDetector.FindVisibleWindow(ToScreen(e.Location)) is { } window ? ToLocal(window) : (Rectangle?)null;
        if (next != _hoverWindow)
        {
            _hoverWindow = next;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Right && _settings.RightClickCopy && Selected)
        {
            Copy();
            return;
        }

        if (e.Button != MouseButtons.Left || _dragStart is null)
        {
            return;
        }

        _dragStart = null;
        // A press that barely moved is a click: it takes the hovered window, not a tiny region.
        // Windows reaching past the screen edge are cut to what the screenshot holds.
        var area = Rectangle.Intersect(
            (_selection is { Width: > 3, Height: > 3 } ? _selection : _hoverWindow) ?? Rectangle.Empty,
            new Rectangle(Point.Empty, _screen.Size));
        _selection = area.Width > 0 && area.Height > 0 ? area : null;
        Invalidate();
        if (_selection is null)
        {
            return;
        }

        if (_intent == CaptureIntent.Ocr)
        {
            Finish(_onOcr);
        }
        else if (_intent == CaptureIntent.LongCapture)
        {
            // The overlay goes first so the long-capture process sees the real screen; it then
            // captures the screen under the cursor, which is where the user just chose.
            Close();
            AppLog.Reset();
            Process.Start(Application.ExecutablePath, "--long-capture");
        }
        else
        {
            ShowActions(area);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (Selected && HotkeyBinding.TryParse(_settings.CopyHotkey, out var copyHotkey) && copyHotkey.Matches(e.KeyCode, e.Modifiers))
        {
            Copy();
            e.Handled = true;
        }
    }

    private static Button ActionButton(string text, Action action)
    {
        var button = new Button
        {
            AutoSize = true,
            BackColor = Color.FromArgb(32, 52, 72),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            Text = text,
        };
        button.Click += (_, _) => action();
        return button;
    }

    private void ShowActions(Rectangle area)
    {
        // Below the selection's right edge when there is room, else above it, else inside it.
        var size = _actions.PreferredSize;
        var y = area.Bottom + 6 + size.Height <= ClientSize.Height ? area.Bottom + 6
            : area.Top - 6 - size.Height >= 0 ? area.Top - 6 - size.Height
            : area.Bottom - 6 - size.Height;
        _actions.Location = new Point(Math.Max(0, area.Right - size.Width), y);
        _actions.Visible = true;
    }

    private void Copy()
    {
        using var crop = _screen.Clone(_selection!.Value, _screen.PixelFormat);
        ClipboardService.SetImage(crop);
        Close();
    }

    /// <summary>
    /// The crop is taken before closing, because closing disposes the screenshot; the receiver
    /// runs after, so any window it opens is not under the topmost overlay.
    /// </summary>
    private void Finish(Action<Bitmap> receiver)
    {
        var crop = _screen.Clone(_selection!.Value, _screen.PixelFormat);
        Close();
        receiver(crop);
    }

    /// <summary>
    /// Form client coordinates start at the virtual-screen origin, which can be negative with
    /// monitors left of or above the primary.
    /// </summary>
    private Point ToScreen(Point local) => new(_virtualBounds.Left + local.X, _virtualBounds.Top + local.Y);

    private Rectangle ToLocal(Rectangle screenRect) => new(
        screenRect.X - _virtualBounds.Left,
        screenRect.Y - _virtualBounds.Top,
        screenRect.Width,
        screenRect.Height);
}
