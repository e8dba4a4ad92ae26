using System.Threading;

namespace BrivoTra.Classes.XMLObjects
{
    /// <summary>
    /// One downloadable file of the client container: a GA archive part or a plain file.
    /// </summary>
    public class XO_ContainerPart
    {
        public string RemotePath;
        /// <summary>
        /// The last segment of the part's URL, e.g. "data_03.ga" or "setup.exe".
        /// </summary>
        public string Filename;
        /// <summary>
        /// The part's place in archive order.
        /// </summary>
        public int Offset;
        public string Prefix;
        /// <summary>
        /// The folder under the install path that a plain file is moved into.
        /// </summary>
        public string nPath;
        public bool shallKeepAfterExtract;

        public bool AlreadyExtracted;
        public string LocalPath;
        public long LocalContentLength;
        public long RemoteContentLength;
        public Thread DownloadThread;
        public ResumableDownloader Downloader;

        public XO_ContainerPart(string PartURL, string Offset, string prefix, string sPath, bool keepAfterExtract)
        {
            this.RemotePath = PartURL;
            this.Filename = PartURL.Substring(PartURL.LastIndexOf('/') + 1);
            this.Offset = int.Parse(Offset);
            this.Prefix = prefix;
            this.nPath = sPath;
            this.shallKeepAfterExtract = keepAfterExtract;
        }
    }
}
