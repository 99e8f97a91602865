// Stand-in for Windows' WinRT PDF/imaging API: Windows.Storage.Streams, an in-memory random-access
// stream with the DataWriter and DataReader that copy bytes into and out of it.
using System;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IInputStream { }

    public interface IOutputStream { }

    public interface IRandomAccessStream : IInputStream, IOutputStream, IDisposable { }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        readonly MemoryStream memory = new MemoryStream();

        public ulong Size { get { lock (memory) return (ulong)memory.Length; } }

        public void Seek(ulong position) { lock (memory) memory.Position = (long)position; }

        public IInputStream GetInputStreamAt(ulong position) { return new Input(this, (long)position); }

        public void Dispose() { lock (memory) memory.Dispose(); }

        /// <summary>Writes at the current position and moves past the bytes written.</summary>
        internal void Write(byte[] bytes) { lock (memory) memory.Write(bytes, 0, bytes.Length); }

        /// <summary>Reads from the current position to the end.</summary>
        internal byte[] ReadToEnd()
        {
            lock (memory)
            {
                var bytes = new byte[Math.Max(0, memory.Length - memory.Position)];
                memory.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }

        /// <summary>An input stream with its own position, independent of the stream's.</summary>
        internal sealed class Input : IInputStream
        {
            readonly InMemoryRandomAccessStream source;
            long position;

            internal Input(InMemoryRandomAccessStream source, long position) { this.source = source; this.position = position; }

            internal byte[] Read(uint count)
            {
                lock (source.memory)
                {
                    var bytes = new byte[Math.Max(0, Math.Min(count, source.memory.Length - position))];
                    Buffer.BlockCopy(source.memory.GetBuffer(), (int)position, bytes, 0, bytes.Length);
                    position += bytes.Length;
                    return bytes;
                }
            }
        }
    }

    public sealed class DataWriter : IDisposable
    {
        IOutputStream stream;
        readonly MemoryStream buffer = new MemoryStream();

        public DataWriter(IOutputStream outputStream) { stream = outputStream; }

        public uint UnstoredBufferLength { get { return (uint)buffer.Length; } }

        public void WriteBytes(byte[] value) { buffer.Write(value, 0, value.Length); }

        /// <summary>Moves the buffered bytes into the stream; the result is the count stored.</summary>
        public IAsyncOperation<uint> StoreAsync()
        {
            var target = (InMemoryRandomAccessStream)stream;
            byte[] bytes = buffer.ToArray();
            buffer.SetLength(0);
            return Operation<uint>.Run(cancellation => { target.Write(bytes); return (uint)bytes.Length; });
        }

        public IOutputStream DetachStream()
        {
            IOutputStream detached = stream;
            stream = null;
            return detached;
        }

        /// <summary>Closes a stream that was not detached.</summary>
        public void Dispose() { (stream as IDisposable)?.Dispose(); }
    }

    public sealed class DataReader : IDisposable
    {
        readonly InMemoryRandomAccessStream.Input input;
        byte[] loaded = new byte[0];

        public DataReader(IInputStream inputStream) { input = (InMemoryRandomAccessStream.Input)inputStream; }

        /// <summary>Loads up to count more bytes; the result is the count loaded, 0 at the end.</summary>
        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            return Operation<uint>.Run(cancellation =>
            {
                byte[] part = input.Read(count);
                lock (input)
                {
                    var joined = new byte[loaded.Length + part.Length];
                    Buffer.BlockCopy(loaded, 0, joined, 0, loaded.Length);
                    Buffer.BlockCopy(part, 0, joined, loaded.Length, part.Length);
                    loaded = joined;
                }
                return (uint)part.Length;
            });
        }

        /// <summary>Takes value.Length loaded bytes; fails if fewer are loaded.</summary>
        public void ReadBytes(byte[] value)
        {
            lock (input)
            {
                Buffer.BlockCopy(loaded, 0, value, 0, value.Length);
                var rest = new byte[loaded.Length - value.Length];
                Buffer.BlockCopy(loaded, value.Length, rest, 0, rest.Length);
                loaded = rest;
            }
        }

        public void Dispose() { }
    }
}
