// Stand-in for ScreenRecorderLib (Windows-only) on Linux: records a display or an X window with
// ffmpeg's x11grab into an H.264 MP4; no audio devices are reported here.
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenRecorderLib;

public enum RecorderStatus { Idle, Recording, Paused, Finishing }

public enum RecorderApi { WindowsGraphicsCapture }

public enum RecorderMode { Video }

public enum AudioBitrate { bitrate_192kbps }

public enum AudioChannels { Stereo }

public enum H264BitrateControlMode { Quality }

public enum H264Profile { Main }

public sealed class RecordingStatusEventArgs(RecorderStatus status) : EventArgs
{
    public RecorderStatus Status { get; } = status;
}

public sealed class RecordingCompleteEventArgs(string filePath) : EventArgs
{
    public string FilePath { get; } = filePath;
}

public sealed class RecordingFailedEventArgs(string error, string? filePath) : EventArgs
{
    public string Error { get; } = error;
    public string? FilePath { get; } = filePath;
}

public sealed class RecordableDisplay(string deviceName)
{
    public string DeviceName { get; } = deviceName;
}

public sealed class AudioDevice
{
    public string DeviceName { get; } = "";
    public bool IsDefaultDevice { get; }
}

public abstract class RecordingSourceBase
{
    public bool IsCursorCaptureEnabled { get; set; }
    public bool IsBorderRequired { get; set; }
}

/// <summary>The handle is an X window id; x11grab follows that window's geometry.</summary>
public sealed class WindowRecordingSource(IntPtr handle) : RecordingSourceBase
{
    internal IntPtr Handle { get; } = handle;
}

public sealed class DisplayRecordingSource(string deviceName) : RecordingSourceBase
{
    internal string DeviceName { get; } = deviceName;
    public RecorderApi RecorderApi { get; set; }
}

public abstract class AudioSourceBase
{
    public bool IsAudioCaptureEnabled { get; set; }
}

public sealed class LoopbackAudioSource(string deviceName) : AudioSourceBase
{
    internal string DeviceName { get; } = deviceName;
}

public sealed class CaptureAudioSource(string deviceName) : AudioSourceBase
{
    internal string DeviceName { get; } = deviceName;
}

public sealed class SourceOptions
{
    public List<RecordingSourceBase> RecordingSources { get; set; } = [];
}

public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }
}

public sealed class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; }
    public bool IsMouseClicksDetected { get; set; }
}

public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
    public List<AudioSourceBase> AudioSources { get; set; } = [];
    public AudioBitrate Bitrate { get; set; }
    public AudioChannels Channels { get; set; }
    public float MasterVolume { get; set; }
}

public sealed class H264VideoEncoder
{
    public H264BitrateControlMode BitrateMode { get; set; }
    public H264Profile EncoderProfile { get; set; }
}

public sealed class VideoEncoderOptions
{
    public H264VideoEncoder? Encoder { get; set; }
    public int Framerate { get; set; }
    public int Quality { get; set; }
    public bool IsHardwareEncodingEnabled { get; set; }
    public bool IsFixedFramerate { get; set; }
    public bool IsFragmentedMp4Enabled { get; set; }
    public bool IsMp4FastStartEnabled { get; set; }
}

public sealed class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }
    public OutputOptions? OutputOptions { get; set; }
    public MouseOptions? MouseOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
}

public sealed class Recorder : IDisposable
{
    private readonly RecorderOptions _options;
    // Guards _ffmpeg, _stopping and Status: Stop comes from the UI, the exit from the waiter thread.
    private readonly object _gate = new();
    private readonly Queue<string> _errorTail = new();
    private Process? _ffmpeg;
    private bool _stopping;

    private Recorder(RecorderOptions options) => _options = options;

    public static Recorder CreateRecorder(RecorderOptions options) => new(options);

    public static List<RecordableDisplay> GetDisplays() =>
        Screen.AllScreens.Select(screen => new RecordableDisplay(screen.DeviceName)).ToList();

    // No audio capture is wired to ffmpeg here, so there is no device to offer.
    public static List<AudioDevice> GetSystemAudioLoopbackDevices() => [];

    public static List<AudioDevice> GetSystemAudioCaptureDevices() => [];

    public RecorderStatus Status { get; private set; }

