/*
 * Wraps a ScreenRecorderLib `Recorder` so that at most one recording runs at a time. `Start`
 * checks that the output folder is writable, picks an unused file name and builds options for a
 * window or display source. It then creates the recorder, claims the single `_recorder` slot under
 * `_gate`, attaches event handlers and begins recording. When the recorder reports completion or
 * failure, `ReleaseRecorder` frees the slot and disposes the recorder in the background, and the
 * service then raises `Completed` or `Failed`. `Stop` and `Dispose` act on whichever recorder
 * currently holds the slot.
 */
using System.IO;
using ScreenRecorderLib;

namespace ScreenSnipNext;

internal sealed class RecordingService : IDisposable
{
    /// <summary>
    /// Guards `_recorder` and `_currentFile`; the service's own events are always raised outside
    /// this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Non-null from the moment `Start` claims it until `ReleaseRecorder` or `Dispose` clears it;
    /// while it is set, `Start` refuses a second recording.
    /// </summary>
    private Recorder? _recorder;
    /// <summary>
    /// Output path of the recording in progress; it is set in `Start` and cleared when the
    /// recording ends, fails or is released.
    /// </summary>
    private string? _currentFile;
    private bool _disposed;

    internal event EventHandler<RecordingCompletedEventArgs>? Completed;
    internal event EventHandler<RecordingFailedEventArgs>? Failed;
    internal event EventHandler<RecorderStatus>? StatusChanged;

    internal bool IsRecording
    {
        get
        {
            lock (_gate)
            {
                // A recorder that still holds the slot but is idle or finishing reports false, so
                // this can be false before `Completed` fires.
                return _recorder is not null && _recorder.Status is RecorderStatus.Recording or RecorderStatus.Paused;
            }
        }
    }

    internal string DefaultOutputDirectory => GetDefaultRecordingDirectory();

    /// <summary>
    /// If MyVideos resolves to blank, this falls back to UserProfile\Videos; either way a
    /// ScreenSnipNext subfolder is appended. Nothing is created here, because
    /// `ValidateRecordingDirectory` creates the folder.
    /// </summary>
    internal static string GetDefaultRecordingDirectory()
    {
        var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (string.IsNullOrWhiteSpace(videos))
        {
            videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");
        }

        return Path.Combine(videos, "ScreenSnipNext");
    }

    internal string Start(RecordingRequest request)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A null, empty or whitespace directory selects the default folder; any other value is
        // trimmed first.
        var directory = string.IsNullOrWhiteSpace(request.OutputDirectory)
            ? DefaultOutputDirectory
            : request.OutputDirectory.Trim();
        // The folder is created and probe-written before any recorder exists, so an unwritable
        // folder fails early with `InvalidOperationException`.
        ValidateRecordingDirectory(directory);

        var outputPath = CreateOutputPath(directory);
        var options = BuildOptions(request);
        // The recorder is created outside the lock; if the slot turns out to be taken, this new
        // instance is disposed below so it is not leaked.
        var recorder = Recorder.CreateRecorder(options);

        lock (_gate)
        {
            if (_recorder is not null)
            {
                recorder.Dispose();
                throw new InvalidOperationException("当前已有录屏任务正在运行。");
            }

            _recorder = recorder;
            _currentFile = outputPath;
        }

        // Handlers are attached after the slot is claimed and before `Record` runs, so status,
        // completion and failure events are never missed.
        recorder.OnStatusChanged += (_, eventArgs) => StatusChanged?.Invoke(this, eventArgs.Status);
        // Completion is not taken at face value: a blank path, a missing file or a zero-length
        // file is reported through `Failed` instead of `Completed`.
        recorder.OnRecordingComplete += (_, eventArgs) =>
        {
            // The slot is freed before subscribers are notified, so `IsRecording` is already false
            // and a new `Start` is accepted from inside their handlers.
            ReleaseRecorder(recorder);
            var resultPath = eventArgs.FilePath;
            if (string.IsNullOrWhiteSpace(resultPath) || !File.Exists(resultPath) || new FileInfo(resultPath).Length == 0)
            {
                RaiseFailed("录制文件未成功封装，请检查磁盘空间后重试。", resultPath);
                return;
            }

            Completed?.Invoke(this, new RecordingCompletedEventArgs(resultPath));
        };
        recorder.OnRecordingFailed += (_, eventArgs) =>
        {
            ReleaseRecorder(recorder);
            RaiseFailed(eventArgs.Error, eventArgs.FilePath);
        };

