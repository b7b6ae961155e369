/*
 * Uploads a file to Box in parts over an upload session, and can resume a session whose id is kept
 * in State. Execute either recovers that session, reading the part size and the parts already
 * stored, or runs a preflight request and opens a new session. StartPendingUploads then launches a
 * ChunkUpload for each part offset not yet stored or in flight. Each finished chunk reports to
 * OnChunkCompleted, which records the part and starts more, and commits when none remain.
 * m_uploads, m_md5 and the cancel flags are shared by chunk callbacks under lock(this).
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections;
using Transfers2;
using Folders;
using Progress;
using Events;
using BoxFiles;
using FileSystem;
using Http;
using BoxStorage;
using Chunks;
using Model;
using Streams2;

namespace BoxUploads {
    internal class BoxChunkedUpload : FileTransferBase {
        private Folders.Folder m_parent;

        /// <summary>
        /// Parts the server has confirmed; used to skip their offsets, to count finished bytes for
        /// progress and to build the commit body.
        /// </summary>
        private Model.PartList m_md5;
        /// <summary>
        /// Comes from the session response, so it is zero until ReadSessionInfo has run.
        /// </summary>
        private long m_part_size; // in bytes
        private string m_upload_session_id;
        /// <summary>
        /// Only a starting value; StartPendingUploads replaces it with the provider's
        /// GetParallelChunks on every call.
        /// </summary>
        private int m_simultaneous_uploads = 5;
        private List<Chunks.ChunkUpload> m_uploads;
        /// <summary>
        /// Set once Completed has already been raised for an error, so later chunk callbacks
        /// neither raise it again nor commit.
        /// </summary>
        private bool m_canceled;
        /// <summary>
        /// Set by Cancel; makes StartPendingUploads stop before starting any new chunk.
        /// </summary>
        private bool m_cancel_on_finish;

        public BoxChunkedUpload(Folders.Folder parent, Stream content, string name, long size, DateTime created, DateTime modified, string state)
            : base(content, name, size, created, modified, state) {
            // An empty session id makes Execute create a session unless State names one it can
            // recover.
            m_upload_session_id = "";
            m_canceled = m_cancel_on_finish = false;
            m_parent = parent;
            State = state;
            m_md5 = new PartList();
            m_uploads = new List<ChunkUpload>();
        }

        /// <summary>
        /// Preflight check that sends the name, parent id and size with OPTIONS, against the
        /// existing file's content URL when the parent already lists that name. It returns true or
        /// throws.
        /// </summary>
        private bool CreateSession() {
            int n_retries = 0;
            do {
                try {
                    using (WebClient w = new WebClient()) {
                        // create request
                        string box_url = "https://api.box.com/2.0/files/content";

                        FileEntry parent = m_parent.FindFile(fileName);
                        if (parent != null) {
                            // the file already exists and we need to overwrite its version
                            box_url = "https://api.box.com/2.0/files/" + parent.Id + "/content";
                        }

                        string t_title = JsonEncoder.Quote(fileName);
                        string body = "{\"name\": " + t_title +
                                            ", \"parent\": {\"id\": \"" + m_parent.Id + "\"}, " + /* the id of the parent folder */
                                            "\"size\": " + this.fileSize + "}";

                        w.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                        w.Headers.Add("Authorization", "Bearer " + ((m_parent.GetHost()) as BoxProvider).GetAccessToken());
                        ((m_parent.GetHost() as BoxProvider)).SendRequest(w, box_url, "OPTIONS" /*yea, box wants options not post*/, body);
                    }
                } catch (WebException we) {
                    // Errors are told apart by the status code in the message text: 429 sleeps
                    // ComputeRetryDelay seconds, for up to 15 retries.
                    if (we.Message.Contains("429")) {
                        if (n_retries < 15) {
                            /* wait X seconds and retry */
                            Thread.Sleep(BoxProvider.ComputeRetryDelay(n_retries) * 1000);
                            ++n_retries;
                            continue; /* to retry */
                        } else
                            throw BoxProvider.ParseApiError(we);
                    } else if ((!we.Message.Contains("409") &&
                        !we.Message.Contains("404")) || n_retries >= 5) {
                        throw BoxProvider.ParseApiError(we);
                    } else {
                        m_parent.IsLoaded();
                        ++n_retries;
                        continue; /* to retry */
                    }
                }
                break;
            } while (true);

            return true;
        }

        /// <summary>
        /// With n_retries starting at 1, a run of 429 replies sleeps and retries at counts 1
        /// through 7 and throws on the eighth failure, so there are at most 8 attempts; other
        /// errors throw at once.
        /// </summary>
        private void CreateUploadSession() { /* sets the upload session id to do parallel uploads */
            (m_parent.GetHost() as BoxStorage.BoxProvider).WaitForThrottle();

            bool ok = false;
            int n_retries = 1;
            while (!ok) {
                try {
                    string box_url = "https://upload.box.com/api/2.0/files/upload_sessions";

                    FileEntry parent = m_parent.FindFile(fileName);
                    if (parent != null) {
                        box_url = "https://upload.box.com/api/2.0/files/" + parent.Id + "/upload_sessions";
                    }

                    string t_title = JsonEncoder.Quote(fileName);
                    string body = "{\"file_name\": " + t_title + ", ";
                    // An existing file is addressed by its id in the URL, so folder_id is sent
                    // only for a new file.
                    if (parent == null) {
                        body += "\"folder_id\": \"" + m_parent.Id + "\", ";
                    }
                    body += " \"file_size\": " + this.fileSize + "}";
                    using (WebClient w = new WebClient()) {
                        w.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                        w.Headers.Add("Authorization", "Bearer " + ((m_parent.GetHost()) as BoxProvider).GetAccessToken());

                        string result = ((m_parent.GetHost() as BoxProvider)).SendRequest(w, box_url, "POST", body);
                        ReadSessionInfo(result);
                    }

                    ok = true;
                } catch (WebException we) {
                    if (we.Message.Contains("429")) {
                        if (n_retries >= 8) {
                            throw BoxProvider.ParseApiError(we);
                        }
                    } else {
                        throw BoxProvider.ParseApiError(we);
                    }

                    /* wait X seconds and retry */
                    Thread.Sleep(BoxProvider.ComputeRetryDelay(n_retries) * 1000);
                    ++n_retries;
                }
            }
        }

        private void ReadSessionInfo(string result) {
            Dictionary<string, object> session_information = new JavaScriptSerializer { MaxJsonLength = System.Int32.MaxValue }.Deserialize<Dictionary<string, object>>(result);
            this.m_part_size = long.Parse(session_information["part_size"].ToString());
            m_upload_session_id = (string)session_information["id"];
            int n_parts_processed = int.Parse(session_information["num_parts_processed"].ToString());
            // Storing the session id in State is what lets a later Execute resume this upload
            // through RecoverSession.
            State = m_upload_session_id;
        }

        /// <summary>
        /// Refreshes the part size and id from the session, then pages through the stored parts
        /// 1000 at a time; paging stops at the first page with fewer than 1000 entries, so 2,350
        /// parts take pages of 1000, 1000 and 350. Any exception returns false, and Execute then
        /// starts over.
        /// </summary>
        private bool RecoverSession() {/* returns true if the state of the session could be read */
            /* get already sent pieces */
            try {
                using (WebClient w = new WebClient()) {
                    w.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    w.Headers.Add("Authorization", "Bearer " + ((m_parent.GetHost()) as BoxProvider).GetAccessToken());
                    /* get the upload status */
                    string result = ((m_parent.GetHost() as BoxProvider)).SendGetRequest(w, "https://upload.box.com/api/2.0/files/upload_sessions/" + State);
                    ReadSessionInfo(result);
                    List<PartInfo> parts = new List<PartInfo>();
                    /* get the list of parts uploaded */
                    int count_parts = 0;
                    int n_parts = 0;
                    do {
                        String options_get_parts = "?limit=" + 1000 + "&offset=" + count_parts;
                        string results_part = ((m_parent.GetHost() as BoxProvider)).SendGetRequest(w, "https://upload.box.com/api/2.0/files/upload_sessions/" + State + "/parts" + options_get_parts);
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        serializer.MaxJsonLength = int.MaxValue;
                        Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(results_part);
                        ArrayList l = BoxProvider.AsArrayList((ArrayList)(data["entries"]));
                        n_parts = 0;
                        foreach (Dictionary<string, object> part in l) {
                            PartInfo p = new PartInfo(part);
                            parts.Add(p);
                            ++n_parts;
                        }
                        count_parts += 1000;
                    } while (n_parts >= 1000);
                    m_md5.SetParts(parts);
                }
                /* compute the missing sha1 (if computed, don't recompute it) */
                foreach (PartInfo p in m_md5.List) {
                    if (p.sha1 == null) {
                        p.sha1 = ComputeSha1(contentStream, p.offset, p.offset + p.size - 1);
                    }
                }

                return true;
            } catch {
                /* get ready to start over */
                return false;
            }
        }

        /// <summary>
        /// Reads the inclusive range in 32 KB blocks, so start 0 and end 99 read 100 bytes. The
        /// last block goes through TransformFinalBlock, which is what makes sha1.Hash readable. It
        /// throws if the stream ends before the range does.
        /// </summary>
        private string ComputeSha1(Stream stream, long start, long end) { /* hashes from offset start to offset end, both included */
            // Chunk uploads read the same content stream through OffsetStream, and moving Position
            // here must not race with them.
            lock (contentStream) {
                contentStream.Position = start;

                byte[] buffer = new byte[32 * 1024];
                long n_remain = end - start + 1;
                using (SHA1 sha1 = SHA1.Create()) {
                    while (n_remain > 0) {
                        int n_read = contentStream.Read(buffer, 0, (int)Math.Min(buffer.Length, n_remain));
                        if (n_read <= 0) throw new InvalidOperationException();
                        n_remain -= n_read;

                        if (n_remain > 0) {
                            sha1.TransformBlock(buffer, 0, n_read, buffer, 0);
                        } else {
                            sha1.TransformFinalBlock(buffer, 0, n_read);
                        }
                    }
                    return Convert.ToBase64String(sha1.Hash);
                }
            }
        }

        /// <summary>
        /// Returns true once uploads are started or committed; session failures surface as
        /// exceptions from CreateSession or CreateUploadSession.
        /// </summary>
        public override bool Execute() {
            m_cancel_on_finish = false;
            m_canceled = false;
            /* check if we are currently uploading. This is needed if we are recovering
            * from a failure of the daemon */

            if (State.Length > 0) {
                /* see if session_id is still valid */
                if (RecoverSession()) { /* session is valid */
                    // False here means every part is already stored and none is in flight, so the
                    // resumed upload can be committed at once.
                    if (!StartPendingUploads()) {
                        CommitUpload();
                    }
                    return true;
                } else { /* we could not recover from a failure, so retry the whole file again */
                    // Clearing both ids forces a new preflight and a new session for the whole
                    // file.
                    State = "";
                    m_upload_session_id = "";
                }
            }
            if (string.IsNullOrEmpty(m_upload_session_id)) {
                if (!CreateSession()) {
                    return false;
                }

                /* creates a new upload session */
                CreateUploadSession();
            }

            /* start uploading in multiple chunks */
            StartPendingUploads();

            return true;
        }

        /// <summary>
        /// Commit failures are reported through Completed instead of being thrown. The content
        /// stream is closed in both cases, so this must run only after the last part.
        /// </summary>
        private void CommitUpload() {
            try {
                string commit_hash = SendCommit();
                ApplyUploadedFile(commit_hash);
                OnCompleted(new AsyncCompletedEventArgs(null, false, this));
                return;
            } catch (Exception e) {
                OnCompleted(new AsyncCompletedEventArgs(e, false, this));
                return;
            } finally {
                contentStream.Close();
            }
        }

        private bool IsUploading(long offset) {
            // An in-flight chunk is matched by its State, compared with the offset written as a
            // string.
            return m_uploads.Any(c => c.State == offset.ToString());
        }

        /// <summary>
        /// The last part is cut to what remains: with a 10,000,000 byte file and an 8,388,608 byte
        /// part size, offset 8,388,608 sends 1,611,392 bytes.
        /// </summary>
        private bool StartChunkUpload(long offset) { /* start a new upload */
            long n_bytes_to_send = m_part_size;
            if (offset + n_bytes_to_send > fileSize) {
                n_bytes_to_send = fileSize - offset;
            }

            ChunkUpload u1 = new ChunkUpload(new OffsetStream(contentStream, offset , n_bytes_to_send ), m_upload_session_id, offset, fileSize, (m_parent.GetHost() as BoxProvider));
            u1.Completed += new AsyncCompletedEventHandler(OnChunkCompleted);
            u1.Progress += new ProgressHandler(OnChunkProgress);
            // Handlers are attached before Execute so that no early event is lost; a chunk that
            // fails to start has them removed and is never tracked.
            if (u1.Execute()) {
                m_uploads.Add(u1);
                return true;
            } else {
                u1.Completed -= new AsyncCompletedEventHandler(OnChunkCompleted);
                u1.Progress -= new ProgressHandler(OnChunkProgress);
            }
            return false;
        }

        /// <summary>
        /// Progress is the bytes of stored parts plus the bytes sent so far by chunks in flight;
        /// the lock matters because chunks report from their own threads.
        /// </summary>
        void OnChunkProgress(object sender, ProgressEventArgs e) {
            lock (this) {
                long i1 = m_md5.GetBytesDone();
                long i2 = m_uploads.Sum(c => c.BytesSent);

                OnProgress(this, new ProgressEventArgs(i1 + i2, fileSize, i1 + i2));
            }
        }

        /// <summary>
        /// Handlers are removed first so that a chunk reports no further events once it has
        /// finished.
        /// </summary>
        private void OnChunkCompleted(object sender, AsyncCompletedEventArgs e) {
            (sender as ChunkUpload).Completed -= new AsyncCompletedEventHandler(OnChunkCompleted);
            (sender as ChunkUpload).Progress -= new ProgressHandler(OnChunkProgress);

            lock (this) {
                m_uploads.Remove(sender as ChunkUpload);


                if (e.Cancelled) { /* someone canceled the progress of the all thing, so raise the cancel event */
				    // Only the last chunk to finish raises the cancel event, and only if an error
				    // has not already raised Completed.
				    if (m_uploads.Count == 0 && !m_canceled) {
                        OnCompleted(new AsyncCompletedEventArgs(null, true, this));
                    }
                } else if (e.Error != null) {
				    // Cancelling the other chunks makes them come back through the Cancelled
				    // branch, where m_canceled stops a second Completed.
				    m_canceled = true; /* No, we are not canceled, but we want to behave like this */
                    foreach (ChunkUpload u in m_uploads) {
                        u.Cancel();
                    }
                    OnCompleted(new AsyncCompletedEventArgs(e.Error, false, this));
                } else if (!e.Cancelled && e.Error == null) {/* this part is a success */
                    m_md5.Add((sender as ChunkUpload).GetPart());
					// Re-entering lock(this) inside StartPendingUploads is allowed because the
					// monitor belongs to this same thread.
					if (!m_canceled && !StartPendingUploads()) {
						CommitUpload();
					}
                }
            }
        }

        /// <summary>
        /// Reads the parallel limit, then keeps starting chunks while the number in flight is at
        /// most that limit. For each chunk it scans offsets 0, part size, twice part size and so
        /// on, for the first one neither stored nor in flight. When the scan passes the end it
        /// returns whether chunks remain in flight. With 8 MB parts, a 20 MB file, 0 and 8 MB
        /// stored and 16 MB in flight, o reaches 24 MB and the method returns true.
        /// </summary>
        private bool StartPendingUploads() { /* returns false if there is nothing left to upload */
            lock (this) {
                m_simultaneous_uploads = (m_parent.GetHost() as BoxProvider).GetParallelChunks();
                while (m_uploads.Count <= m_simultaneous_uploads) {
                    long o = 0;
                    while (m_md5.Contains(o) || IsUploading(o)) {
                        o += m_part_size;
                        if (o >= this.fileSize) {
                            return m_uploads.Count > 0;
                        }
                    }
                    // Returning true keeps callers from committing after a cancel request.
                    if (m_cancel_on_finish) {
                        return true;
                    }

                    if (o < this.fileSize) {
                        if (!StartChunkUpload(o)) {/* starts a new upload */
                            // No chunk is left to trigger a later callback here, so the failure
                            // must be reported now or the transfer would never complete.
                            if (m_uploads.Count == 0) { /* no part in flight will call back: fail so the queue retries */
                                m_canceled = true;
                                OnCompleted(new AsyncCompletedEventArgs(new WebException(Configuration2.Localizer.GetInstance()["ERRORCONNECTING"]), false, this));
                            }
                            break;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The body lists the stored parts with the modified date. The Digest header carries the
        /// base64 SHA-1 of the whole stream, read from its start.
        /// </summary>
        private string SendCommit() {
            using (WebClient w = new WebClient()) {
                w.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                w.Headers.Add("Authorization", "Bearer " + ((m_parent.GetHost()) as BoxProvider).GetAccessToken());

                string body = m_md5.GetCommitBody(modifiedDate);

                using (SHA1Managed sha1 = new SHA1Managed()) {
                    contentStream.Seek(0, SeekOrigin.Begin);
                    byte[] hash = sha1.ComputeHash(contentStream);
                    w.Headers.Add("Digest", "sha=" + Convert.ToBase64String(hash));
                }

                string result = "";
                // The commit is re-sent until the response has content; when Retry-After is given
                // it first sleeps that many seconds, and otherwise it re-sends at once.
                do {
                    result = ((m_parent.GetHost() as BoxProvider)).SendRequest(w, "https://upload.box.com/api/2.0/files/upload_sessions/" + m_upload_session_id + "/commit", "POST", body);
                    /* wait as long as the server asks before trying the commit again */
                    if (result.Length == 0 && !string.IsNullOrEmpty(w.ResponseHeaders[HttpResponseHeader.RetryAfter])) {
                        Thread.Sleep(int.Parse(w.ResponseHeaders[HttpResponseHeader.RetryAfter]) * 1000);
                    }
                } while (string.IsNullOrEmpty(result));

                return result;
            }
        }
        protected bool ApplyUploadedFile(string commit_hash) {
            FileSystem.FileEntry newFile;

            (m_parent.GetHost() as BoxProvider).ThrottleCall();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> new_file_versions = serializer.Deserialize<Dictionary<string, object>>(commit_hash);
            // Only the first entry of the commit response's "entries" array is taken as the new
            // file.
            Dictionary<string, object> first_new_file_version = (Dictionary<string, object>)BoxProvider.AsArrayList((ArrayList)new_file_versions["entries"])[0];

            /* delete and substitute by the new file */
            newFile = new BoxFile(first_new_file_version, m_parent);
            /* remove the file from the files so we can add it again. There is no need to raise event for files. */
            if (m_parent.GetFiles() != null) {
                // Any cached entry with the same name is swapped for the new one, under the list's
                // own lock.
                lock (m_parent.GetFiles()) {
                    FileSystem.FileEntry file = m_parent.GetFiles().Find(f => f.Name == newFile.Name);
                    if (file != null) {
                        m_parent.GetFiles().Remove(file);
                    }
                    m_parent.GetFiles().Add(newFile);
                }
            }

            /* delete it from the "uploading" - it doesn't signal completion yet */
            SetActive(false);

            return true;
        }

        /* Sets the flag to cancel (doesn't actually wait for cancelation, that happens async) */
        public override void Cancel() {
            // Cancelling the chunks is moved to the thread pool so the caller does not block on
            // lock(this) while a chunk callback holds it.
            m_cancel_on_finish = true;
            System.Threading.ThreadPool.QueueUserWorkItem(CancelUploads);
        }

        /// <summary>
        /// Each cancelled chunk returns through OnChunkCompleted's Cancelled branch, and the
        /// overall cancel event is raised once m_uploads is empty.
        /// </summary>
        private void CancelUploads(object o) /* threadsafe */ {
            lock (this) {
                foreach (ChunkUpload u in m_uploads) {
                    u.Cancel();
                }
            }
        }
    }
}
