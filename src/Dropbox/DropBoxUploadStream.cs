// The Dropbox upload session for large files (missing from the first commit): upload_session/start, 4 MiB parts with
// upload_session/append_v2, the last part with upload_session/finish and the commit. State is the session id: a stopped upload
// goes on from the offset the server holds (its "incorrect_offset" answer to an empty append at 0).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using DropBoxPlugin;
using Folders;
using Http;
using Uploads2;

namespace DropBoxUpload
{
    internal class DropBoxUploadStream : HttpUploadBase
    {
        private const long PartSize = 4L * 1024 * 1024;
        private Folder folder;
        private long partEnd;

        public DropBoxUploadStream(Folder folder, Stream stream, string name, long size, DateTime created, DateTime modified, string state)
            : base(stream, name, size, created, modified, state)
        {
            this.folder = folder;
        }

        public override bool Execute()
        {
            try
            {
                long offset = string.IsNullOrEmpty(State) || !contentStream.CanSeek ? -1 : ServerOffset();
                if (offset < 0)
                {
                    Dictionary<string, object> session = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Call("files/upload_session/start", "{\"close\": false}"));
                    State = (string)session["session_id"];
                    offset = 0;
                }
                SendPart(offset);
            }
            catch (WebException ex)
            {
                throw DropBoxStorage.BuildApiException(ex);
            }
            return true;
        }

        // How much of the stopped session the server has, or -1 when it no longer knows the session.
        private long ServerOffset()
        {
            try
            {
                Call("files/upload_session/append_v2", "{\"cursor\": " + Cursor(0) + ", \"close\": false}");
                return 0;
            }
            catch (WebException ex)
            {
                try
                {
                    Dictionary<string, object> error = (Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(JsonEncoder.ReadErrorBody(ex))["error"];
                    return (string)error[".tag"] == "incorrect_offset" ? long.Parse(error["correct_offset"].ToString()) : -1;
                }
                catch
                {
                    return -1;
                }
            }
        }

        // An upload-session call without bytes: its answer.
        private string Call(string endpoint, string arg)
        {
            HttpWebRequest call = SimpleUpload.Post(folder, endpoint, arg, 0);
            call.GetRequestStream().Close();
            using (WebResponse response = call.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private string Cursor(long offset)
        {
            return "{\"session_id\": " + DropBoxStorage.EscapeJsonString(State) + ", \"offset\": " + offset + "}";
        }

        // Sends the part from 'offset': appended, or with the commit when it is the last one.
        private void SendPart(long offset)
        {
            if (contentStream.CanSeek && contentStream.Position != offset)
            {
                contentStream.Seek(offset, SeekOrigin.Begin);
            }
            bytesDone = offset;
            partEnd = Math.Min(offset + PartSize, fileSize);
            if (partEnd == fileSize)
            {
                request = SimpleUpload.Post(folder, "files/upload_session/finish", "{\"cursor\": " + Cursor(offset) + ", \"commit\": " + SimpleUpload.CommitInfo(folder, fileName, modifiedDate) + "}", partEnd - offset);
            }
            else
            {
                request = SimpleUpload.Post(folder, "files/upload_session/append_v2", "{\"cursor\": " + Cursor(offset) + ", \"close\": false}", partEnd - offset);
            }
            requestStream = request.GetRequestStream();
            WriteNextChunk();
        }

        protected override int ReadNextChunk()
        {
            long left = partEnd - bytesDone;
            return left > 0 ? contentStream.Read(buffer, 0, (int)Math.Min(left, buffer.Length)) : 0;
        }

        // After an appended part, the next one; after the last, the commit's answer.
        protected override void FinishUpload()
        {
            if (partEnd == fileSize)
            {
                base.FinishUpload();
                return;
            }
            try
            {
                requestStream.Close();
                request.GetResponse().Close();
                SendPart(partEnd);
            }
            catch (WebException ex)
            {
                HandleError(DropBoxStorage.BuildApiException(ex));
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        protected override bool IsValidResponse(string response)
        {
            SimpleUpload.AddToFolder(folder, response);
            SetActive(false);
            return true;
        }

        protected override void OnErrorResponse(string response, WebResponse webResponse)
        {
            SimpleUpload.ThrowApiError(response);
        }
    }
}
