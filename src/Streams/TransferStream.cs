// The pipe between the download and the upload of a copy between two accounts (missing from the first commit):
// the download writes into it, the upload reads from it, with at most `capacity` bytes held in between.
using System;
using System.IO;
using System.Threading;

namespace Streams
{
    public class TransferStream : Stream
    {
        private readonly byte[] buffer;
        private int start, count;
        private long length, read;
        private bool finished, closed;

        public TransferStream(int capacity)
        {
            buffer = new byte[capacity];
        }

        public override void Write(byte[] data, int offset, int size)
        {
            lock (buffer)
            {
                while (size > 0)
                {
                    while (count == buffer.Length && !closed) Monitor.Wait(buffer);
                    if (closed) throw new IOException("The transfer was closed");
                    int end = (start + count) % buffer.Length;
                    int n = Math.Min(size, Math.Min(buffer.Length - count, buffer.Length - end));
                    Buffer.BlockCopy(data, offset, buffer, end, n);
                    count += n; offset += n; size -= n;
                    Monitor.PulseAll(buffer);
                }
            }
        }

        public override int Read(byte[] data, int offset, int size)
        {
            lock (buffer)
            {
                while (count == 0 && !finished && !closed) Monitor.Wait(buffer);
                int n = Math.Min(size, Math.Min(count, buffer.Length - start));
                Buffer.BlockCopy(buffer, start, data, offset, n);
                start = (start + n) % buffer.Length;
                count -= n; read += n;
                Monitor.PulseAll(buffer);
                return n;
            }
        }

        // No more data will be written: readers get the rest, then the end.
        public void FinishWriting()
        {
            lock (buffer) { finished = true; Monitor.PulseAll(buffer); }
        }

        public override void Close()
        {
            lock (buffer) { closed = true; Monitor.PulseAll(buffer); }
            base.Close();
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => length;
        public override long Position { get => read; set => throw new NotSupportedException(); }
        public override void SetLength(long value) => length = value;
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    }
}
