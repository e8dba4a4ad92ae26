/*
 * Download runs the transfer loop on the calling thread and returns only when the loop ends.
 * Pause, called from elsewhere, clears Active so that the loop stops after its current read. Each
 * pass learns the remote length and compares it with the part's local length. It then requests the
 * rest with an HTTP range and appends every chunk while raising OnProgress. Any local bytes that
 * get thrown away are also subtracted from the shared StateService byte counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.IO;
using BrivoTra.Classes.XMLObjects;
using BrivoTra.Services;

namespace BrivoTra.Classes
{
    /// <summary>
    /// Downloads one container part to its local path and resumes from the bytes already on disk.
    /// The outer loop repeats until the part is complete, until it is paused, or until an error
    /// occurs before the first connection.
    /// </summary>
    public class ResumableDownloader
    {
        /// <summary>
        /// Up to 1,024,000 bytes are taken per read, and OnProgress fires once per non-empty read.
        /// </summary>
        private byte[] _Buffer = new byte[1024000];
        /// <summary>
        /// Unfinished turns false on completion or after a failure before the first connection;
        /// Active turns false through Pause. Either one stops the outer loop.
        /// </summary>
        private bool Unfinished = true;
        private bool Active;
        /// <summary>
        /// Set once the remote length is known, before the first request; a failure before then is
        /// fatal, and one after it is retried.
        /// </summary>
        private bool FirstConnected;
        private XO_ContainerPart ContainerPart;

        public event DownloadProgress OnProgress; public delegate void DownloadProgress(XO_ContainerPart Part, long BytesDownloaded, int Percent, TimeSpan Timespan, double Speed);
        public event DownloadComplete OnComplete; public delegate void DownloadComplete(XO_ContainerPart Part);
        public event DownloadError OnError; public delegate void DownloadError(string Error, bool Fatal, Exception e, XO_ContainerPart part);

        public ResumableDownloader(XO_ContainerPart part)
        {
            this.ContainerPart = part;
        }

        public void Download()
        {
            this.Active = true;
            this._Start();
        }

        private void _Start()
        {
            while (this.Unfinished && this.Active)
            {
                FileStream fileStream = null;
                HttpWebResponse webResponse = null;
                try
                {

                    // A remote length of zero counts as unknown, so the length is asked for again
                    // every 5 seconds until the server answers with one.
                    while (this.ContainerPart.RemoteContentLength == 0)
                    {
                        Thread.Sleep(5000);
                        this.ContainerPart.RemoteContentLength = DownloadService.GetRemoteContentLength(this.ContainerPart);
                    }
                    this.FirstConnected = true;
                    // Equal lengths mean the file on disk is already whole, so no request is made.
                    if (this.ContainerPart.LocalContentLength == this.ContainerPart.RemoteContentLength)
                    {
                        this._Complete();
                        break;
                    }
                    else if (this.ContainerPart.LocalContentLength > this.ContainerPart.RemoteContentLength)
                    {
                        StateService.DownloadedBytes -= this.ContainerPart.LocalContentLength;
                        StateService.AlreadyDownloadedBytes -= this.ContainerPart.LocalContentLength;
                        File.Delete(this.ContainerPart.LocalPath);
                        this.ContainerPart.LocalContentLength = 0;
                        Thread.Sleep(10);

                    }

                    fileStream = new FileStream(this.ContainerPart.LocalPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(this.ContainerPart.RemotePath);
                    httpWebRequest.Proxy = null;
                    // The range starts at the local length and is open-ended: with 4000 bytes on
                    // disk it asks for byte 4000 onward, and FileMode.Append puts them after the
                    // existing ones.
                    httpWebRequest.AddRange(this.ContainerPart.LocalContentLength);
                    httpWebRequest.Timeout = 10000;
                    httpWebRequest.ReadWriteTimeout = 10000;
                    webResponse = httpWebRequest.GetResponse() as HttpWebResponse;
                    // A server that ignores the range sends the whole file, which then replaces
                    // the local bytes.
                    if (webResponse.StatusCode == HttpStatusCode.OK && this.ContainerPart.LocalContentLength > 0)
                    {
                        StateService.DownloadedBytes -= this.ContainerPart.LocalContentLength;
                        StateService.AlreadyDownloadedBytes -= this.ContainerPart.LocalContentLength;
                        fileStream.Close();
                        fileStream = new FileStream(this.ContainerPart.LocalPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                        this.ContainerPart.LocalContentLength = 0;
                    }
                    Stream responseStream = webResponse.GetResponseStream();
                    // This is the length of this response's range, not of the whole part, so the
                    // estimate below covers only what this request still delivers.
                    long remainingContent = webResponse.ContentLength;
                    int read = 0;
                    DateTime startTime = DateTime.Now;
                    var receivedContent = 0;


                    while (this.ContainerPart.LocalContentLength < this.ContainerPart.RemoteContentLength && this.Active)
                    {
                        read = responseStream.Read(this._Buffer, 0, this._Buffer.Length);
                        if (read > 0)
                        {
                            fileStream.Write(this._Buffer, 0, read);
                            fileStream.Flush();

                            this.ContainerPart.LocalContentLength += read;

                            receivedContent += read;

                            remainingContent = remainingContent - read;

                            TimeSpan span = DateTime.Now - startTime;

                            // Remaining bytes over the average rate since this request began:
                            // 2,000,000 bytes in 4 s is 500,000 B/s, so 10,000,000 bytes left give
                            // 20 s. The speed is the same rate in MiB/s, about 0.48.
                            TimeSpan estimated = TimeSpan.FromSeconds(remainingContent / (receivedContent / span.TotalSeconds));

                            var downloadSpeed = (receivedContent / span.TotalSeconds) / 1024 / 1024;

                            if (this.OnProgress != null)
                            {
                                // Reports the bytes of this read, not the running total, together
                                // with the percent of the whole part.
                                this.OnProgress(this.ContainerPart, read, UtilService.CalculatePercent(this.ContainerPart.LocalContentLength, this.ContainerPart.RemoteContentLength), estimated, downloadSpeed);
                            }
                        }
                        else
                        {
                            // The server closed the connection before the part was complete.
                            throw new EndOfStreamException();
                        }
                    }
                    webResponse.Close();
                    fileStream.Flush();
                    fileStream.Close();

                    if (this.ContainerPart.LocalContentLength == this.ContainerPart.RemoteContentLength)
                    {
                        // A part paused on its last bytes completes when it is resumed.
                        if (this.Active)
                        {
                            this._Complete();
                            this.Unfinished = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        if (webResponse != null) webResponse.Close();
                        if (fileStream != null) fileStream.Flush();
                        if (fileStream != null) fileStream.Close();
                    }
                    catch { /* We don't care about those exceptions */ }
                    if (!this.FirstConnected)
                    {
                        this.Unfinished = false;
                       
                        if (this.OnError != null)
                        {
                            this.OnError(ResourceService.GetString("FailedToConnect"), true, e, ContainerPart);
                        }
                    }
                    else if (this.Active && !(e is ThreadAbortException))
                    {
                        // A later failure is retried after 5 seconds, as the remote length is. A
                        // pause, or the abort that follows a completed part, ends the loop instead.
                        Tracking.writeErrorLog(e.Message);
                        TrackingService.Exception(e, "cdnConnectFail", "medium", this.ContainerPart.RemotePath);
                        Thread.Sleep(5000);
                    }
                }
            }
        }

        /// <summary>
        /// Only clears the flag: a read or a wait already in progress finishes first, and a later
        /// Download call resumes from LocalContentLength.
        /// </summary>
        public void Pause()
        {
            this.Active = false;
        }

        private void _Complete()
        {
            if (this.OnComplete != null)
            {
                this.OnComplete(this.ContainerPart);
            }
        }

    }
}
