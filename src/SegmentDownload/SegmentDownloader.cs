/*
 * Downloads one inclusive byte range of an HTTP resource into a shared FileStream, writing each
 * chunk at its absolute file offset. If a response is supplied, it is read directly. Otherwise
 * Start clones the stored request, adds a Range header from currentPosition to rangeEnd, and sends
 * it. Reads are chained BeginRead callbacks, each guarded by a thread-pool wait that aborts the
 * request on timeout. Every chunk is throttled, written under a lock on the file stream, and
 * reported through ProgressChanged. Completed is raised on success and also from Fail, which uses
 * the flag set by Cancel to choose between Failed and Cancelled.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Progress;
using Events;
using Status2;
using System.Collections.Generic;

namespace SegmentDownload
{
    internal class SegmentDownloader
    {
        private long rangeStart;

        /// <summary>
        /// Inclusive last byte of the segment: reads are clipped to rangeEnd - currentPosition + 1
        /// bytes.
        /// </summary>
        private long rangeEnd;

        /// <summary>
        /// Counts only bytes written by this instance; any resume offset is not included.
        /// </summary>
        private long bytesTransferred;

        private HttpWebRequest request;

        private HttpWebResponse response;

        private Stream responseStream;

        /// <summary>
        /// Absolute file offset of the next byte to write. It starts at the resume point, which may
        /// lie past rangeStart.
        /// </summary>
        private long currentPosition;

        private byte[] buffer;

        /// <summary>
        /// Shared with other writers, so each Seek and Write pair runs under a lock on this object.
        /// </summary>
        private FileStream fileStream;

        private bool cancelled;

        /// <summary>
        /// Added to the cloned request only where the copied headers do not already contain that
        /// key.
        /// </summary>
        private Dictionary<string, string> extraHeaders;

        /// <summary>
        /// Written from callback threads as the download progresses, fails or completes.
        /// </summary>
        public DownloadStatus Status;

        public Exception Error;

        private ProgressHandler progressChanged;

        private AsyncCompletedEventHandler completed;

        public event ProgressHandler ProgressChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)] add
            {
                progressChanged = (ProgressHandler)Delegate.Combine(progressChanged, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)] remove
            {
                progressChanged = (ProgressHandler)Delegate.Remove(progressChanged, value);
            }
        }

        public event AsyncCompletedEventHandler Completed
        {
            [MethodImpl(MethodImplOptions.Synchronized)] add
            {
                completed = (AsyncCompletedEventHandler)Delegate.Combine(completed, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)] remove
            {
                completed = (AsyncCompletedEventHandler)Delegate.Remove(completed, value);
            }
        }

        public long GetRangeStart()
        {
            return rangeStart;
        }

        public long GetRangeEnd()
        {
            return rangeEnd;
        }

        /// <summary>
        /// Includes bytes that were present before a resume. Example: rangeStart 1000 and
        /// currentPosition 1500 give 500.
        /// </summary>
        public long GetDownloadedLength()
        {
            return currentPosition - rangeStart;
        }

        public long GetCurrentPosition()
        {
            return currentPosition;
        }

        public long GetBytesTransferred()
        {
            return bytesTransferred;
        }

        /// <summary>
        /// Values below int.MaxValue use the int AddRange overloads, and to &lt;= 0 gives an
        /// open-ended range. Larger values go through the header collection's non-public
        /// AddWithoutValidate, because Range cannot be set through the public indexer. Example:
        /// from 3000000000 and to 0 give "bytes=3000000000-".
        /// </summary>
        private void AddRangeHeader(HttpWebRequest webRequest, long from, long to)
        {
            if (from < 2147483647L && to < 2147483647L)
            {
                if (to <= 0)
                {
                    webRequest.AddRange((int)from);
                }
                else
                {
                    webRequest.AddRange((int)from, (int)to);
                }
            }
            else
            {
                typeof(WebHeaderCollection).GetMethod("AddWithoutValidate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(webRequest.Headers, new object[2]
                {
                "Range",
                (to > 0) ? $"bytes={from}-{to}" : $"bytes={from}-"
                });
            }
        }

        /// <summary>
        /// When response is null, request serves only as a template and is cloned in Start.
        /// </summary>
        public SegmentDownloader(long rangeStart, long rangeEnd, long currentPosition, HttpWebRequest request, HttpWebResponse response, FileStream fileStream, Dictionary<string, string> headers)
        {
            Status = DownloadStatus.Downloading;
            cancelled = false;
            this.rangeEnd = rangeEnd;
            this.rangeStart = rangeStart;
            this.currentPosition = currentPosition;
            this.fileStream = fileStream;
            this.request = request;
            this.response = response;
            bytesTransferred = 0L;
            extraHeaders = headers;
        }

        public void Start()
        {
            if (response != null)
            {
                BeginReadResponse();
            }
            else if (currentPosition > rangeEnd)
            {
                Status = DownloadStatus.Completed;
                if (completed != null)
                {
                    completed(this, new AsyncCompletedEventArgs(null, cancelled: false, null));
                }
            }
            else
            {
                try
                {
                    HttpWebRequest httpWebRequest = request;
                    // An HttpWebRequest can be sent only once, so a fresh request copies the
                    // template's method, headers, timeouts and cookies.
                    request = (HttpWebRequest)WebRequest.Create(httpWebRequest.RequestUri);
                    request.Method = httpWebRequest.Method;
                    request.KeepAlive = httpWebRequest.KeepAlive;
                    CopyHeaders(httpWebRequest.Headers, request);
                    if (extraHeaders != null)
                    {
                        foreach (KeyValuePair<string, string> item in extraHeaders)
                        {
                            if (request.Headers[item.Key] == null)
                            {
                                request.Headers.Add(item.Key, item.Value);
                            }
                        }
                    }
                    AddRangeHeader(request, currentPosition, rangeEnd);
                    request.ReadWriteTimeout = httpWebRequest.ReadWriteTimeout;
                    // Timeout takes the template's ReadWriteTimeout, not its Timeout.
                    request.Timeout = httpWebRequest.ReadWriteTimeout;
                    request.CookieContainer = httpWebRequest.CookieContainer;
                    // If the wait times out, OnTimeout aborts the request. EndGetResponse in
                    // OnResponse then throws, and the segment fails.
                    ThreadPool.RegisterWaitForSingleObject(request.BeginGetResponse(OnResponse, null).AsyncWaitHandle, OnTimeout, request, request.Timeout, executeOnlyOnce: true);
                }
                catch (Exception ex)
                {
                    Fail(ex);
                }
            }
        }

        private void OnResponse(IAsyncResult result)
        {
            try
            {
                response = (HttpWebResponse)request.EndGetResponse(result);
                BeginReadResponse();
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        private void Fail(Exception error)
        {
            Error = error;
            if (cancelled)
            {
                Status = DownloadStatus.Cancelled;
            }
            else
            {
                Status = DownloadStatus.Failed;
            }
            if (completed != null)
            {
                // Failure events carry this instance as user state, while success events pass
                // null.
                completed(this, new AsyncCompletedEventArgs(error, cancelled, this));
            }
        }

        private void BeginReadResponse()
        {
            try
            {
                buffer = new byte[4096];
                responseStream = response.GetResponseStream();
                // An HTML response is treated as an error page rather than segment data, and the
                // segment fails before any read.
                if (response.Headers[HttpResponseHeader.ContentType] != null && response.Headers[HttpResponseHeader.ContentType].Contains("html"))
                {
                    Exception error = new Exception("Segment content type error");
                    Fail(error);
                    return;
                }
                // The first read waits up to request.Timeout; later reads in OnRead use a fixed
                // 160000 ms.
                ThreadPool.RegisterWaitForSingleObject(responseStream.BeginRead(buffer, 0, buffer.Length, OnRead, null).AsyncWaitHandle, OnTimeout, request, request.Timeout, executeOnlyOnce: true);
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        private void OnRead(IAsyncResult result)
        {
            try
            {
                bool flag = false;
                int num = responseStream.EndRead(result);
                if (num > 0)
                {
                    AppSettings.BandwidthThrottle.GetInstance().Throttle(num);
                    lock (fileStream)
                    {
                        int num2 = num;
                        // Clips a chunk that runs past the range. Example: rangeEnd 9999,
                        // currentPosition 8000 and 4096 bytes read give 9999-8000+1=2000 bytes
                        // written, and the segment finishes.
                        if ((long)num + currentPosition > rangeEnd + 1)
                        {
                            num2 = (int)(rangeEnd - currentPosition) + 1;
                            flag = true;
                        }
                        if (num2 > 0)
                        {
                            // Seek and Write stay together inside the lock, so no other writer can
                            // move the position between them.
                            fileStream.Seek(currentPosition, SeekOrigin.Begin);
                            fileStream.Write(buffer, 0, num2);
                            currentPosition += num2;
                            bytesTransferred += num2;
                        }
                    }
                    progressChanged?.Invoke(this, new ProgressEventArgs(currentPosition - rangeStart, rangeEnd - rangeStart, bytesTransferred));
                    if (!flag)
                    {
                        // Chains the next read. The callback re-enters OnRead until the range is
                        // full, the stream ends, or an error occurs.
                        ThreadPool.RegisterWaitForSingleObject(responseStream.BeginRead(buffer, 0, buffer.Length, OnRead, null).AsyncWaitHandle, OnTimeout, request, 160000, executeOnlyOnce: true);
                    }
                    else
                    {
                        response.Close();
                        responseStream.Close();
                        responseStream = null;
                    }
                }
                else
                {
                    response.Close();
                    responseStream.Close();
                    responseStream = null;
                    // num is 0 here, so this tests whether the stream ended before rangeEnd was
                    // reached.
                    if ((long)num + currentPosition <= rangeEnd)
                    {
                        // A segment that ends early within its first 50000 bytes is reset to
                        // rangeStart. Example: rangeStart 0 ending at 30000 resets to 0, while
                        // ending at 60000 keeps that position.
                        if ((long)num + currentPosition < rangeStart + 50000)
                        {
                            currentPosition = rangeStart;
                        }
                        Exception error = new Exception("Segment not eneded correcly");
                        Fail(error);
                        return;
                    }
                    // The stream ended after the range was already full, which counts as success.
                    flag = true;
                }
                if (flag)
                {
                    Status = DownloadStatus.Completed;
                    if (completed != null)
                    {
                        completed(this, new AsyncCompletedEventArgs(null, cancelled: false, null));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception after the range is full, such as one from an abort racing the last
                // read, still counts as completion.
                if (currentPosition > rangeEnd)
                {
                    Status = DownloadStatus.Completed;
                    if (completed != null)
                    {
                        completed(this, new AsyncCompletedEventArgs(null, cancelled: false, null));
                    }
                }
                else
                {
                    Fail(ex);
                }
            }
        }

        public void Cancel()
        {
            try
            {
                if (request != null)
                {
                    // The flag is set before Abort, so the callbacks that fail afterwards report
                    // Cancelled instead of Failed.
                    cancelled = true;
                    request.Abort();
                }
            }
            catch (Exception ex)
            {
                // Other exceptions from Abort are swallowed, but these critical types are
                // rethrown.
                if (ex is OutOfMemoryException || ex is StackOverflowException || ex is ThreadAbortException)
                {
                    throw;
                }
            }
        }

        private static void OnTimeout(object state, bool timedOut)
        {
            // timedOut is false when the operation finished in time, and then nothing is aborted.
            if (timedOut && state is HttpWebRequest httpWebRequest)
            {
                try
                {
                    httpWebRequest.Abort();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Restricted headers are copied through their typed properties. Host and Range are
        /// skipped, since Host comes from the URI and Range is set per segment.
        /// </summary>
        private void CopyHeaders(WebHeaderCollection source, WebRequest target)
        {
            for (int i = 0; i < source.Count; i++)
            {
                string key = source.GetKey(i);
                string text = source[key];
                if (key == "Accept")
                {
                    ((HttpWebRequest)target).Accept = text;
                }
                else if (key == "Connection")
                {
                    // The Connection property rejects "keep-alive" and "close" with an
                    // ArgumentException, so those two values map to KeepAlive instead.
                    if (text.ToLower() == "keep-alive")
                    {
                        ((HttpWebRequest)target).KeepAlive = true;
                    }
                    else if (text.ToLower() == "close")
                    {
                        ((HttpWebRequest)target).KeepAlive = false;
                    }
                    else
                    {
                        ((HttpWebRequest)target).Connection = text;
                    }
                }
                else if (key == "Content-Type")
                {
                    ((HttpWebRequest)target).ContentType = text;
                }
                else if (key == "Expect")
                {
                    ((HttpWebRequest)target).Expect = text;
                }
                else if (key == "Referer")
                {
                    ((HttpWebRequest)target).Referer = text;
                }
                else if (key == "User-Agent")
                {
                    ((HttpWebRequest)target).UserAgent = text;
                }
                else if (key != "Host" && key != "Range")
                {
                    ((HttpWebRequest)target).Headers[key] = text;
                }
            }
        }
    }
}
