/*
 * Tests the long-capture stitcher with synthetic frames that share a fixed header and footer. Each
 * frame shows a different part of the document between them. The stop-request state of
 * LongCaptureController is checked across its running and finished marks. A real capture process
 * is also started, waited for through its state file and cancelled.
 */
using System.Diagnostics;

namespace ScreenSnipNext.Tests;

public sealed class LongCaptureTests
{
    private const int Header = 10;
    private const int Footer = 8;
    private const int Scrolling = 80;

    [Fact]
    public void StitchesScrolledFramesOnceEachWithFixedHeaderAndFooter()
    {
        var stitcher = new LongCaptureStitcher();
        // Down twice (the repeat is unchanged), then back up past the first frame's top.
        var added = new[] { 40, 70, 70, 100, 60, 20 }.Select(position =>
        {
            using var frame = MakeFrame(position);
            return stitcher.Add(frame);
        }).ToArray();

        // The repeated position 70 adds nothing, so the third Add returns false.
        Assert.Equal(new[] { true, true, false, true, true, true }, added);
        using var image = stitcher.Compose();
        Assert.Equal(5, stitcher.FrameCount);
        // The frames cover document rows 20 through 180 (100 plus the 80 scrolling rows), giving
        // 160 rows between header and footer.
        Assert.Equal(Header + (100 + Scrolling - 20) + Footer, image.Height);
        for (var y = 0; y < image.Height; y++)
        {
            var expected = y < Header ? Color.Red : y >= image.Height - Footer ? Color.Blue : DocumentRow(20 + y - Header);
            // The last column lies outside the still column, so it shows only header, document or
            // footer colour.
            Assert.Equal(expected.ToArgb(), image.GetPixel(image.Width - 1, y).ToArgb());
        }
    }

    [Fact]
    public void StopRequestedWhileNoCaptureRunsIsNotSeenByTheNextCapture()
    {
        LongCaptureController.MarkFinished();
        LongCaptureController.RequestStop();
        // Marking a run clears a stop that was requested while no capture ran.
        LongCaptureController.MarkRunning();
        Assert.False(LongCaptureController.IsStopRequested);
        LongCaptureController.RequestStop();
        Assert.True(LongCaptureController.IsStopRequested);
        LongCaptureController.MarkFinished();
        Assert.False(LongCaptureController.IsStopRequested);
    }

    [Fact]
    public void CaptureProcessRunsUntilCancelledThenEnds()
    {
        var state = Path.Combine(SettingsStore.SettingsDirectory, "long-capture.state");
        LongCaptureController.MarkFinished();
        // Starts the assembly that defines LongCaptureController as its own process.
        using var capture = Process.Start(new ProcessStartInfo(typeof(LongCaptureController).Assembly.Location, "--long-capture") { UseShellExecute = true })!;
        Assert.True(SpinWait.SpinUntil(() => File.Exists(state), 30000), "the capture never started");
        // The process must still be running two seconds after its capture began.
        Assert.False(capture.WaitForExit(2000), "the process ended while its capture ran");

        LongCaptureController.RequestCancel();

        Assert.True(capture.WaitForExit(30000), "the capture process never ended");
        // The capture itself came to its end, not only the process.
        Assert.False(File.Exists(state));
    }

    /// <summary>
    /// The row number goes into the red channel, so rows 0 to 255 each get a distinct colour.
    /// </summary>
    private static Color DocumentRow(int row) => Color.FromArgb(row, 100, 200);

    /// <summary>
    /// The document rows from position sit between a fixed header and footer; a still column on
    /// the left changes with the frame row, so it never lines up when shifted.
    /// </summary>
    private static Bitmap MakeFrame(int position)
    {
        var frame = new Bitmap(12, Header + Scrolling + Footer, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        for (var y = 0; y < frame.Height; y++)
        {
            var row = y < Header ? Color.Red : y >= Header + Scrolling ? Color.Blue : DocumentRow(position + y - Header);
            for (var x = 0; x < frame.Width; x++)
            {
                // The three left columns follow the frame row y, not the document row, so they
                // stay still while the content scrolls.
                frame.SetPixel(x, y, x < 3 ? Color.FromArgb(y * 2, y, 0) : row);
            }
        }

        return frame;
    }
}
