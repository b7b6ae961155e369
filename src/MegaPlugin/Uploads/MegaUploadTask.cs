// The Mega upload (missing from the first commit): asks the API for an upload URL ("u"), POSTs the file encrypted with
// AES-CTR under a random key and nonce while the chunk MACs of the plaintext are taken, then, from the completion
// handle, creates the node ("p") with its attributes and its file key (key ^ (nonce, meta-MAC), nonce, meta-MAC),
// encrypted with the master key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Ciphers;
using Crypto;
using MegaPlugin;
using MegaStorage;
using Uploads2;
using Utilities2;

namespace Uploads
{
    internal class MegaUploadTask : HttpUploadBase
    {
        private readonly MegaFolder folder;
        private readonly byte[] key = CryptoUtils.GenerateRandomKey();
        private readonly byte[] nonce = CryptoUtils.RandomBytes(8);
        private readonly FileMac mac;

        public MegaUploadTask(MegaFolder folder, Stream stream, string name, long size, DateTime modified, DateTime created)
            : base(stream, name, size, created, modified, "")
        {
            this.folder = folder;
            mac = new FileMac(key, nonce);
        }

        private MegaProvider Provider => (MegaProvider)folder.GetHost();

        public override bool Execute()
        {
            request = null;
            requestStream = null;
            try
            {
                string answer = Provider.SendApiRequest("[{\"a\":\"u\",\"s\":" + fileSize + "}]");
                Match url = Regex.Match(answer, "\"p\"\\s*:\\s*\"(https?.*?)\"");
                if (!url.Success)
                {
                    return false;
                }
                contentStream = new EncryptingReader(contentStream, new CtrCipher(key, nonce), mac);
                ServicePointManager.Expect100Continue = false;
                request = (HttpWebRequest)WebRequest.Create(url.Groups[1].Value + "/0");
                request.Method = "POST";
                request.ContentType = "application/octet-stream";
                request.ReadWriteTimeout = 260000;
                request.Timeout = 86400000;
                request.ContentLength = fileSize;
                request.AllowWriteStreamBuffering = false;
                requestStream = request.GetRequestStream();
                WriteNextChunk();
            }
            catch
            {
                return false;
            }
            return true;
        }

        // The storage server answers the last chunk with the completion handle (or a negative error code).
        protected override bool IsValidResponse(string response)
        {
            if (response.Length == 0 || (int.TryParse(response, out int code) && code < 0)) // an error number; a completion handle may start with "-" too
            {
                return false;
            }
            byte[] metaMac = mac.MetaMac();
            byte[] fileKey = new byte[32];
            for (int i = 0; i < 16; i++) fileKey[i] = (byte)(key[i] ^ (i < 8 ? nonce[i] : metaMac[i - 8]));
            Buffer.BlockCopy(nonce, 0, fileKey, 16, 8);
            Buffer.BlockCopy(metaMac, 0, fileKey, 24, 8);
            byte[] attributes = CryptoUtils.EncryptAttributes("MEGA{\"n\":\"" + fileName + "\"}", fileKey);
            string node = "{\"h\":\"" + response + "\",\"t\":0,\"a\":\"" + Base64Helper.ToBase64(attributes) + "\",\"k\":\"" + Base64Helper.ToBase64(CryptoUtils.EncryptKey(fileKey, Provider.GetMasterKey())) + "\"}";
            string answer = Provider.SendApiRequest("[{\"a\":\"p\",\"t\":\"" + folder.Id + "\",\"n\":[" + node + "]}]");
            if (answer.StartsWith("-"))
            {
                return false;
            }
            var reply = ((object[])new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(answer))[0] as Dictionary<string, object>;
            folder.GetFiles()?.Add(new fgeVWirEGUpXup9bGVC.MegaFile(((object[])reply["f"])[0] as Dictionary<string, object>, folder));
            SetActive(false);
            return true;
        }

        // The file's bytes as they are read for the upload: MAC'd, then encrypted.
        private class EncryptingReader : Stream
        {
            private readonly Stream source;
            private readonly CtrCipher cipher;
            private readonly FileMac mac;

            public EncryptingReader(Stream source, CtrCipher cipher, FileMac mac)
            {
                this.source = source;
                this.cipher = cipher;
                this.mac = mac;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                byte[] plain = new byte[count];
                int read = source.Read(plain, 0, count);
                Array.Resize(ref plain, read);
                mac.Update(plain, 0, read);
                Buffer.BlockCopy(cipher.Decrypt(plain), 0, buffer, offset, read);
                return read;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => source.Length;
            public override long Position { get => source.Position; set => throw new NotSupportedException(); }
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
}
