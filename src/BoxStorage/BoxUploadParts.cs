// The parts of a Box chunked upload (missing from the first commit): the window of the file one part reads, the part's PUT
// into the upload session, and the list of parts the server holds, from which the commit body is made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using BoxStorage;
using Uploads2;

namespace Streams2
{
    // Reads 'length' bytes of the stream from 'offset' on; several windows may share one seekable stream. Closing it leaves the stream open.
    public class OffsetStream : Stream
    {
        private readonly Stream inner;
        private readonly long offset;
        private readonly long length;
        private long position;

        public OffsetStream(Stream inner, long offset, long length)
        {
            this.inner = inner;
            this.offset = offset;
            this.length = length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => length;

        public override long Position
        {
            get { return position; }
            set { position = value; }
        }

        public override int Read(byte[] buffer, int index, int count)
        {
            lock (inner)
            {
                inner.Position = offset + position;
                int read = inner.Read(buffer, index, (int)Math.Min(count, Math.Max(0, length - position)));
                position += read;
                return read;
            }
        }

        public override long Seek(long to, SeekOrigin origin)
        {
            position = origin == SeekOrigin.Begin ? to : origin == SeekOrigin.Current ? position + to : length + to;
            return position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int index, int count)
        {
            throw new NotSupportedException();
        }
    }
}

namespace Model
{
    // One part held by the upload session.
    public class PartInfo
    {
        public string part_id;
        public long offset;
        public long size;
        public string sha1;

        public PartInfo(Dictionary<string, object> d)
        {
            part_id = d["part_id"] as string;
            offset = long.Parse(d["offset"].ToString());
            size = long.Parse(d["size"].ToString());
            sha1 = d.ContainsKey("sha1") ? d["sha1"] as string : null;
        }
    }

    // The parts uploaded so far.
    public class PartList
    {
        public List<PartInfo> List { get; private set; } = new List<PartInfo>();

        public void SetParts(List<PartInfo> parts)
        {
            lock (this) List = parts;
        }

        public void Add(PartInfo part)
        {
            lock (this) List.Add(part);
        }

        public bool Contains(long offset)
        {
            lock (this) return List.Any(p => p.offset == offset);
        }

        public long GetBytesDone()
        {
            lock (this) return List.Sum(p => p.size);
        }

        // The commit's body: the parts in order and the file's modified time.
        public string GetCommitBody(DateTime modified)
        {
            lock (this)
            {
                var parts = List.OrderBy(p => p.offset).Select(p => new Dictionary<string, object> { { "part_id", p.part_id }, { "offset", p.offset }, { "size", p.size }, { "sha1", p.sha1 } });
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "parts", parts.ToList() },
                    { "attributes", new Dictionary<string, object> { { "content_modified_at", modified.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") } } }
                });
            }
        }
    }
}

namespace Chunks
{
    // The PUT of one part into the upload session, with its Content-Range and SHA-1 digest; State is the part's offset.
    public class ChunkUpload : HttpUploadBase
    {
        private readonly string sessionId;
        private readonly long offset;
        private readonly long total;
        private readonly BoxProvider provider;
        private string digest;
        private Model.PartInfo part;

        public ChunkUpload(Stream part, string sessionId, long offset, long total, BoxProvider provider)
            : base(part, "", part.Length, DateTime.MinValue, DateTime.MinValue, offset.ToString())
        {
            this.sessionId = sessionId;
            this.offset = offset;
            this.total = total;
            this.provider = provider;
        }

        // Bytes of this part sent so far.
        public long BytesSent => bytesDone;

        public override bool Execute()
        {
            try
            {
                using (SHA1 sha1 = SHA1.Create())
                {
                    digest = Convert.ToBase64String(sha1.ComputeHash(contentStream));
                }
                contentStream.Position = 0;
                request = (HttpWebRequest)WebRequest.Create("https://upload.box.com/api/2.0/files/upload_sessions/" + sessionId);
                request.Method = "PUT";
                request.Headers.Add("Authorization", "Bearer " + provider.GetAccessToken());
                request.Headers.Add("Digest", "sha=" + digest);
                request.Headers.Add("Content-Range", "bytes " + offset + "-" + (offset + fileSize - 1) + "/" + total);
                request.ContentType = "application/octet-stream";
                request.ContentLength = fileSize;
                request.AllowWriteStreamBuffering = false;
                request.Timeout = 86400000;
                requestStream = request.GetRequestStream();
                WriteNextChunk();
            }
            catch
            {
                return false;
            }
            return true;
        }

        // The reply's "part": what the server now holds.
        protected override bool IsValidResponse(string response)
        {
            Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response);
            part = new Model.PartInfo((Dictionary<string, object>)d["part"]);
            part.sha1 = digest;
            return part.offset == offset;
        }

        public Model.PartInfo GetPart()
        {
            return part;
        }
    }
}