    public event EventHandler<RecordingStatusEventArgs>? OnStatusChanged;
    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    public void Record(string path)
    {
        var source = _options.SourceOptions!.RecordingSources[0];
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        var input = source switch
        {
            WindowRecordingSource window => WindowInput(window.Handle, display),
            DisplayRecordingSource screen => ScreenInput(screen.DeviceName, display),
            _ => throw new NotSupportedException(source.GetType().Name),
        };
        var frameRate = _options.VideoEncoderOptions?.Framerate ?? 30;
        // libx264 with yuv420p needs an even size, which a window need not have. With nothing
        // grabbed ffmpeg would still exit 0, so an empty output is made an error.
        var arguments = $"-hide_banner -nostats -loglevel error -y -abort_on empty_output -f x11grab -draw_mouse {(source.IsCursorCaptureEnabled ? 1 : 0)} "
            + $"-framerate {frameRate} {input} -vf crop=trunc(iw/2)*2:trunc(ih/2)*2 -c:v libx264 -preset veryfast "
            + $"-pix_fmt yuv420p -r {frameRate} -movflags +faststart \"{path}\"";
        var ffmpeg = new Process
        {
            StartInfo = new ProcessStartInfo("ffmpeg", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            },
        };
        ffmpeg.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }

            lock (_errorTail)
            {
                _errorTail.Enqueue(e.Data);
                if (_errorTail.Count > 5)
                {
                    _errorTail.Dequeue();
                }
            }
        };
        ffmpeg.Start();
        ffmpeg.BeginErrorReadLine();
        lock (_gate)
        {
            _ffmpeg = ffmpeg;
            Status = RecorderStatus.Recording;
        }

        OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(RecorderStatus.Recording));
        new Thread(() => WaitForExit(ffmpeg, path)) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_ffmpeg is null || _stopping)
            {
                return;
            }

            _stopping = true;
            Status = RecorderStatus.Finishing;
            try
            {
                // "q" is ffmpeg's own quit key: it finishes the MP4 (moov atom) before exiting.
                _ffmpeg.StandardInput.Write('q');
                _ffmpeg.StandardInput.Close();
            }
            catch (IOException)
            {
                // ffmpeg has just exited on its own; WaitForExit reports that.
            }
        }

        OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(RecorderStatus.Finishing));
    }

    // An owner that lets go of a running recorder should not leave ffmpeg recording.
    public void Dispose() => Stop();

    private static string ScreenInput(string deviceName, string? display)
    {
        var bounds = Screen.AllScreens.First(screen => screen.DeviceName == deviceName).Bounds;
        return $"-video_size {bounds.Width}x{bounds.Height} -i {display}+{bounds.X},{bounds.Y}";
    }

    // x11grab cannot read a window that reaches past the screen, so such a window is recorded as
    // the part of the screen that shows it.
    private static string WindowInput(IntPtr handle, string? display)
    {
        var rect = new int[4];
        GetWindowRect(handle, rect);
        var bounds = Rectangle.FromLTRB(rect[0], rect[1], rect[2], rect[3]);
        var visible = Rectangle.Intersect(bounds, SystemInformation.VirtualScreen);
        return visible == bounds
            ? $"-window_id {handle.ToInt64()} -i {display}"
            : $"-video_size {visible.Width}x{visible.Height} -i {display}+{visible.X},{visible.Y}";
    }

    // The user32 stand-in answers this from the X server, as it does for the program.
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr handle, [Out] int[] rect);

    private void WaitForExit(Process ffmpeg, string path)
    {
        ffmpeg.WaitForExit();
        var exitCode = ffmpeg.ExitCode;
        lock (_gate)
        {
            _ffmpeg = null;
            Status = RecorderStatus.Idle;
            ffmpeg.Dispose();
        }

        OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(RecorderStatus.Idle));
        // ffmpeg exits 0 after a requested stop and when its input ends (a closed window); the MP4
        // is finished either way.
        if (exitCode == 0)
        {
            OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(path));
            return;
        }

        string error;
        lock (_errorTail)
        {
            error = _errorTail.Count > 0 ? string.Join("\n", _errorTail) : $"ffmpeg 意外退出（代码 {exitCode}）。";
        }

        OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(error, File.Exists(path) ? path : null));
    }
}