        // If `Record` throws synchronously, the slot is freed and the exception propagates to the
        // caller, so the service can be used again.
        try
        {
            recorder.Record(outputPath);
            return outputPath;
        }
        catch
        {
            ReleaseRecorder(recorder);
            throw;
        }
    }

    /// <summary>
    /// Takes a snapshot of the recorder under the lock and stops it outside the lock; this does
    /// nothing unless it is recording or paused. The outcome arrives later through `Completed` or
    /// `Failed`.
    /// </summary>
    internal void Stop()
    {
        Recorder? recorder;
        lock (_gate)
        {
            recorder = _recorder;
        }

        if (recorder?.Status is RecorderStatus.Recording or RecorderStatus.Paused)
        {
            recorder.Stop();
        }
    }

    public void Dispose()
    {
        // This unlocked check is a fast path; the check under the lock decides which caller
        // actually takes the recorder.
        if (_disposed)
        {
            return;
        }

        Recorder? recorder;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            recorder = _recorder;
            // Clearing the slot here makes a later `ReleaseRecorder` from this recorder's
            // callbacks a no-op, so the recorder is disposed only once.
            _recorder = null;
        }

        if (recorder is not null)
        {
            // Errors from stopping are ignored so that the recorder is still disposed.
            try
            {
                if (recorder.Status is RecorderStatus.Recording or RecorderStatus.Paused)
                {
                    recorder.Stop();
                }
            }
            catch
            {
            }

            recorder.Dispose();
        }
    }

    /// <summary>
    /// Substitutes a generic message when the recorder gives no reason, logs the error and file
    /// path (or "none"), then raises `Failed`.
    /// </summary>
    private void RaiseFailed(string error, string? filePath)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            error = "录屏失败，系统未返回具体原因。";
        }

        lock (_gate)
        {
            _currentFile = null;
        }

        AppLog.Write($"recording failed: {error}; file={filePath ?? "none"}");
        Failed?.Invoke(this, new RecordingFailedEventArgs(error, filePath));
    }

    private void ReleaseRecorder(Recorder recorder)
    {
        var shouldDispose = false;
        lock (_gate)
        {
            // The reference check lets only the recorder that owns the slot release it; a callback
            // from a recorder already taken by `Dispose` or replaced changes nothing.
            if (ReferenceEquals(_recorder, recorder))
            {
                _recorder = null;
                _currentFile = null;
                shouldDispose = true;
            }
        }

        if (shouldDispose)
        {
            // Disposal is queued to the thread pool so it does not run inside the recorder's own
            // completion or failure callback; errors there are ignored.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    recorder.Dispose();
                }
                catch
                {
                }
            });
        }
    }

    /// <summary>
    /// A nonzero `WindowHandle` records that window, which must be visible and not minimized.
    /// Otherwise a display is recorded through Windows Graphics Capture.
    /// </summary>
    private static RecorderOptions BuildOptions(RecordingRequest request)
    {
        RecordingSourceBase source;
        if (request.WindowHandle != IntPtr.Zero)
        {
            if (!NativeMethods.IsWindowVisible(request.WindowHandle))
            {
                throw new InvalidOperationException("所选窗口已不可见，请重新选择。");
            }

            if (NativeMethods.IsIconic(request.WindowHandle))
            {
                throw new InvalidOperationException("所选窗口已最小化，请恢复后重新录制。");
            }

            source = new WindowRecordingSource(request.WindowHandle)
            {
                IsCursorCaptureEnabled = request.RecordMousePointer,
                IsBorderRequired = false,
            };
        }
        else
        {
            var displays = Recorder.GetDisplays();
            if (displays.Count == 0)
            {
                throw new InvalidOperationException("系统没有返回可录制的显示器。");
            }

            // Matches the requested device name case-insensitively; a null or unknown name falls
            // back to the first display listed.
            var display = displays.FirstOrDefault(item => string.Equals(item.DeviceName, request.DisplayDeviceName, StringComparison.OrdinalIgnoreCase)) ?? displays[0];
            source = new DisplayRecordingSource(display.DeviceName)
            {
                IsCursorCaptureEnabled = request.RecordMousePointer,
                IsBorderRequired = false,
                RecorderApi = RecorderApi.WindowsGraphicsCapture,
            };
        }

        var audioSources = new List<AudioSourceBase>();
        if (request.RecordSystemAudio)
        {
            // Prefers the default loopback device, otherwise the first one; if there is none, this
            // throws rather than silently recording without sound. The microphone lookup below
            // follows the same rule.
            var loopback = Recorder.GetSystemAudioLoopbackDevices().FirstOrDefault(item => item.IsDefaultDevice)
                ?? Recorder.GetSystemAudioLoopbackDevices().FirstOrDefault();
            if (loopback is null)
            {
                throw new InvalidOperationException("未找到可用的系统声音播放设备。可关闭“录制系统声音”后重试。");
            }

            audioSources.Add(new LoopbackAudioSource(loopback.DeviceName) { IsAudioCaptureEnabled = true });
        }

        if (request.RecordMicrophone)
        {
            var microphone = Recorder.GetSystemAudioCaptureDevices().FirstOrDefault(item => item.IsDefaultDevice)
                ?? Recorder.GetSystemAudioCaptureDevices().FirstOrDefault();
            if (microphone is null)
            {
                throw new InvalidOperationException("未找到可用的麦克风。可关闭“录制麦克风”后重试。");
            }

            audioSources.Add(new CaptureAudioSource(microphone.DeviceName) { IsAudioCaptureEnabled = true });
        }

        // Audio is enabled only when at least one audio source was added. Video is fixed 30 fps
        // H.264 Main in quality mode at 72, hardware-encoded, written as a non-fragmented
        // fast-start MP4.
        return new RecorderOptions
        {
            SourceOptions = new SourceOptions { RecordingSources = [source] },
            OutputOptions = new OutputOptions { RecorderMode = RecorderMode.Video },
            MouseOptions = new MouseOptions
            {
                IsMousePointerEnabled = request.RecordMousePointer,
                IsMouseClicksDetected = request.RecordMousePointer,
            },
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = audioSources.Count > 0,
                AudioSources = audioSources,
                Bitrate = AudioBitrate.bitrate_192kbps,
                Channels = AudioChannels.Stereo,
                MasterVolume = 1.0f,
            },
            VideoEncoderOptions = new VideoEncoderOptions
            {
                Encoder = new H264VideoEncoder
                {
                    BitrateMode = H264BitrateControlMode.Quality,
                    EncoderProfile = H264Profile.Main,
                },
                Framerate = 30,
                Quality = 72,
                IsHardwareEncodingEnabled = true,
                IsFixedFramerate = true,
                IsFragmentedMp4Enabled = false,
                IsMp4FastStartEnabled = true,
            },
        };
    }

    internal static void ValidateRecordingDirectory(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // The probe uses a GUID name so it cannot clash with an existing file; any failure in
            // create, write or delete is rethrown as `InvalidOperationException` with the inner
            // message.
            var probe = Path.Combine(directory, $".screensnipnext-write-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "probe");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"录屏保存目录不可写：{ex.Message}", ex);
        }
    }

    private static string CreateOutputPath(string directory)
    {
        // Names have one-second resolution, so a second start within the same second gets a suffix
        // starting at 2, e.g. `...-2.mp4`, then `-3.mp4`. The name is only checked for existence,
        // not reserved.
        var baseName = $"ScreenSnipNext-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}";
        var outputPath = Path.Combine(directory, baseName + ".mp4");
        var suffix = 2;
        while (File.Exists(outputPath))
        {
            outputPath = Path.Combine(directory, $"{baseName}-{suffix++}.mp4");
        }

        return outputPath;
    }
}

/// <summary>
/// A zero WindowHandle records the display named by DisplayDeviceName.
/// </summary>
internal sealed record RecordingRequest(
    IntPtr WindowHandle,
    string? DisplayDeviceName,
    bool RecordMousePointer,
    bool RecordSystemAudio,
    bool RecordMicrophone,
    string OutputDirectory);

internal sealed record RecordingCompletedEventArgs(string FilePath);

/// <summary>
/// `FilePath` is null when the failure has no associated file.
/// </summary>
internal sealed record RecordingFailedEventArgs(string Error, string? FilePath);
