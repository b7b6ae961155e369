// The read stream of a MEGA download decrypted on the fly (missing from the first commit): AES-CTR over the response,
// the chunk MACs of the plaintext, and at the file's end its meta-MAC checked against the one in the file key.
using System;
using System.IO;
using Ciphers;
using Crypto;

namespace Streams
{
    public class DecryptingStream : Stream
    {
        private readonly Stream source;
        private readonly long size;
        private readonly CtrCipher cipher;
        private readonly FileMac mac;
        private readonly byte[] metaMac;
        private long position;

        public DecryptingStream(Stream source, long size, byte[] iv, byte[] key, byte[] metaMac)
        {
            this.source = source;
            this.size = size;
            this.metaMac = metaMac;
            cipher = new CtrCipher(key, iv);
            mac = new FileMac(key, iv); // the MAC takes the nonce, the counter block's first 8 bytes
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            byte[] data = new byte[read];
            Buffer.BlockCopy(buffer, offset, data, 0, read);
            byte[] plain = cipher.Decrypt(data);
            Buffer.BlockCopy(plain, 0, buffer, offset, read);
            mac.Update(plain, 0, read);
            position += read;
            if (read > 0 && position == size && !Equal(mac.MetaMac(), metaMac))
            {
                throw new IOException("MAC mismatch: the downloaded file is corrupt");
            }
            return read;
        }

        private static bool Equal(byte[] a, byte[] b)
        {
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => size;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) source.Dispose();
            base.Dispose(disposing);
        }
    }
}
