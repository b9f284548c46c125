/*
 * Reads a video's length and frame size, grabs single frames as GDI+ bitmaps, and renders edited
 * copies of a video with the Windows media editing and transcoding APIs. RenderAsync checks the
 * requested crop, trim and scale against the clip's real size and duration. When cropping or
 * scaling is asked for, it first re-encodes the source into a temporary MP4 through
 * TranscodeTransformAsync. That file, or the original, is then trimmed, overlaid with caption
 * images from CreateSubtitleImageAsync, rendered to a second temporary file and copied to the
 * output path. Each temporary path goes on one list that a finally block deletes.
 */
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;
using DrawingSmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using DrawingSolidBrush = System.Drawing.SolidBrush;
using DrawingStringFormat = System.Drawing.StringFormat;
using DrawingStringTrimming = System.Drawing.StringTrimming;
using RectangleF = System.Drawing.RectangleF;
using SizeF = System.Drawing.SizeF;
using StringAlignment = System.Drawing.StringAlignment;
using ImageStream = Windows.Graphics.Imaging.ImageStream;
using MediaClip = Windows.Media.Editing.MediaClip;
using MediaComposition = Windows.Media.Editing.MediaComposition;
using MediaOverlay = Windows.Media.Editing.MediaOverlay;
using MediaOverlayLayer = Windows.Media.Editing.MediaOverlayLayer;
using MediaProperties = Windows.Media.MediaProperties;
using MediaTranscoding = Windows.Media.Transcoding;
using MediaTranscoder = Windows.Media.Transcoding.MediaTranscoder;
using VideoFramePrecision = Windows.Media.Editing.VideoFramePrecision;
using MediaTrimmingPreference = Windows.Media.Editing.MediaTrimmingPreference;
using StorageFile = Windows.Storage.StorageFile;
using StorageFolder = Windows.Storage.StorageFolder;
using CreationCollisionOption = Windows.Storage.CreationCollisionOption;

namespace ScreenSnipNext;

internal static class VideoEditingService
{
    /// <summary>
    /// Loads the file as a MediaClip to read its original duration and encoded frame size;
    /// cancellation is only checked before and after the asynchronous loads, not during them.
    /// </summary>
    internal static async Task<VideoInfo> InspectAsync(
        string inputPath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A missing file becomes a FileNotFoundException that carries the path, before any Storage
        // API call is made.
        if (!File.Exists(inputPath))
        {
            throw new FileNotFoundException("找不到待编辑的视频。", inputPath);
        }

        // GetFileFromPathAsync is given an absolute path, so a relative input is first resolved
        // against the current directory.
        StorageFile file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(inputPath));
        MediaClip clip = await MediaClip.CreateFromFileAsync(file);
        MediaProperties.VideoEncodingProperties encoding = clip.GetVideoEncodingProperties();
        cancellationToken.ThrowIfCancellationRequested();

