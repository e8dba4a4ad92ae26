using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Ionic.Zip;
using BrivoTra.Classes;
using BrivoTra.Classes.DXCache;
using BrivoTra.Classes.XMLObjects;
using System.IO;
using System.Runtime.CompilerServices;

namespace BrivoTra.Services
{
    /// <summary>
    /// All state is static and shared between the UI thread and the per-part download threads. The
    /// counters and the Completed list are never reset, so the service supports one download run
    /// per process.
    /// </summary>
    public static class DownloadService
    {
        internal static bool IsDownloading = false;
        internal static bool IsExtracting = false;
        private static DateTime DownloadStarted;
        private static TimeSpan ElapsedTime;
        private static TimeSpan EstimatedTime;
        private static List<GASystem> GAInstances = new List<GASystem>(32);
        private static double DownloadSpeed = 0;
        private static int CompletedParts = 0;
        private static int AFileCount = 0;
        private static int AFilesExtracted = 0;
        private static int AExtractPercent = 0;
        private static long ActualNeededBytes = 0;
        private static long ActualDownloadedBytes = 0;
        private static long AExtratedSize = 0;
        private static int AllFilesTogether = 0;
        private static List<XO_ContainerPart> OrderedContainerParts = new List<XO_ContainerPart>();
        private static List<XO_ContainerPart> ToDownloadContainerParts = new List<XO_ContainerPart>();
        /// <summary>
        /// A value of -1 means Start has not run yet. Downloader_OnComplete only decrements the
        /// counter after Start has set it to 0.
        /// </summary>
        private static int CurrentDownloadThreads = -1;
        private static int numFiles = 0;
        private static int numBoxes = 0;
        private static List<string> Completed = new List<string>();

        /// <summary>
        /// Prepare the download
        /// </summary>
        /// <param name="FromResume"></param>
        public static void Init(Boolean FromResume = false)
        {
            // Totals are rebuilt from the local files, so a resumed install counts bytes already
            // on disk as downloaded.
            CollectContentLengths(true);
            StateService.RemainingBytesToDownload = StateService.TotalBytesNeedToDownload;
            // Bytes still to fetch. Example: 500 MB total with 200 MB already on disk gives 300
            // MB.
            ActualNeededBytes = StateService.TotalBytesNeedToDownload - StateService.DownloadedBytes;
        }

        /// <summary>
        /// Show an download error
        /// </summary>
        internal static void ShowError()
        {
            StateService.MainWindow.ShowError();
        }

        /// <summary>
        /// Show the given error text
        /// </summary>
        /// <param name="sErrorMsg"></param>
        internal static void ShowCustomError(string sErrorMsg)
        {
            StateService.MainWindow.ShowCustomError(sErrorMsg, true);
        }

        /// <summary>
        /// Start the download process. Synchronized with Downloader_OnComplete, so a part that
        /// completes meanwhile waits until every slot has taken its part.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void Start()
        {
            DownloadStarted = DateTime.Now;

            // ensure the client path exists
            UtilService.CreateDirectoryRecursively(StateService.LocalInstallPath);

            // send the download start event
            if (StateService.TrackingEnabled)
                TrackingService.DownloadStart();

            IsDownloading = true;

            // order container parts
            OrderedContainerParts = new List<XO_ContainerPart>(ResourceService.ClientContainerParts);
            // Sorting by Offset queues the parts in archive order.
            OrderedContainerParts.Sort((a, b) => { return a.Offset.CompareTo(b.Offset); });
            
            // scan ordered containers
            foreach (XO_ContainerPart part in OrderedContainerParts)
            {
                // Skip the part if we have the extracted file!
                if (!part.AlreadyExtracted)
                {
                    // A non-".ga" part whose file already exists under its nPath folder counts as
                    // complete without any length check.
                    if (part.Filename.Contains(".ga") == false)
                    {
                        string path = part.nPath.TrimEnd('\\');
                        if (File.Exists(StateService.LocalInstallPath + System.IO.Path.DirectorySeparatorChar + path + System.IO.Path.DirectorySeparatorChar + part.Filename))
                        {
                            Downloader_OnComplete(part);
                            continue;
                        }
                    }

                    // Equal local and remote lengths mark a part as complete. Partial files are
                    // queued so the resumable downloader can continue them.
                    if (part.LocalContentLength == part.RemoteContentLength)
                        Downloader_OnComplete(part);
                    else
                        ToDownloadContainerParts.Add(part);
                }
            }

            CurrentDownloadThreads = 0;
            // Up to MaxDownloadThreads parts start at once. The counter grows for every slot, even
            // when the queue is already empty.
            for (int i = 0; i < StateService.MaxDownloadThreads; i++)
            {
                CurrentDownloadThreads++;

                if (ToDownloadContainerParts.Count > 0)
                {
                    XO_ContainerPart oPart = ToDownloadContainerParts[0];
                    ToDownloadContainerParts.Remove(oPart);
                    // Each queued part gets its own thread; NextDownloadThread refills a slot when
                    // a part finishes.
                    SetupDownloader(oPart);
                }
            }
        }

