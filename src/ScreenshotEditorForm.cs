using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ScreenSnipNext;

/// <summary>
/// The screenshot editor: draws the AnnotationTool tools onto the image with the mouse, copies or
/// saves the result. Owns and disposes the image.
/// </summary>
internal sealed class ScreenshotEditorForm : Form
{
    private const int MosaicBlock = 10;
    // Labels in AnnotationTool order.
    private static readonly string[] ToolNames = { "矩形", "椭圆", "箭头", "画笔", "文字", "马赛克", "裁剪" };
    private static readonly Color Ink = Color.Red;
    private readonly PictureBox _canvas;
    private readonly Font _textFont = new((SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif), 16);
    // Points of the drag in progress, in image pixels; empty when no drag is going on.
    private readonly List<Point> _stroke = new();
    private Bitmap _image;
    private AnnotationTool _tool = AnnotationTool.Rectangle;
    private TextBox? _textBox;

    internal ScreenshotEditorForm(Bitmap image)
    {
        _image = image;
        Text = "编辑截图";
        StartPosition = FormStartPosition.CenterScreen;
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        ClientSize = new Size(Math.Min(Math.Max(image.Width + 24, 560), area.Width - 80), Math.Min(image.Height + 60, area.Height - 80));

        var toolStrip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        var toolButtons = new List<ToolStripButton>();
        foreach (AnnotationTool tool in Enum.GetValues(typeof(AnnotationTool)))
        {
            var button = new ToolStripButton(ToolNames[(int)tool]) { Checked = tool == _tool };
            button.Click += (_, _) =>
            {
                _tool = tool;
                toolButtons.ForEach(other => other.Checked = other == button);
            };
            toolButtons.Add(button);
        }

        toolStrip.Items.AddRange(toolButtons.ToArray());
        toolStrip.Items.Add(new ToolStripSeparator());
        toolStrip.Items.Add("复制", null, (_, _) => Copy());
        toolStrip.Items.Add("保存", null, (_, _) => Save());

        // Canvas coordinates are image pixels: the picture box sits at the panel's origin at the
        // image's own size, and the panel scrolls.
        _canvas = new PictureBox { Image = image, Size = image.Size, Cursor = Cursors.Cross };
        _canvas.MouseDown += OnCanvasMouseDown;
        _canvas.MouseMove += OnCanvasMouseMove;
        _canvas.MouseUp += OnCanvasMouseUp;
        _canvas.Paint += OnCanvasPaint;
        var panel = new Panel { AutoScroll = true, BackColor = Color.FromArgb(64, 64, 64), Dock = DockStyle.Fill };
        panel.Controls.Add(_canvas);

        Controls.Add(panel);
        Controls.Add(toolStrip);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _canvas.Image = null;
        _image.Dispose();
        _textFont.Dispose();
        base.OnFormClosed(e);
    }

    private void OnCanvasMouseDown(object? sender, MouseEventArgs e)
    {
        // The picture box takes no focus, so a click elsewhere is what ends a text entry.
        CommitText();
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        if (_tool == AnnotationTool.Text)
        {
            _textBox = new TextBox { Location = e.Location, Font = _textFont, ForeColor = Ink, Width = 240 };
            _textBox.KeyDown += (_, key) =>
            {
                if (key.KeyCode == Keys.Enter)
                {
                    CommitText();
                }
            };
            _canvas.Controls.Add(_textBox);
            _textBox.Focus();
            return;
        }

        _stroke.Add(e.Location);
    }

    private void OnCanvasMouseMove(object? sender, MouseEventArgs e)
    {
        if (_stroke.Count > 0)
        {
            _stroke.Add(e.Location);
            _canvas.Invalidate();
        }
    }

