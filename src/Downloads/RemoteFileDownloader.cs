/*
 * Downloads a remote SFTP file into a caller-supplied stream, optionally resuming at a byte
 * offset. Transfer prepares both streams and queues the first asynchronous read. After that, each
 * OnReadCompleted writes one buffer and queues the next read, so the copy runs as a chain of
 * callbacks rather than a loop. Each queued read is guarded by a 160-second thread-pool wait that
 * closes the remote stream if the read does not finish in time. Cancel only sets a flag, which is
 * checked at the next read completion, and every outcome is reported through OnCompleted.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Download2;
using FileSystem;
using Progress;
using SftpConnector;
using Renci.SshNet.Sftp;

namespace Downloads {
internal class RemoteFileDownloader: StreamTransfer
{
    private FileEntry _oneDriveFile;
    private SftpFileStream _oneDriveDownloadStream;

    protected Byte[] buffer;
    protected Int64 bytesRead;
    protected Int64 bytesReadThisSession;
    protected Boolean cancelRequested;
    protected Int64 totalLength;

    public RemoteFileDownloader(FileEntry fileToUpload)
    {
        _oneDriveFile = fileToUpload;
    }

    /// <summary>
    /// Returns true once the first read is queued, not when the download finishes; any exception
    /// during setup returns false and raises no event.
    /// </summary>
    public override Boolean Transfer(Stream destinationStream, Int64 offset)
    {
        try
        {
            Position = offset;
            InputStream = destinationStream;

            var session = (_oneDriveFile.GetHost() as SftpPlugin).GetSftpSession();

            _oneDriveDownloadStream = session.OpenRead(_oneDriveFile.Id);

            if (offset > 0)
            {
                _oneDriveDownloadStream.Position = offset;
            }

            buffer = new Byte[4096];

            bytesRead = 0;
            bytesReadThisSession = 0;
            cancelRequested = false;

            // Counting starts at the resume offset so progress reports cover the whole file, e.g.
            // offset 1000 plus 500 bytes read reports 1500.
            bytesRead += Position;

            // If the remote length cannot be read or is 0, the size recorded on the file entry is
            // used instead.
            try
            {
                totalLength = _oneDriveDownloadStream.Length;
            }
            catch
            {
            }

            if (totalLength == 0)
                totalLength = _oneDriveFile.Size;

            if (Position > 0)
            {
                InputStream.Seek(Position, SeekOrigin.Begin);
            }

            // Truncates the destination at the resume point so bytes left past it from an earlier
            // attempt are dropped, e.g. a 5000-byte file resumed at 1000 becomes 1000 bytes long.
            if (InputStream.Length > Position)
            {
                InputStream.SetLength(Position);
            }

            // The wait handle fires once, after 160000 ms if the read has not completed;
            // OnReadTimeout then closes the remote stream.
            ThreadPool.RegisterWaitForSingleObject(_oneDriveDownloadStream.BeginRead(buffer, 0, buffer.Length, OnReadCompleted, null).AsyncWaitHandle, OnReadTimeout, _oneDriveDownloadStream, 160000, true);

            return true;
        }
        catch
        {
            return false;
        }
    }

    private void OnReadCompleted(IAsyncResult ar)
    {
        try
        {
            // Cancellation is checked before EndRead, so the completed buffer is discarded and not
            // written.
            if (cancelRequested)
            {
                AbortDownload();
                return;
            }

            int count = _oneDriveDownloadStream.EndRead(ar);

            // Count Totals
            bytesRead += count;
            bytesReadThisSession += count;

            // Progress is raised before the bytes are written, and it is raised once more with a
            // count of 0 at end of stream.
            OnProgressChanged(this, new ProgressEventArgs(bytesRead, totalLength, bytesReadThisSession));

            InputStream.Write(buffer, 0, count);

            LogProgress(count);

            // A zero-byte read marks end of stream; any other count queues the next read into the
            // same buffer.
            if (count > 0)
            {
                ThreadPool.RegisterWaitForSingleObject(
                    _oneDriveDownloadStream.BeginRead(buffer, 0, buffer.Length, OnReadCompleted, null).AsyncWaitHandle, OnReadTimeout,
                    _oneDriveDownloadStream, 160000, true);
            }
            else
            {
                _oneDriveDownloadStream.Close();
                _oneDriveDownloadStream = null;

                RaiseCompleted();
            }
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }

    protected void RaiseCompleted()
    {
        OnCompleted(new AsyncCompletedEventArgs(null, false, this));
    }

    /// <summary>
    /// Static because it receives the stream through the state argument; when the read finished in
    /// time, timedOut is false and nothing happens.
    /// </summary>
    private static void OnReadTimeout(object state, bool timedOut)
    {
        if (timedOut)
        {
            var stream = state as Stream;

            if (stream != null)
            {
                try
                {
                    stream.Close();
                }
                catch
                {
                }
            }
        }
    }

    protected void RaiseFailed(Exception ex)
    {
        try
        {
            if (_oneDriveDownloadStream != null)
            {
                _oneDriveDownloadStream.Close();
                _oneDriveDownloadStream = null;
            }
        }
        catch
        {
        }

        // The cancelled flag reflects whether Cancel was requested, and it is reset afterwards so
        // the instance can run again.
        OnCompleted(new AsyncCompletedEventArgs(ex, cancelRequested, this));
        cancelRequested = false;
    }

    public override void Cancel()
    {
        cancelRequested = true;
    }

    /// <summary>
    /// Sets cancelRequested only when a stream is still open, so the reported cancelled flag
    /// depends on that.
    /// </summary>
    private void AbortDownload()
    {
        try
        {
            if (_oneDriveDownloadStream != null)
            {
                cancelRequested = true;
                _oneDriveDownloadStream.Close();
                _oneDriveDownloadStream = null;
            }
        }
        catch (Exception ex)
        {
            // Fatal runtime exceptions are rethrown; any other failure while closing is ignored
            // and cancellation is still reported.
            if (ex is OutOfMemoryException || ex is StackOverflowException || ex is ThreadAbortException)
            {
                throw;
            }
        }

        OnCompleted(new AsyncCompletedEventArgs(null, cancelRequested, this));
    }
}
}
