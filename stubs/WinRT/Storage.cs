// Stand-in for WinRT's Windows.Storage and Windows.Storage.Streams, for builds off Windows: files and
// in-memory streams over System.IO streams.
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum FileAccessMode { Read }

    public sealed class StorageFile
    {
        StorageFile(string path) => Path = path;

        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path) => File.Exists(path)
            ? Task.FromResult(new StorageFile(path))
            : Task.FromException<StorageFile>(new FileNotFoundException("no such file", path));

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode mode) =>
            Task.FromResult<IRandomAccessStream>(new RandomAccessStream(File.OpenRead(Path)));
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable
    {
        /// <summary>The System.IO stream underneath, read and written by the other stand-ins.</summary>
        Stream Data { get; }
    }

    public interface IRandomAccessStream : IInputStream
    {
        ulong Size { get; }
        IInputStream GetInputStreamAt(ulong position);
    }

    public class RandomAccessStream(Stream data) : IRandomAccessStream
    {
        public Stream Data { get; } = data;
        public ulong Size => (ulong)Data.Length;

        public IInputStream GetInputStreamAt(ulong position)
        {
            Data.Position = (long)position;
            return this;
        }

        public void Dispose() => Data.Dispose();
    }

    public sealed class InMemoryRandomAccessStream() : RandomAccessStream(new MemoryStream());

    public sealed class DataReader(IInputStream input) : IDisposable
    {
        readonly MemoryStream loaded = new();

        public Task<uint> LoadAsync(uint count)
        {
            byte[] bytes = new byte[count];
            // WinRT's LoadAsync loads fewer bytes at the end of the stream and returns that count;
            // this stub throws when fewer than count bytes remain.
            input.Data.ReadExactly(bytes);
            loaded.Write(bytes);
            loaded.Position -= count;
            return Task.FromResult(count);
        }

        public void ReadBytes(byte[] value) => loaded.ReadExactly(value);

        public void Dispose() => input.Dispose();
    }
}
