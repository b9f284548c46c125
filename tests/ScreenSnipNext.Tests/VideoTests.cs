/*
 * Renders real clips through VideoEditingService and checks the output with its own InspectAsync
 * and GetThumbnailAsync. xUnit builds a new instance per test, so each gets a fresh folder with a
 * 3-second 320x240 30 fps test pattern from ffmpeg, removed again by Dispose.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ScreenSnipNext.Tests;

public sealed class VideoTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ScreenSnipNext-video-" + Guid.NewGuid().ToString("N"));
    private readonly string _input;

    public VideoTests()
    {
        Directory.CreateDirectory(_folder);
        _input = Path.Combine(_folder, "in.mp4");
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-nostdin -v error -f lavfi -i testsrc=duration=3:size=320x240:rate=30 -pix_fmt yuv420p \"{_input}\"")
        { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task RenderTrimsCropsScalesAndShowsSubtitleInItsSpan()
    {
        var output = Path.Combine(_folder, "out.mp4");
        var reports = new ConcurrentQueue<double>();
        // The expected results fit 0.5 s off each end of the 3 s source, 10 pixels off each side
        // of 320x240 and a 0.5 scale: 300x220 halves to 150x110, and 3 − 0.5 − 0.5 leaves 2 s.
        var request = new VideoEditRequest(_input, output, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(0.5),
            10, 10, 10, 10, 0.5, [new VideoSubtitle(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), "字幕")]);

        var result = await VideoEditingService.RenderAsync(request, new SyncProgress(reports.Enqueue));

        var info = await VideoEditingService.InspectAsync(output);
        Assert.Equal((150u, 110u), (info.Width, info.Height));
        Assert.Equal((150u, 110u), (result.OutputWidth, result.OutputHeight));
        Assert.InRange(info.Duration.TotalSeconds, 1.9, 2.1);
        // The service forwards progress through Progress<T>, which may post after the render returns.
        Assert.True(SpinWait.SpinUntil(() => reports.Any(value => value >= 0.9), 5000));
        Assert.All(reports, value => Assert.InRange(value, 0, 1));
        // The caption (1 s to 2 s on the source) shows from 0.5 s to 1.5 s of the output; its dark
        // panel covers the bright colour band near the bottom.
        using var frame = await VideoEditingService.GetThumbnailAsync(output, TimeSpan.FromSeconds(1), 150, 110);
        // A largest channel under 128 at 20,95 means the caption's panel darkened that spot.
        var pixel = frame.GetPixel(20, 95);
        Assert.True(Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) < 128, pixel.ToString());
    }

    [Fact]
    public async Task TrimsLongerThanTheVideoAreRefused()
    {
        // Trims of 2 s and 1.5 s add up to 3.5 s, more than the 3 s source, so rendering must be
        // refused.
        var request = new VideoEditRequest(_input, Path.Combine(_folder, "out.mp4"), TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(1.5), 0, 0, 0, 0, 1, []);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => VideoEditingService.RenderAsync(request));

        Assert.Equal("裁剪时间超出视频时长。", error.Message);
    }

    /// <summary>
    /// Reports on the calling thread straight away, with no synchronization context involved.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
