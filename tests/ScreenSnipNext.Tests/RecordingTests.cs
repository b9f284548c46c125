/*
 * Records real screen video through RecordingService and checks the files with ffprobe. Start
 * returns while recording goes on and Stop ends it; the outcome comes later through Completed or
 * Failed, so each test waits on one signal that both handlers set. The window test finds its xterm
 * with NativeTests.WaitForWindow.
 */
using System.Diagnostics;
using System.Globalization;

namespace ScreenSnipNext.Tests;

public sealed class RecordingTests
{
    [Fact]
    public void FullScreenRecordingStopsIntoAnMp4OfItsLength()
    {
        var directory = Path.Combine(Path.GetTempPath(), $"recording-test-{Guid.NewGuid():N}");
        using var service = new RecordingService();
        using var finished = new ManualResetEventSlim();
        string? completedPath = null;
        string? error = null;
        service.Completed += (_, e) => { completedPath = e.FilePath; finished.Set(); };
        service.Failed += (_, e) => { error = e.Error; finished.Set(); };

        service.Start(new RecordingRequest(IntPtr.Zero, Screen.PrimaryScreen.DeviceName, true, false, false, directory));
        Thread.Sleep(1500);
        service.Stop();

        // A failure also ends the wait, so error is checked next to tell the two apart.
        Assert.True(finished.Wait(TimeSpan.FromSeconds(30)), "the recording never finished");
        Assert.Null(error);
        Assert.True(new FileInfo(completedPath!).Length > 0);
        // ffmpeg's start-up eats into the 1.5 s on a busy machine, so only "about that long" is checked.
        Assert.InRange(double.Parse(Probe(completedPath!, "format=duration"), CultureInfo.InvariantCulture), 0.5, 3.0);
        Directory.Delete(directory, true);
    }

    [Fact]
    public void WindowPartlyPastTheScreenRecordsItsVisiblePart()
    {
        // 125 columns from x 700 reach past the 1280-pixel screen.
        using var xterm = Process.Start("xterm", "-title SnipRecordTest -geometry 125x10+700+300");
        var directory = Path.Combine(Path.GetTempPath(), $"recording-test-{Guid.NewGuid():N}");
        try
        {
            var found = NativeTests.WaitForWindow("SnipRecordTest", new Point(750, 350));
            using var service = new RecordingService();
            using var finished = new ManualResetEventSlim();
            string? completedPath = null;
            service.Completed += (_, e) => { completedPath = e.FilePath; finished.Set(); };
            // A failure leaves completedPath null, which the IsType check below reports.
            service.Failed += (_, e) => finished.Set();

            service.Start(new RecordingRequest(Assert.NotNull(found).Handle, null, false, false, false, directory));
            Thread.Sleep(1500);
            service.Stop();

            Assert.True(finished.Wait(TimeSpan.FromSeconds(30)), "the recording never finished");
            // The window starts at x 700 and the screen ends at 1280, so only 1280 − 700 = 580
            // columns are visible and recorded.
            Assert.Equal("580", Probe(Assert.IsType<string>(completedPath), "stream=width"));
        }
        finally
        {
            xterm.Kill();
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
    }

    [Fact]
    public void SystemSoundWithoutAPlaybackDeviceRefusesToStart()
    {
        using var service = new RecordingService();
        var request = new RecordingRequest(IntPtr.Zero, null, false, true, false, Path.GetTempPath());

        // Asking for system sound with no playback device must throw from Start itself and leave
        // the service not recording.
        var error = Assert.Throws<InvalidOperationException>(() => service.Start(request));

        Assert.Contains("系统声音播放设备", error.Message);
        Assert.False(service.IsRecording);
    }

    private static string Probe(string path, string entries)
    {
        // csv=p=0 prints the values alone, without a section name, so one entry comes back as a
        // bare value such as 580.
        using var ffprobe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries {entries} -of csv=p=0 \"{path}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // Output is read to the end before waiting, so a full pipe cannot stop ffprobe from
        // exiting.
        var output = ffprobe.StandardOutput.ReadToEnd();
        ffprobe.WaitForExit();
        return output.Trim();
    }
}
