using System.Diagnostics;

namespace ScreenSnipNext.Tests;

public sealed class OcrTests
{
    [Fact]
    public void RecognisedTextIsShownForCopying()
    {
        // Cut close round the text, as a user's selection of one line is, in a light window whose
        // dark border a click takes with it.
        var image = new Bitmap(200, 28);
        using (var graphics = Graphics.FromImage(image))
        using (var font = new Font(FontFamily.GenericSansSerif, 30, GraphicsUnit.Pixel))
        {
            graphics.Clear(Color.LightYellow);
            graphics.DrawString("Hello 2026", font, Brushes.Black, -4, -4);
            graphics.DrawRectangle(Pens.Black, 0, 0, 199, 27);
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
        using var form = new OcrResultForm(image);
        // Mono's WinForms context posts to the thread that first made one, which need not be this
        // xunit thread, so the form's awaits come back through a queue this loop runs instead.
        var context = new PumpContext();
        SynchronizationContext.SetSynchronizationContext(context);
        var status = form.Controls.OfType<Label>().Single();
        var initialStatus = status.Text;
        form.Show();
        var clock = Stopwatch.StartNew();
        while (status.Text == initialStatus && clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            Application.DoEvents();
            context.Run();
            Thread.Sleep(10);
        }

        var result = (form.Controls.OfType<TextBox>().Single(), status, form.Controls.OfType<Button>().Single());
        form.Close();
        return result;
    }

    private sealed class PumpContext : SynchronizationContext
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _posts = new();

        public override void Post(SendOrPostCallback d, object? state) => _posts.Enqueue((d, state));

        internal void Run()
        {
            while (_posts.TryDequeue(out var post))
            {
                post.Callback(post.State);
            }
        }
    }
}