        /// <summary>
        /// Prepare the extractor
        /// </summary>
        private static void SetupExtractor(XO_ContainerBox bbox)
        {            
            _SetupExtractor(bbox);
            IsExtracting = true;
        }

        /// <summary>
        /// Extract the given box
        /// </summary>
        /// <param name="bBox"></param>
        private static void _SetupExtractor(XO_ContainerBox bBox)
        {            
            GASystem.Instance.ExtractArchive(bBox);
        }

        /// <summary>
        /// Called on extractor stop
        /// </summary>
        internal static void ExtractionStopped()
        {
            if (StateService.TrackingEnabled)
                TrackingService.ExtractStop(AFilesExtracted, AExtratedSize, true);
        }

        /// <summary>
        /// Caled on download stopp
        /// </summary>
        internal static void DownloadStopped()
        {
            if (StateService.TrackingEnabled)
                TrackingService.DownloadStop();
        }

        /// <summary>
        /// Called when an box is done with extracting
        /// </summary>
        private static void Gas_OnExtractedComplete()
        {
            numBoxes++;

            // Extraction counts as finished once one completion has been reported for each entry
            // in ClientContainerBoxes.
            if (numBoxes == ResourceService.ClientContainerBoxes.Count)
            {
                DownloadService.ExtractionStopped();
                IsExtracting = false;
                StateService.MainWindow.OnExtractComplete();
            }
        }

        /// <summary>
        /// Called when an file was extracted
        /// </summary>
        /// <param name="file">filename</param>
        /// <param name="filesize">filesize in bytes</param>
        private static void Gas_OnFileExtracted(string file, int filesize)
        {
            AFilesExtracted++;
            AExtratedSize += filesize;
            // The percentage is files extracted out of AllFilesTogether, which is set when
            // decompression starts.
            AExtractPercent = UtilService.CalculatePercent(AFilesExtracted, AllFilesTogether);
            StateService.MainWindow.OnFileExtracted(file, AExtractPercent);

            if (StateService.TrackingEnabled)
                TrackingService.ExtractProgress(AFilesExtracted, filesize);
        }

        /// <summary>
        /// Started an setupdownloader thread
        /// </summary>
        /// <param name="part"></param>
        private static void SetupDownloader(XO_ContainerPart part)
        {
            part.DownloadThread = new Thread(() => { _SetupDownloader(part); });
            part.DownloadThread.Start();
        }

        /// <summary>
        /// Setup an downloader thread
        /// </summary>
        /// <param name="part"></param>
        private static void _SetupDownloader(XO_ContainerPart part)
        {
            part.Downloader = new ResumableDownloader(part);
            part.Downloader.OnProgress += Downloader_OnProgress;
            part.Downloader.OnComplete += Downloader_OnComplete;
            part.Downloader.OnError += Downloader_OnError;
            part.Downloader.Download();
        }

        /// <summary>
        /// Called on downloaderError
        /// </summary>
        /// <param name="Error"></param>
        /// <param name="Fatal"></param>
        static void Downloader_OnError(string Error, bool Fatal, Exception error, XO_ContainerPart part)
        {
            if (StateService.TrackingEnabled)
                TrackingService.DownloadError(error, part);

            StateService.MainWindow.OnDownloadError(Error, Fatal);
        }