    private void OnCanvasMouseUp(object? sender, MouseEventArgs e)
    {
        if (_stroke.Count == 0)
        {
            return;
        }

        _stroke.Add(e.Location);
        var area = Rectangle.Intersect(DragBounds(), new Rectangle(Point.Empty, _image.Size));
        if (_tool == AnnotationTool.Crop)
        {
            if (area.Width > 0 && area.Height > 0)
            {
                var old = _image;
                _image = old.Clone(area, PixelFormat.Format32bppArgb);
                _canvas.Image = _image;
                _canvas.Size = _image.Size;
                old.Dispose();
            }
        }
        else if (_tool == AnnotationTool.Mosaic)
        {
            using var graphics = Graphics.FromImage(_image);
            for (var y = area.Top; y < area.Bottom; y += MosaicBlock)
            {
                for (var x = area.Left; x < area.Right; x += MosaicBlock)
                {
                    using var brush = new SolidBrush(_image.GetPixel(x, y));
                    graphics.FillRectangle(brush, x, y, Math.Min(MosaicBlock, area.Right - x), Math.Min(MosaicBlock, area.Bottom - y));
                }
            }
        }
        else
        {
            using var graphics = Graphics.FromImage(_image);
            DrawStroke(graphics);
        }

        _stroke.Clear();
        _canvas.Invalidate();
    }

    private void OnCanvasPaint(object? sender, PaintEventArgs e)
    {
        // A single point is no stroke yet (DrawLines needs two).
        if (_stroke.Count > 1)
        {
            DrawStroke(e.Graphics);
        }
    }

    /// <summary>
    /// Draws the drag in progress: the shape itself for the drawing tools, committed with the
    /// same call onto the image, and a dashed outline of the area for Mosaic and Crop.
    /// </summary>
    private void DrawStroke(Graphics graphics)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Ink, 3);
        using var arrowHead = new AdjustableArrowCap(4, 4);
        switch (_tool)
        {
            case AnnotationTool.Rectangle:
                graphics.DrawRectangle(pen, DragBounds());
                break;
            case AnnotationTool.Ellipse:
                graphics.DrawEllipse(pen, DragBounds());
                break;
            case AnnotationTool.Arrow:
                pen.CustomEndCap = arrowHead;
                graphics.DrawLine(pen, _stroke[0], _stroke[_stroke.Count - 1]);
                break;
            case AnnotationTool.Pen:
                graphics.DrawLines(pen, _stroke.ToArray());
                break;
            default:
                pen.Width = 1;
                pen.DashStyle = DashStyle.Dash;
                graphics.DrawRectangle(pen, DragBounds());
                break;
        }
    }

    private Rectangle DragBounds()
    {
        Point start = _stroke[0], end = _stroke[_stroke.Count - 1];
        return Rectangle.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
    }

    private void CommitText()
    {
        if (_textBox is null)
        {
            return;
        }

        if (_textBox.Text.Length > 0)
        {
            using var graphics = Graphics.FromImage(_image);
            using var brush = new SolidBrush(Ink);
            graphics.DrawString(_textBox.Text, _textFont, brush, _textBox.Location);
        }

        _textBox.Dispose();
        _textBox = null;
        _canvas.Invalidate();
    }

    private void Copy()
    {
        CommitText();
        try
        {
            ClipboardService.SetImage(_image);
        }
        catch (InvalidOperationException error)
        {
            MessageBox.Show(this, error.Message, "复制失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Save()
    {
        CommitText();
        using var dialog = new SaveFileDialog { Filter = "PNG 图片|*.png", FileName = $"截图-{DateTime.Now:yyyyMMdd-HHmmss}.png" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _image.Save(dialog.FileName, ImageFormat.Png);
        }
    }
}

/// <summary>
/// The long capture's way into the same editor: Program passes "--long-capture" and the PNG's path
/// wrapped in literal quotes, from inside its running message loop.
/// </summary>
internal static class SnippingEditorForm
{
    internal static bool LaunchFromArguments(string[] args)
    {
        var path = args.Select(arg => arg.Trim('"')).FirstOrDefault(arg => !arg.StartsWith("--", StringComparison.Ordinal));
        if (path is null)
        {
            return false;
        }

        Bitmap image;
        try
        {
            // Copied into a new bitmap so the file is not kept locked while the editor is open.
            using var file = new Bitmap(path);
            image = new Bitmap(file);
        }
        catch (ArgumentException)
        {
            // GDI+ reports a missing or unreadable image file this way.
            return false;
        }

        using var editor = new ScreenshotEditorForm(image);
        editor.ShowDialog();
        return true;
    }
}
