// TEMPORARY PLACEHOLDER (recording area) - replace with the real stand-in and delete this file.
namespace ScreenRecorderLib;
public enum RecorderStatus { Idle, Recording, Paused, Finishing }
public enum RecorderApi { DesktopDuplication, WindowsGraphicsCapture }
public enum RecorderMode { Video, Slideshow, Screenshot }
public enum AudioBitrate { bitrate_96kbps, bitrate_128kbps, bitrate_160kbps, bitrate_192kbps }
public enum AudioChannels { Mono, Stereo }
public enum H264BitrateControlMode { CBR, Quality, UnconstrainedVBR }
public enum H264Profile { Baseline, Main, High }
public sealed class RecordingStatusEventArgs : EventArgs { public RecorderStatus Status { get; set; } }
public sealed class RecordingCompleteEventArgs : EventArgs { public string FilePath { get; set; } = ""; }
public sealed class RecordingFailedEventArgs : EventArgs { public string Error { get; set; } = ""; public string? FilePath { get; set; } }
public sealed class RecordableDisplay { public string DeviceName { get; set; } = ""; }
public sealed class AudioDevice { public string DeviceName { get; set; } = ""; public bool IsDefaultDevice { get; set; } }
public abstract class RecordingSourceBase { public bool IsCursorCaptureEnabled { get; set; } public bool IsBorderRequired { get; set; } }
public sealed class WindowRecordingSource : RecordingSourceBase { public WindowRecordingSource(IntPtr handle) { } }
public sealed class DisplayRecordingSource : RecordingSourceBase { public DisplayRecordingSource(string deviceName) { } public RecorderApi RecorderApi { get; set; } }
public abstract class AudioSourceBase { public bool IsAudioCaptureEnabled { get; set; } }
public sealed class LoopbackAudioSource : AudioSourceBase { public LoopbackAudioSource(string deviceName) { } }
public sealed class CaptureAudioSource : AudioSourceBase { public CaptureAudioSource(string deviceName) { } }
public sealed class SourceOptions { public List<RecordingSourceBase> RecordingSources { get; set; } = new(); }
public sealed class OutputOptions { public RecorderMode RecorderMode { get; set; } }
public sealed class MouseOptions { public bool IsMousePointerEnabled { get; set; } public bool IsMouseClicksDetected { get; set; } }
public sealed class AudioOptions { public bool IsAudioEnabled { get; set; } public List<AudioSourceBase> AudioSources { get; set; } = new(); public AudioBitrate Bitrate { get; set; } public AudioChannels Channels { get; set; } public float MasterVolume { get; set; } }
public sealed class H264VideoEncoder { public H264BitrateControlMode BitrateMode { get; set; } public H264Profile EncoderProfile { get; set; } }
public sealed class VideoEncoderOptions { public H264VideoEncoder? Encoder { get; set; } public int Framerate { get; set; } public int Quality { get; set; } public bool IsHardwareEncodingEnabled { get; set; } public bool IsFixedFramerate { get; set; } public bool IsFragmentedMp4Enabled { get; set; } public bool IsMp4FastStartEnabled { get; set; } }
public sealed class RecorderOptions { public SourceOptions? SourceOptions { get; set; } public OutputOptions? OutputOptions { get; set; } public MouseOptions? MouseOptions { get; set; } public AudioOptions? AudioOptions { get; set; } public VideoEncoderOptions? VideoEncoderOptions { get; set; } }
public sealed class Recorder : IDisposable
{
    public static Recorder CreateRecorder(RecorderOptions options) => throw new NotImplementedException();
    public static List<RecordableDisplay> GetDisplays() => throw new NotImplementedException();
    public static List<AudioDevice> GetSystemAudioLoopbackDevices() => throw new NotImplementedException();
    public static List<AudioDevice> GetSystemAudioCaptureDevices() => throw new NotImplementedException();
    public RecorderStatus Status => throw new NotImplementedException();
    public event EventHandler<RecordingStatusEventArgs>? OnStatusChanged;
    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;
    public void Record(string path) => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
