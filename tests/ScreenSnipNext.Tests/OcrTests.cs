using System.Diagnostics;

namespace ScreenSnipNext.Tests;

public sealed class OcrTests
{
    [Fact]
    public void RecognisedTextIsShownForCopying()
    {
        // Cut close round the text, as a user's selection of one line is.
        var image = new Bitmap(200, 28);
        using (var graphics = Graphics.FromImage(image))
        using (var font = new Font(FontFamily.GenericSansSerif, 30, GraphicsUnit.Pixel))
        {
            graphics.Clear(Color.White);
            graphics.DrawString("Hello 2026", font, Brushes.Black, -4, -4);
        }

        var (text, _, copy) = Recognise(image);

        Assert.Equal("Hello 2026", text.Text.Trim());
        Assert.True(copy.Enabled);
    }

    [Fact]
    public void BlankAreaSaysNoTextWasFound()
    {
        var image = new Bitmap(200, 80);
        using (var graphics = Graphics.FromImage(image))
        {
            graphics.Clear(Color.White);
        }

        var (text, status, copy) = Recognise(image);

        Assert.Equal("未识别到文字", status.Text);
        Assert.Equal("", text.Text);
        Assert.False(copy.Enabled);
    }

    // Shows the form as the tray does and pumps messages until recognition has left the status.
    private static (TextBox Text, Label Status, Button Copy) Recognise(Bitmap image)
    {
        // The tray's message loop gives the form's awaits this context; xunit's thread has its own.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var form = new OcrResultForm(image);
        var status = form.Controls.OfType<Label>().Single();
        var initialStatus = status.Text;
        form.Show();
        var clock = Stopwatch.StartNew();
        while (status.Text == initialStatus && clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }

        var result = (form.Controls.OfType<TextBox>().Single(), status, form.Controls.OfType<Button>().Single());
        form.Close();
        return result;
    }
}