        /// <summary>
        /// Called on conentComplete. The download threads call it one at a time, so no count is
        /// lost and no queued part is taken twice.
        /// </summary>
        /// <param name="Part"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void Downloader_OnComplete(XO_ContainerPart Part)
        {
            // Keying on the filename turns repeated completions into no-ops, whether from the
            // existing-file check in Start or from the downloader event. This keeps CompletedParts
            // at one count per part.
            if (Completed.Contains(Part.Filename))
                return;

            Completed.Add(Part.Filename);
            CompletedParts++;

            if (CurrentDownloadThreads != -1)
                CurrentDownloadThreads--;

            // if all done -> NEXT!
            if (CompletedParts == ResourceService.ClientContainerParts.Count)
            {
                IsDownloading = false;
                StateService.MainWindow.OnAllDownloadsComplete();

                // report that download is complete
                if (StateService.TrackingEnabled)
                    TrackingService.DownloadComplete();

                long allFileSizesTogether = 0;
                // The decompressor works on the whole install folder and loads the archive of the
                // first ".ga" part, since a plain file that finished last has none.
                XO_ContainerPart archivePart = ResourceService.ClientContainerParts.Find(p => p.Filename.Contains(".ga")) ?? Part;
                DotNetZip_UnzipDirectory decompressor;
                try
                {
                    decompressor = new DotNetZip_UnzipDirectory(StateService.LocalInstallPath + System.IO.Path.DirectorySeparatorChar, archivePart.Prefix);
                }
                catch (Exception e)
                {
                    // A damaged index can't be extracted, so the downloader reports it and quits.
                    Tracking.writeErrorLog(e.Message);
                    TrackingService.Exception(e, "readIndex", "critical", archivePart.Prefix);
                    ShowCustomError(ResourceService.GetString("CorruptDownload"));
                    return;
                }
                numFiles = decompressor.GetFilesNumInClient();

                AllFilesTogether = numFiles;

                StateService.MainWindow.OnFileExtractStart(numFiles);

                if (StateService.TrackingEnabled)
                    TrackingService.ExtractStart(numFiles, allFileSizesTogether);
                decompressor.OnFileExtracted += new DotNetZip_UnzipDirectory.ExtractedFile(Gas_OnFileExtracted);
                decompressor.OnExtractedComplete += new DotNetZip_UnzipDirectory.ExtractedComplete(Gas_OnExtractedComplete);
                decompressor.StartDecompression();
            }
            else if (CurrentDownloadThreads != -1)
            {
                // Parts found complete during Start's scan leave the queue to Start's slots.
                NextDownloadThread();
            }

            try
            {
                // Parts completed during Start have no thread. The empty catch swallows the
                // resulting exception for them.
                Part.DownloadThread.Abort();
                Part.DownloadThread = null;
            }
            catch { }
        }

        /// <summary>
        /// Start the downloading for the next element in the downloadstack (left container part)
        /// </summary>
        private static void NextDownloadThread()
        {
            // start next download
            if (ToDownloadContainerParts.Count > 0)
            {
                CurrentDownloadThreads++;
                XO_ContainerPart part = ToDownloadContainerParts[0];
                ToDownloadContainerParts.Remove(part);
                SetupDownloader(part);
            }
        }

        /// <summary>
        /// Called on downloaderProgress
        /// </summary>
        /// <param name="Part"></param>
        /// <param name="Downloaded"></param>
        /// <param name="Percent"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        static void Downloader_OnProgress(XO_ContainerPart Part, long Downloaded, int Percent, TimeSpan Timespan, double Speed)
        {
            // increase downloaded value
            StateService.DownloadedBytes += Downloaded;
            // Downloaded is the increment since the last callback, so it is added to the running
            // totals.
            StateService.RemainingBytesToDownload -= Downloaded;

            ActualNeededBytes = StateService.TotalBytesNeedToDownload - StateService.DownloadedBytes;
            ActualDownloadedBytes += Downloaded;

            ElapsedTime = DateTime.Now - DownloadStarted;
            // The estimate is remaining bytes divided by the average rate since Start. Example:
            // 300 MB left at an average of 2 MB/s gives 150 s.
            EstimatedTime = TimeSpan.FromSeconds(ActualNeededBytes / ( ActualDownloadedBytes / ElapsedTime.TotalSeconds));

            // calculate percent overall
            int percent = UtilService.CalculatePercent(StateService.DownloadedBytes, StateService.TotalBytesNeedToDownload);

            // Speed in MiB/s excludes bytes that were on disk before start. Example: 60 MiB
            // fetched in 30 s gives 2.
            DownloadSpeed = ((StateService.DownloadedBytes - StateService.AlreadyDownloadedBytes) / ElapsedTime.TotalSeconds) / 1024 / 1024;
            StateService.MainWindow.OnDownloadProgress(percent, EstimatedTime, DownloadSpeed);

            if (StateService.TrackingEnabled)
                TrackingService.DownloadProgress(percent, DownloadSpeed, Part.LocalPath);
        }