        return new VideoInfo(inputPath, clip.OriginalDuration, encoding.Width, encoding.Height);
    }

    /// <summary>
    /// Builds a one-clip composition only to ask it for a frame at position. The ImageStream it
    /// returns holds an encoded image, which is copied into a byte array and decoded by GDI+.
    /// </summary>
    internal static async Task<DrawingBitmap> GetThumbnailAsync(
        string inputPath,
        TimeSpan position,
        int width = 640,
        int height = 360,
        CancellationToken cancellationToken = default)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(inputPath));
        MediaClip clip = await MediaClip.CreateFromFileAsync(file);
        MediaComposition composition = new();
        composition.Clips.Add(clip);
        cancellationToken.ThrowIfCancellationRequested();
        ImageStream stream = await composition.GetThumbnailAsync(position, width, height, VideoFramePrecision.NearestFrame);
        try
        {
            using Windows.Storage.Streams.IInputStream inputStream = stream.GetInputStreamAt(0);
            using Windows.Storage.Streams.DataReader reader = new(inputStream);
            // The whole stream is loaded before ReadBytes, which reads exactly bytes.Length bytes;
            // the uint cast assumes an encoded frame smaller than 4 GB.
            await reader.LoadAsync((uint)stream.Size);
            byte[] bytes = new byte[stream.Size];
            reader.ReadBytes(bytes);
            using MemoryStream encoded = new(bytes);
            using DrawingBitmap source = new(encoded);
            // Copying into a new Bitmap gives pixels that no longer depend on the MemoryStream,
            // since a GDI+ bitmap built from a stream keeps reading that stream; the source bitmap
            // and stream can then be disposed safely.
            return new DrawingBitmap(source);
        }
        finally
        {
            // The ImageStream is released even when reading or decoding throws.
            stream.Dispose();
        }
    }

    /// <summary>
    /// Progress is reported from 0 to 1, while the platform reports percentages. When a crop or
    /// scale pass runs first, the transcode fills 0 to 0.45 and the composition render fills 0.45 to
    /// 1. For example, a render at 50 reports 0.45 + 0.5 × 0.55 = 0.725. Without a transform pass,
    /// the render alone fills 0 to 1.
    /// </summary>
    internal static async Task<VideoEditResult> RenderAsync(
        VideoEditRequest request,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The local functions capture this variable, not its value. It is set further down before
        // any progress can arrive, so ReportComposition sees the final choice.
        bool transformRequired = false;
        // A transcode at 40 percent reports 40 / 100 × 0.45 = 0.18.
        void ReportTranscode(double value) => progress?.Report(value / 100 * 0.45);
        void ReportComposition(double value) =>
            progress?.Report(transformRequired ? 0.45 + value / 100 * 0.55 : value / 100);

        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(request.InputPath))
        {
            throw new FileNotFoundException("找不到待编辑的视频。", request.InputPath);
        }

        StorageFile file = await StorageFile.GetFileFromPathAsync(
            Path.GetFullPath(request.InputPath));
        MediaClip clip = await MediaClip.CreateFromFileAsync(file);
        MediaProperties.VideoEncodingProperties encoding = clip.GetVideoEncodingProperties();
        // The checked casts throw OverflowException instead of wrapping if the platform reports a
        // size above int.MaxValue.
        int width = checked((int)encoding.Width);
        int height = checked((int)encoding.Height);
        if (width <= 0 || height <= 0)
        {
            throw new InvalidOperationException("视频没有有效的画面尺寸。");
        }

        ValidateCrop(request, width, height);
        // Each trim is counted from its own end, and together they must leave some video. For a 10
        // s clip, a start trim of 3 s plus an end trim of 7 s equals the duration and is rejected.
        if (request.TrimStart < TimeSpan.Zero || request.TrimEnd < TimeSpan.Zero ||
            request.TrimStart + request.TrimEnd >= clip.OriginalDuration)
        {
            throw new InvalidOperationException("裁剪时间超出视频时长。");
        }

        TimeSpan duration = clip.OriginalDuration - request.TrimStart - request.TrimEnd;
        // For example, a 10 s clip trimmed by 2 s and 7.9 s leaves 0.1 s, which is below the
        // minimum and is rejected.
        if (duration < TimeSpan.FromMilliseconds(250))
        {
            throw new InvalidOperationException("导出视频至少需要保留 0.25 秒。");
        }

        // ValidateCrop has already made sure both results are at least one pixel.
        int croppedWidth = width - request.CropLeft - request.CropRight;
        int croppedHeight = height - request.CropTop - request.CropBottom;
        // Scale is clamped before use. A 1900 px wide crop at 0.333 gives 632.7, which rounds to
        // 633, and MakeEven then lowers it to 632.
        double scale = Math.Clamp(request.Scale, 0.1, 2.0);
        int outputWidth = MakeEven((int)Math.Round(croppedWidth * scale));
        int outputHeight = MakeEven((int)Math.Round(croppedHeight * scale));
        if (outputWidth < 16 || outputHeight < 16)
        {
            throw new InvalidOperationException("缩放后的视频尺寸过小。");
        }
        // Cropping or scaling is compared after clamping, so a requested scale of 5 becomes 2 and
        // still forces the transform pass.
        transformRequired = request.CropLeft != 0 || request.CropTop != 0 ||
            request.CropRight != 0 || request.CropBottom != 0 || Math.Abs(scale - 1) > 0.0001;

        List<string> temporaryFiles = [];
        try
        {
            string inputPath = request.InputPath;
            // Work files sit under local application data. The folder is created on demand, by
            // TranscodeTransformAsync for the transform file and by the render step below.
            string workDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ScreenSnipNext", "video-work");
            if (transformRequired)
            {
                // A GUID in N format makes the name unique per run, so concurrent exports do not
                // overwrite each other's work files.
                inputPath = Path.Combine(
                    workDirectory, $"ScreenSnipNext-video-transform-{Guid.NewGuid():N}.mp4");
                temporaryFiles.Add(inputPath);
                // The transcode keeps the full length but already has the output size. The trims
                // and captions below therefore apply to a frame of outputWidth × outputHeight.
                await TranscodeTransformAsync(
                    request.InputPath,
                    inputPath,
                    width,
                    height,
                    request,
                    outputWidth,
                    outputHeight,
                    progress is null ? null : new Progress<double>(ReportTranscode),
                    cancellationToken);
            }

            // With a transform, the clip is reloaded from the temporary file. The trims go on this
            // clip, not on the one used for validation.
            StorageFile sourceFile = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(inputPath));
            MediaClip sourceClip = await MediaClip.CreateFromFileAsync(sourceFile);
            sourceClip.TrimTimeFromStart = request.TrimStart;
            sourceClip.TrimTimeFromEnd = request.TrimEnd;

            MediaComposition composition = new();
            composition.Clips.Add(sourceClip);
            List<StorageFile> subtitleImages = [];
            if (request.Subtitles.Count > 0)
            {
                MediaOverlayLayer subtitleLayer = new();
                foreach (VideoSubtitle subtitle in request.Subtitles)
                {
                    // Caption times are relative to the untrimmed video. They are shifted by
                    // TrimStart and clamped to the kept range. With a start trim of 2 s and 5 s
                    // kept, a caption from 1 s to 4 s becomes 0 s to 2 s, and one from 8 s to 9 s
                    // gives 6 s to 5 s and is skipped.
                    TimeSpan start = Max(
                        TimeSpan.Zero, subtitle.Start - request.TrimStart);
                    TimeSpan end = Min(duration, subtitle.End - request.TrimStart);
                    if (end <= start)
                    {
                        continue;
                    }

                    // Each caption is a transparent PNG of the full output frame, so the overlay
                    // below covers the whole frame at full opacity.
                    StorageFile imageFile = await CreateSubtitleImageAsync(
                        subtitle.Text, outputWidth, outputHeight);
                    subtitleImages.Add(imageFile);
                    temporaryFiles.Add(imageFile.Path);
                    MediaClip imageClip = await MediaClip.CreateFromImageFileAsync(
                        imageFile, end - start);
                    // Delay places the still-image clip on the composition timeline. Its length
                    // was already set to end − start when the image clip was created.
                    MediaOverlay overlay = new(
                        imageClip, new Windows.Foundation.Rect(0, 0, outputWidth, outputHeight), 1.0)
                    {
                        Delay = start,
                        AudioEnabled = false,
                    };
                    subtitleLayer.Overlays.Add(overlay);
                }

                // The layer is only added if at least one caption falls inside the kept range.
                if (subtitleLayer.Overlays.Count > 0)
                {
                    composition.OverlayLayers.Add(subtitleLayer);
                }
            }

            string renderPath = Path.Combine(
                workDirectory, $"ScreenSnipNext-video-render-{Guid.NewGuid():N}.mp4");
            temporaryFiles.Add(renderPath);
            // GetFolderFromPathAsync needs an existing folder, so the directory is created first.
            Directory.CreateDirectory(workDirectory);
            StorageFolder renderFolder = await StorageFolder.GetFolderFromPathAsync(workDirectory);
            StorageFile renderFile = await renderFolder.CreateFileAsync(
                Path.GetFileName(renderPath),
                CreationCollisionOption.ReplaceExisting);
            IProgress<double>? composeProgress = progress is null
                ? null
                : new Progress<double>(ReportComposition);
            MediaTrimmingPreference trimmingPreference = MediaTrimmingPreference.Fast;
            // RenderToFileAsync returns a failure reason instead of throwing. AsTask connects the
            // token and maps the platform's percent progress through ReportComposition.
            MediaTranscoding.TranscodeFailureReason renderResult = await composition.RenderToFileAsync(
                renderFile,
                trimmingPreference).AsTask(cancellationToken, composeProgress);
            // A missing render file is treated as a failure even when the reported reason is None.
            if (renderResult != MediaTranscoding.TranscodeFailureReason.None || !File.Exists(renderPath))
            {
                throw new InvalidOperationException($"视频导出失败：{renderResult}");
            }

            // The output folder is created if needed, and an existing file at OutputPath is
            // replaced.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.OutputPath))!);
            File.Copy(renderPath, request.OutputPath, overwrite: true);
            // Caption images live in the system temp folder. They are on the work list too, so a
            // failed or cancelled export removes them as well. Failures to delete them are ignored.
            foreach (StorageFile imageFile in subtitleImages)
            {
                try
                {
                    await imageFile.DeleteAsync();
                }
                catch
                {
                }
            }
            // Reports both the source duration and the trimmed duration, plus the final frame
            // size.
            return new VideoEditResult(
                request.OutputPath,
                clip.OriginalDuration,
                duration,
                (uint)outputWidth,
                (uint)outputHeight);
        }
        finally
        {
            // Runs on success, failure and cancellation alike. Each delete error is swallowed so
            // cleanup cannot hide the original exception, and File.Delete does nothing for paths
            // already removed.
            foreach (string temporaryPath in temporaryFiles)
            {
                try { File.Delete(temporaryPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Re-encodes the entire source into an MP4 with the crop and scale applied by a video
    /// transform effect; any trimming is left to the composition step.
    /// </summary>
    private static async Task TranscodeTransformAsync(
        string inputPath,
        string outputPath,
        int sourceWidth,
        int sourceHeight,
        VideoEditRequest request,
        int outputWidth,
        int outputHeight,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        StorageFile sourceFile = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(inputPath));
        var properties = await sourceFile.Properties.GetVideoPropertiesAsync();
        // Sources wider than 1280 or taller than 720 use the 1080p preset, and others use 720p.
        // The width and height are then overridden, so the preset still supplies the other
        // encoding settings.
        MediaProperties.VideoEncodingQuality quality =
            properties.Height > 720 || properties.Width > 1280
            ? MediaProperties.VideoEncodingQuality.HD1080p
            : MediaProperties.VideoEncodingQuality.HD720p;

        MediaProperties.MediaEncodingProfile profile =
            MediaProperties.MediaEncodingProfile.CreateMp4(quality);
        profile.Video.Width = (uint)outputWidth;
        profile.Video.Height = (uint)outputHeight;

        // The crop rectangle is in source pixels and matches croppedWidth × croppedHeight in
        // RenderAsync. The effect then scales it to the profile's output size, padding with opaque
        // black.
        Windows.Media.Effects.VideoTransformEffectDefinition transform = new()
        {
            CropRectangle = new Windows.Foundation.Rect(
                request.CropLeft,
                request.CropTop,
                sourceWidth - request.CropLeft - request.CropRight,
                sourceHeight - request.CropTop - request.CropBottom),
            OutputSize = new Windows.Foundation.Size(outputWidth, outputHeight),
            PaddingColor = Windows.UI.Color.FromArgb(255, 0, 0, 0),
        };

        MediaTranscoder transcoder = new()
        {
            HardwareAccelerationEnabled = false
        };
        transcoder.AddVideoEffect(
            transform.ActivatableClassId,
            true,
            transform.Properties);
        string outputDirectory = Path.GetDirectoryName(outputPath)!;
        Directory.CreateDirectory(outputDirectory);
        StorageFolder outputFolder = await StorageFolder.GetFolderFromPathAsync(outputDirectory);
        StorageFile outputFile = await outputFolder.CreateFileAsync(
            Path.GetFileName(outputPath),
            CreationCollisionOption.ReplaceExisting);
        // PrepareFileTranscodeAsync reports whether this profile and effect can run. Its failure
        // reason goes into the exception text.
        var prepared = await transcoder.PrepareFileTranscodeAsync(sourceFile, outputFile, profile);
        if (!prepared.CanTranscode)
        {
            throw new InvalidOperationException($"视频变换失败：{prepared.FailureReason}");
        }

        // Progress arrives as a percentage and cancellation is observed while encoding.
        await prepared.TranscodeAsync().AsTask(cancellationToken, progress);
    }

    /// <summary>
    /// Every edge must be non-negative, and opposite edges must leave at least one pixel. On a 1920
    /// px frame, left 960 plus right 960 equals the width and is rejected.
    /// </summary>
    private static void ValidateCrop(VideoEditRequest request, int width, int height)
    {
        if (request.CropLeft < 0 || request.CropTop < 0 || request.CropRight < 0 ||
            request.CropBottom < 0 || request.CropLeft + request.CropRight >= width ||
            request.CropTop + request.CropBottom >= height)
        {
            throw new InvalidOperationException("裁切范围无效。");
        }
    }

    private static async Task<StorageFile> CreateSubtitleImageAsync(
        string text, int width, int height)
    {
        // Blank text is replaced by a single space, so a blank caption still yields the dark
        // panel.
        string displayText = string.IsNullOrWhiteSpace(text) ? " " : text.Trim();
        using DrawingBitmap bitmap = new(width, height, DrawingPixelFormat.Format32bppArgb);
        using (DrawingGraphics graphics = DrawingGraphics.FromImage(bitmap))
        {
            graphics.Clear(DrawingColor.Transparent);
            graphics.SmoothingMode = DrawingSmoothingMode.AntiAlias;
            // The font scales with frame width. At 1280 px it is 37.6 px, at 640 px it is raised
            // to 22, and at 2560 px it is capped at 64.
            float fontSize = Math.Clamp(width / 34f, 22f, 64f);
            using DrawingFont font = new("Microsoft YaHei", fontSize, DrawingFontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            // The text box leaves 8% margins on each side and spans 78% to 94% of the frame
            // height.
            RectangleF textRect = new(width * 0.08f, height * 0.78f, width * 0.84f, height * 0.16f);
            SizeF measured = graphics.MeasureString(displayText, font, new SizeF(textRect.Width, textRect.Height));
            // The panel fits the measured text plus 20 px but never exceeds the box. It sits on
            // the box's bottom edge and grows upward, so on a 720 px frame a 45 px text height
            // gives a 65 px panel.
            float panelHeight = Math.Min(textRect.Height, measured.Height + 20);
            using DrawingSolidBrush panelBrush = new(DrawingColor.FromArgb(185, 0, 0, 0));
            graphics.FillRectangle(panelBrush, textRect.X, textRect.Bottom - panelHeight, textRect.Width, panelHeight);
            using DrawingSolidBrush textBrush = new(DrawingColor.White);
            using DrawingStringFormat format = new()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                Trimming = DrawingStringTrimming.EllipsisWord,
            };
            // Text is inset 12 px on each side and 8 px top and bottom. EllipsisWord cuts off
            // overflow at a word boundary.
            graphics.DrawString(
                displayText,
                font,
                textBrush,
                new RectangleF(textRect.X + 12, textRect.Bottom - panelHeight + 8, textRect.Width - 24, panelHeight - 16),
                format);
        }

        // The PNG goes to the system temp folder. RenderAsync deletes it after rendering and again
        // in its cleanup pass.
        string path = Path.Combine(Path.GetTempPath(), $"ScreenSnipNext-subtitle-{Guid.NewGuid():N}.png");
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return await StorageFile.GetFileFromPathAsync(path);
    }

    /// <summary>
    /// Drops an odd last pixel and raises anything smaller to 16, so 633 becomes 632 and 9 becomes
    /// 16.
    /// </summary>
    private static int MakeEven(int value) => Math.Max(16, value - (value % 2));

    /// <summary>
    /// On equal values the left argument is returned; Min below behaves the same way.
    /// </summary>
    private static TimeSpan Max(TimeSpan left, TimeSpan right) => left >= right ? left : right;

    private static TimeSpan Min(TimeSpan left, TimeSpan right) => left <= right ? left : right;
}
