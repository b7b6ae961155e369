/*
 * Downloads a MEGA file through an API request that returns a direct URL, then fetches that URL
 * over HTTP and decrypts the data in one of two ways. For outputs other than FileStream,
 * OpenResponseStream wraps the response in a DecryptingStream so bytes are decrypted as they
 * arrive. For FileStream outputs, the ciphertext is saved unchanged, and OnCompleted later rewinds
 * the file and decrypts it in place. The decryptOnTheFly flag, set while the response stream is
 * opened, tells OnCompleted which of the two paths ran.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using MegaPlugin;
using fgeVWirEGUpXup9bGVC;
using FileSystem;
using Streams;
using Downloads2;
using Crypto;
using Http;
using Progress;
using Ciphers;

namespace FileDownloads
{
    internal class MegaDownloadSession : HttpDownloadBase
    {
        private FileEntry file;
        /// <summary>
        /// True once OpenResponseStream has wrapped the response in a DecryptingStream, so that
        /// OnCompleted does not decrypt the data a second time.
        /// </summary>
        private bool decryptOnTheFly;

        public MegaDownloadSession(FileEntry entry)
            : base()
        {
            file = entry;
            decryptOnTheFly = false;
        }

        public override bool Transfer(Stream s, long p)
        {
            string str = "[{\"a\":\"g\",\"g\":\"1\",\"ssl\":1,\"n\":\"" + file.Id + "\"}]";
            string str2 = ((MegaProvider)file.GetHost()).SendApiRequest(str);
            // A reply that starts with "-" or "[-" is treated as an error, and Transfer returns
            // false without sending any HTTP request.
            if (!str2.StartsWith("-") && !str2.StartsWith("[-"))
            {
                // Takes the http or https URL held in the "g" field of the reply.
                string str3 = Regex.Match(str2, "\"g\"\\s*?:\\s*?\"(https?.*?)\"").Result("${1}");
                Position = p;
                InputStream = s;
                request = null;
                response = null;
                request = (HttpWebRequest)WebRequest.Create(str3);
                // Resumes a partial download: when p is greater than zero, a range starting at
                // byte p is added to the request.
                if (p > 0)
                    JsonEncoder.AddRange(p, request);
                request.Method = "GET";
                request.KeepAlive = true;
                // Both timeouts are 160000 ms, which is 160 seconds.
                request.ReadWriteTimeout = 160000;
                request.Timeout = 160000;
                response = (HttpWebResponse)request.GetResponse();
                StartDownload();
                return true;
            }
            return false;
        }

        protected override Stream OpenResponseStream()
        {
            Stream stream = base.OpenResponseStream();
            if (!(InputStream is FileStream))
            {
                decryptOnTheFly = true;
                byte[] encKey;
                // Uses the Base64 encoded key when one is present, and otherwise decrypts NodeKey
                // with the host's master key.
                if ((file as MegaFile).GetEncodedKey() != null)
                {
                    encKey = Convert.FromBase64String((file as MegaFile).GetEncodedKey());
                }
                else
                {
                    encKey = CryptoUtils.DecryptKey((file as MegaFile).NodeKey, ((MegaProvider)file.GetHost()).GetMasterKey());
                }
                byte[] key;
                byte[] ssr;
                byte[] iv;
                CryptoUtils.SplitFileKey(encKey, out key, out ssr, out iv);
                return new DecryptingStream(stream, file.Size, iv, key, ssr);
            }
            decryptOnTheFly = false;
            return stream;
        }

        protected override void OnCompleted(AsyncCompletedEventArgs e)
        {
            // Runs only after a successful download that was saved as ciphertext, meaning the
            // output was a FileStream.
            if (!e.Cancelled && e.Error == null && !decryptOnTheFly)
            {
                try
                {
                    // Rewinds to the start so the whole file is decrypted in place.
                    InputStream.Seek(0, SeekOrigin.Begin);
                    byte[] encKey;
                    if ((file as MegaFile).GetEncodedKey() != null)
                    {
                        encKey = Convert.FromBase64String((file as MegaFile).GetEncodedKey());
                    }
                    else
                    {
                        encKey = CryptoUtils.DecryptKey((file as MegaFile).NodeKey, ((MegaProvider)file.GetHost()).GetMasterKey());
                    }
                    int[] a4 = CryptoUtils.ToInt32Array(encKey);
                    // Indexes 0 to 7 require at least eight ints. The first four values are the
                    // XOR of the two halves, and the next two are copied from a4[4] and a4[5].
                    int[] texBytes = new int[] { a4[0] ^ a4[4], a4[1] ^ a4[5], a4[2] ^ a4[6], a4[3] ^ a4[7], a4[4], a4[5], };
                    var key = CryptoUtils.ToByteArray(new int[] { texBytes[0], texBytes[1], texBytes[2], texBytes[3] });
                    var iv = CryptoUtils.ToByteArray(new int[] { texBytes[4], texBytes[5], 0, 0 });

                    int old = -1;
                    CtrCipher sse = new CtrCipher(key, iv);
                    int count = 0;
                    byte[] buffer = new byte[1024 * 128];
                    while (true)
                    {
                        long start = InputStream.Position;
                        count = InputStream.Read(buffer, 0, buffer.Length);
                        long end = InputStream.Position;
                        if (count > 0)
                        {
                            if (count < buffer.Length)
                            {
                                byte[] tail = new byte[count];
                                System.Buffer.BlockCopy(buffer, 0, tail, 0, count);
                                buffer = tail;
                            }
                            var enc = sse.Decrypt(buffer);
                            // Seeks back to overwrite the ciphertext just read with its decrypted
                            // bytes, then restores the position to end for the next read.
                            InputStream.Seek(start, SeekOrigin.Begin);
                            InputStream.Write(enc, 0, enc.Length);
                            InputStream.Seek(end, SeekOrigin.Begin);
                            // For example, end = 65536 and Length = 262144 give 25. Progress is
                            // reported only when this percentage changes.
                            int current = (int)((end * 100) / InputStream.Length);
                            if (current != old)
                            {
                                OnProgressChanged(this, new ProgressEventArgs(end, totalLength, end));
                                old = current;
                            }
                        }
                        else
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // On an error the failure is reported and base.OnCompleted is skipped.
                    HandleError(ex);
                    return;
                }
            }
            base.OnCompleted(e);
        }
    }
}
