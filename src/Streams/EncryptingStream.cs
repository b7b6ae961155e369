// The read stream of an encrypted upload (missing from the first commit): the 8-byte marker and 8-byte version, a random
// 64-byte header, encrypted, its MD5, then the encrypted content, the layout that SingleFileDownloadTask checks and decrypts.
using System;
using System.IO;
using System.Security.Cryptography;

namespace Streams
{
    public class EncryptingStream : Stream
    {
        private readonly Stream source;
        private readonly Encryption.FileCipher cipher;
        private readonly byte[] head = new byte[96];
        private long position;

        public EncryptingStream(Stream source, bool encrypt, string password)
        {
            this.source = source;
            cipher = Encryption.FileCipher.ForPassword(password);
            byte[] header = new byte[64];
            new RNGCryptoServiceProvider().GetBytes(header);
            Buffer.BlockCopy(BitConverter.GetBytes(58261948629778432L), 0, head, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(1L), 0, head, 8, 8);
            Buffer.BlockCopy(cipher.Transform(header), 0, head, 16, 64);
            Buffer.BlockCopy(new MD5CryptoServiceProvider().ComputeHash(header), 0, head, 80, 16);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read;
            if (position < head.Length)
            {
                read = (int)Math.Min(count, head.Length - position);
                Buffer.BlockCopy(head, (int)position, buffer, offset, read);
            }
            else
            {
                byte[] plain = new byte[count];
                read = source.Read(plain, 0, count);
                if (read < count) Array.Resize(ref plain, read);
                Buffer.BlockCopy(cipher.Transform(plain), 0, buffer, offset, read);
            }
            position += read;
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => source.Length + head.Length;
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
