using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace ScreenSnipNext;

/// <summary>
/// Progress snapshot: frames stitched so far and the resulting image height.
/// </summary>
internal readonly record struct LongCaptureProgress(int FrameCount, int CapturedHeight);

/// <summary>
/// FrameCount of 1 or less is treated by the caller as an empty capture.
/// </summary>
internal sealed record LongCaptureResult(Bitmap Image, int FrameCount);