        /// <summary>
        /// Pause all downloads
        /// </summary>
        internal static void Pause()
        {
            foreach (XO_ContainerPart oPart in ResourceService.ClientContainerParts)
            {
                if (oPart.Downloader != null)
                    oPart.Downloader.Pause();

                // Pausing aborts each part's thread. Resume later starts the existing downloader
                // on a new thread.
                try { oPart.DownloadThread.Abort(); }
                catch { }
            }
        }

        /// <summary>
        /// Resume all downloads
        /// </summary>
        internal static void Resume()
        {
            foreach (XO_ContainerPart oPart in ResourceService.ClientContainerParts)
            {
                if (oPart.Downloader != null && !Completed.Contains(oPart.Filename))
                {
                    oPart.DownloadThread = new Thread(oPart.Downloader.Download);
                    oPart.DownloadThread.Start();
                }
            }
        }

        /// <summary>
        /// Collect data lengths
        /// </summary>
        public static void CollectContentLengths(Boolean getlocal = true)
        {
            // The totals are zeroed before summing, so calling this again does not double them.
            StateService.TotalRemoteContainerLength = 0;
            StateService.TotalBytesNeedToDownload = 0;
            StateService.DownloadedBytes = 0;

            foreach (XO_ContainerPart part in ResourceService.ClientContainerParts)
            {
                if (!part.AlreadyExtracted)
                {
                    // The local path is the install root plus the filename, without the part's
                    // nPath folder.
                    part.LocalPath = StateService.LocalInstallPath + "\\" + part.Filename;
                    // This makes one HEAD request per part, each with up to 10 attempts.
                    part.RemoteContentLength = DownloadService.GetRemoteContentLength(part);
                    StateService.TotalRemoteContainerLength += part.RemoteContentLength;

                    if (StateService.LocalInstallPath != null)
                    {
                        part.LocalContentLength = UtilService.GetLocalContentLength(part.LocalPath);

                        // the remote length is used, so the progress does not jump to 100 on startup
                        StateService.TotalBytesNeedToDownload += part.RemoteContentLength;

                        if (getlocal)
                        {
                            StateService.DownloadedBytes += part.LocalContentLength;
                            StateService.AlreadyDownloadedBytes += part.LocalContentLength;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the containerpart remote lenght
        /// </summary>
        /// <param name="part"></param>
        /// <returns></returns>
        internal static long GetRemoteContentLength(XO_ContainerPart part)
        {
            // Ten attempts with a 10 s timeout each can block a single part for about 100 s.
            int MaxTry = 10;

            for (int i = 0; i < MaxTry; i++)
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(part.RemotePath);
                    req.Method = "HEAD";
                    // A null proxy bypasses the system proxy settings.
                    req.Proxy = null;
                    req.Timeout = 10000;

                    using (WebResponse response = req.GetResponse())
                    {
                        // HttpWebResponse reports -1 when the server sends no Content-Length
                        // header.
                        return response.ContentLength;
                    }
                }
                catch (Exception x)
                {
                    TrackingService.Exception(x, "cdnConnectFail", "medium", part.RemotePath);
                    
                    if (i == (MaxTry - 1))
                        TrackingService.Exception(x, "cdnConnectCompleteFail", "critical", part.RemotePath);
                }
            }

            // Show error - cdn url couldn't get
            ShowError();

            // After all attempts fail, the error is shown and 0 is returned, so this part adds
            // nothing to the totals.
            return 0; // couln't get lenght !?
        }
    }
}
