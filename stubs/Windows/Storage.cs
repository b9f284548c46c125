// Stand-in for the WinRT storage APIs on Linux (Windows.Storage, Windows.Storage.Streams and the
// thumbnail ImageStream of Windows.Graphics.Imaging): files and folders are plain paths, video
// properties come from ffprobe, and streams are byte buffers in memory.
using Windows.Media;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting }

    public sealed class VideoProperties
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
    }

    public sealed class StorageItemContentProperties
    {
        private readonly string _path;

        internal StorageItemContentProperties(string path) => _path = path;

        public async Task<VideoProperties> GetVideoPropertiesAsync()
        {
            var (_, size) = await FfmpegRunner.ProbeAsync(_path);
            return new VideoProperties { Width = size.Width, Height = size.Height };
        }
    }

    public sealed class StorageFile
    {
        private StorageFile(string path) => FilePath = path;

        internal string FilePath { get; }

        public string Path => FilePath;

        public StorageItemContentProperties Properties => new(FilePath);

        // WinRT refuses a missing file here, so callers see the failure before any media work.
        public static Task<StorageFile> GetFileFromPathAsync(string path) => File.Exists(path)
            ? Task.FromResult(new StorageFile(path))
            : Task.FromException<StorageFile>(new FileNotFoundException("找不到文件。", path));

        public Task DeleteAsync()
        {
            File.Delete(FilePath);
            return Task.CompletedTask;
        }
    }

    public sealed class StorageFolder
    {
        private readonly string _path;

        private StorageFolder(string path) => _path = path;

        public static Task<StorageFolder> GetFolderFromPathAsync(string path) => Directory.Exists(path)
            ? Task.FromResult(new StorageFolder(path))
            : Task.FromException<StorageFolder>(new DirectoryNotFoundException($"找不到文件夹：{path}"));

        public Task<StorageFile> CreateFileAsync(string name, CreationCollisionOption option)
        {
            // ReplaceExisting is the only option: the file is created empty, replacing any old one.
            var path = Path.Combine(_path, name);
            File.Create(path).Dispose();
            return StorageFile.GetFileFromPathAsync(path);
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable { }

    internal sealed class BufferInputStream(byte[] bytes, int position) : IInputStream
    {
        internal byte[] Bytes { get; } = bytes;
        internal int Position { get; set; } = position;

        public void Dispose() { }
    }

    public sealed class DataReader(IInputStream stream) : IDisposable
    {
        // Every input stream here is an in-memory buffer, so loading only says how much is there.
        private readonly BufferInputStream _stream = (BufferInputStream)stream;

        public Task<uint> LoadAsync(uint count) =>
            Task.FromResult((uint)Math.Min(count, _stream.Bytes.Length - _stream.Position));

        public void ReadBytes(byte[] buffer)
        {
            Buffer.BlockCopy(_stream.Bytes, _stream.Position, buffer, 0, buffer.Length);
            _stream.Position += buffer.Length;
        }

        public void Dispose() { }
    }
}

namespace Windows.Graphics.Imaging
{
    public sealed class ImageStream : IDisposable
    {
        private readonly byte[] _bytes;

        internal ImageStream(byte[] bytes) => _bytes = bytes;

        public ulong Size => (ulong)_bytes.Length;

        public IInputStream GetInputStreamAt(ulong position) => new BufferInputStream(_bytes, (int)position);

        public void Dispose() { }
    }
}
