/*
 * Drives the editor form by calling its private canvas mouse handlers through reflection and
 * reading its private _image field to check the pixels. One test picks each toolbar tool by its
 * button text, drags on a patterned image, and checks the results: marked pixels where each shape
 * passes, a uniform mosaic block, and a crop that resizes. The other two pass a quoted PNG path to
 * the long-capture launcher. When the file exists, a timer closes every editor it finds and
 * records the editor's image size. When the file is missing, the launcher must return false.
 */
using System.Drawing.Imaging;
using System.Reflection;

namespace ScreenSnipNext.Tests;

public sealed class EditorTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public void EachToolDrawsOntoTheImageAndCropResizesIt()
    {
        // A background with no strong red and no two equal neighbours, so ink and mosaic both show.
        var image = new Bitmap(300, 200);
        for (var y = 0; y < 200; y++)
        {
            for (var x = 0; x < 300; x++)
            {
                // Red is always 0 and green and blue follow x and y mod 100, so (5,7) gives
                // (0,105,107); any pixel with red above 200 can only come from a tool.
                image.SetPixel(x, y, Color.FromArgb(0, 100 + x % 100, 100 + y % 100));
            }
        }

        using var form = new ScreenshotEditorForm(image);
        form.Show();
        // The rectangle spans (10,10) to (60,40), so the checked pixel (10,25) lies on its left
        // edge.
        Drag(form, "矩形", new(10, 10), new(60, 40));
        // The checked pixel (70,30) is the left end of the ellipse's middle row, halfway between y
        // 10 and 50.
        Drag(form, "椭圆", new(70, 10), new(130, 50));
        Drag(form, "箭头", new(10, 60), new(100, 60));
        // The first segment runs from (10,80) to (50,100), so the checked pixel (30,90) lies
        // halfway along it.
        Drag(form, "画笔", new(10, 80), new(90, 80), new Point(50, 100));
        // A click with no drag places the text box, whose Text is then set through the private
        // field.
        Drag(form, "文字", new(150, 10), new(150, 10));
        ((TextBox)Field(form, "_textBox")).Text = "文字";
        // The mosaic's click is what ends the text entry.
        Drag(form, "马赛克", new(150, 100), new(200, 140));

        var edited = (Bitmap)Field(form, "_image");
        Assert.True(IsInk(edited.GetPixel(10, 25)), "rectangle");
        Assert.True(IsInk(edited.GetPixel(70, 30)), "ellipse");
        Assert.True(IsInk(edited.GetPixel(50, 60)), "arrow");
        Assert.True(IsInk(edited.GetPixel(30, 90)), "pen");
        // Counts marked pixels in a 50 by 30 box below and right of the text click; more than 10
        // means the text was drawn.
        var inkInText = 0;
        for (var y = 10; y < 40; y++)
        {
            for (var x = 150; x < 200; x++)
            {
                inkInText += IsInk(edited.GetPixel(x, y)) ? 1 : 0;
            }
        }

        Assert.True(inkInText > 10, "text");
        // The background never repeats 9 pixels apart on both axes, since (150,100) is (0,150,100)
        // and (159,109) is (0,159,109), so only a mosaic cell covering both makes them equal.
        Assert.Equal(edited.GetPixel(150, 100), edited.GetPixel(159, 109));

        // The drag runs from bottom-right back to the origin, and the crop must still come out 120
        // by 90.
        Drag(form, "裁剪", new(120, 90), new(0, 0));
        Assert.Equal(new Size(120, 90), ((Bitmap)Field(form, "_image")).Size);
        form.Close();
    }

    [Fact]
    public void LongCaptureArgumentsOpenTheEditorOnTheQuotedPng()
    {
        var path = Path.Combine(Path.GetTempPath(), $"editor-test-{Guid.NewGuid():N}.png");
        using (var png = new Bitmap(64, 48))
        {
            png.Save(path, ImageFormat.Png);
        }

        // Stays empty unless an editor was open while the launcher ran.
        var shown = Size.Empty;
        // The WinForms timer ticks on the UI thread every 50 ms and closes each editor it finds,
        // recording its image size.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.OfType<ScreenshotEditorForm>().ToList())
            {
                shown = ((Bitmap)Field(form, "_image")).Size;
                form.Close();
            }
        };
        timer.Start();
        try
        {
            // The path is wrapped in literal quotes, as a command line can pass it.
            Assert.True(SnippingEditorForm.LaunchFromArguments(new[] { "--long-capture", $"\"{path}\"" }));
            Assert.Equal(new Size(64, 48), shown);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void LongCaptureArgumentsNamingNoFileOpenNothing()
    {
        var missing = Path.Combine(Path.GetTempPath(), $"editor-missing-{Guid.NewGuid():N}.png");
        Assert.False(SnippingEditorForm.LaunchFromArguments(new[] { "--long-capture", $"\"{missing}\"" }));
    }

    /// <summary>
    /// The background's red channel is 0, so red above 200 only comes from drawn ink.
    /// </summary>
    private static bool IsInk(Color color) => color.R > 200;

    private static object Field(Form form, string name) => typeof(ScreenshotEditorForm).GetField(name, Private)!.GetValue(form)!;

    private static void Drag(Form form, string tool, Point from, Point to, params Point[] through)
    {
        // Single throws unless there is exactly one ToolStrip and exactly one item with that text.
        form.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(item => item.Text == tool).PerformClick();
        Mouse(form, "OnCanvasMouseDown", from);
        foreach (var point in through)
        {
            Mouse(form, "OnCanvasMouseMove", point);
        }

        Mouse(form, "OnCanvasMouseUp", to);
    }

    /// <summary>
    /// The handlers get a null sender and a single left-button press at the point.
    /// </summary>
    private static void Mouse(Form form, string handler, Point at) =>
        typeof(ScreenshotEditorForm).GetMethod(handler, Private)!.Invoke(form, new object?[] { null, new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0) });
}
