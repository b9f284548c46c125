// TEMPORARY PLACEHOLDER (video editor area) - replace with the real stand-in and delete this file.
namespace Windows.Foundation
{
    public struct Rect { public Rect(double x, double y, double width, double height) { } }
    public struct Size { public Size(double width, double height) { } }
    public sealed class AsyncOperationWithProgress<TResult>
    {
        public Task<TResult> AsTask(CancellationToken cancellationToken, IProgress<double>? progress) => throw new NotImplementedException();
    }
    public sealed class AsyncActionWithProgress
    {
        public Task AsTask(CancellationToken cancellationToken, IProgress<double>? progress) => throw new NotImplementedException();
    }
}
namespace Windows.Foundation.Collections
{
    public sealed class PropertySet : Dictionary<string, object> { }
}
namespace Windows.UI
{
    public struct Color { public static Color FromArgb(byte a, byte r, byte g, byte b) => default; }
}
namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable { }
    public sealed class DataReader : IDisposable
    {
        public DataReader(IInputStream stream) { }
        public Task<uint> LoadAsync(uint count) => throw new NotImplementedException();
        public void ReadBytes(byte[] buffer) => throw new NotImplementedException();
        public void Dispose() { }
    }
}
namespace Windows.Graphics.Imaging
{
    public sealed class ImageStream : IDisposable
    {
        public ulong Size => throw new NotImplementedException();
        public Windows.Storage.Streams.IInputStream GetInputStreamAt(ulong position) => throw new NotImplementedException();
        public void Dispose() { }
    }
}
namespace Windows.Storage
{
    public enum CreationCollisionOption { GenerateUniqueName, ReplaceExisting, FailIfExists, OpenIfExists }
    public sealed class VideoProperties { public uint Width { get; set; } public uint Height { get; set; } }
    public sealed class StorageItemContentProperties { public Task<VideoProperties> GetVideoPropertiesAsync() => throw new NotImplementedException(); }
    public sealed class StorageFile
    {
        public static Task<StorageFile> GetFileFromPathAsync(string path) => throw new NotImplementedException();
        public StorageItemContentProperties Properties => throw new NotImplementedException();
        public Task DeleteAsync() => throw new NotImplementedException();
    }
    public sealed class StorageFolder
    {
        public static Task<StorageFolder> GetFolderFromPathAsync(string path) => throw new NotImplementedException();
        public Task<StorageFile> CreateFileAsync(string name, CreationCollisionOption option) => throw new NotImplementedException();
    }
}
namespace Windows.Media.MediaProperties
{
    public enum VideoEncodingQuality { Auto, HD1080p, HD720p, Wvga, Ntsc, Pal, Vga, Qvga }
    public sealed class VideoEncodingProperties { public uint Width { get; set; } public uint Height { get; set; } }
    public sealed class MediaEncodingProfile
    {
        public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality) => throw new NotImplementedException();
        public VideoEncodingProperties Video { get; set; } = new();
    }
}
namespace Windows.Media.Transcoding
{
    public enum TranscodeFailureReason { None, Unknown, InvalidProfile, CodecNotFound }
    public sealed class PrepareTranscodeResult
    {
        public bool CanTranscode => throw new NotImplementedException();
        public TranscodeFailureReason FailureReason => throw new NotImplementedException();
        public Windows.Foundation.AsyncActionWithProgress TranscodeAsync() => throw new NotImplementedException();
    }
    public sealed class MediaTranscoder
    {
        public bool HardwareAccelerationEnabled { get; set; }
        public void AddVideoEffect(string activatableClassId, bool effectRequired, Windows.Foundation.Collections.PropertySet configuration) => throw new NotImplementedException();
        public Task<PrepareTranscodeResult> PrepareFileTranscodeAsync(Windows.Storage.StorageFile source, Windows.Storage.StorageFile destination, Windows.Media.MediaProperties.MediaEncodingProfile profile) => throw new NotImplementedException();
    }
}
namespace Windows.Media.Effects
{
    public sealed class VideoTransformEffectDefinition
    {
        public Windows.Foundation.Rect CropRectangle { get; set; }
        public Windows.Foundation.Size OutputSize { get; set; }
        public Windows.UI.Color PaddingColor { get; set; }
        public string ActivatableClassId => "Windows.Media.VideoTransformEffect";
        public Windows.Foundation.Collections.PropertySet Properties => throw new NotImplementedException();
    }
}
namespace Windows.Media.Editing
{
    public enum VideoFramePrecision { NearestFrame, NearestKeyFrame }
    public enum MediaTrimmingPreference { Fast, Precise }
    public sealed class MediaClip
    {
        public static Task<MediaClip> CreateFromFileAsync(Windows.Storage.StorageFile file) => throw new NotImplementedException();
        public static Task<MediaClip> CreateFromImageFileAsync(Windows.Storage.StorageFile file, TimeSpan originalDuration) => throw new NotImplementedException();
        public Windows.Media.MediaProperties.VideoEncodingProperties GetVideoEncodingProperties() => throw new NotImplementedException();
        public TimeSpan OriginalDuration => throw new NotImplementedException();
        public TimeSpan TrimTimeFromStart { get; set; }
        public TimeSpan TrimTimeFromEnd { get; set; }
    }
    public sealed class MediaOverlay
    {
        public MediaOverlay(MediaClip clip, Windows.Foundation.Rect position, double opacity) { }
        public TimeSpan Delay { get; set; }
        public bool AudioEnabled { get; set; }
    }
    public sealed class MediaOverlayLayer { public IList<MediaOverlay> Overlays { get; } = new List<MediaOverlay>(); }
    public sealed class MediaComposition
    {
        public IList<MediaClip> Clips { get; } = new List<MediaClip>();
        public IList<MediaOverlayLayer> OverlayLayers { get; } = new List<MediaOverlayLayer>();
        public Task<Windows.Graphics.Imaging.ImageStream> GetThumbnailAsync(TimeSpan timeFromStart, int scaledWidth, int scaledHeight, VideoFramePrecision framePrecision) => throw new NotImplementedException();
        public Windows.Foundation.AsyncOperationWithProgress<Windows.Media.Transcoding.TranscodeFailureReason> RenderToFileAsync(Windows.Storage.StorageFile destination, MediaTrimmingPreference trimmingPreference) => throw new NotImplementedException();
    }
}
