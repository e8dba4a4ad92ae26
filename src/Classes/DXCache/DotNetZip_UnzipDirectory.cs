using BrivoTra.Classes.XMLObjects;
using BrivoTra.Services;

namespace BrivoTra.Classes.DXCache
{
    /// <summary>
    /// Extracts the downloaded client containers in the install folder through GASystem and relays
    /// its events.
    /// </summary>
    public class DotNetZip_UnzipDirectory
    {
        private GASystem _gas;

        public delegate void ExtractedFile(string file, int filesize);
        public event ExtractedFile OnFileExtracted;

        public delegate void ExtractedComplete();
        public event ExtractedComplete OnExtractedComplete;

        public DotNetZip_UnzipDirectory(string path, string prefix)
        {
            _gas = new GASystem(path, prefix);
            _gas.OnFileExtracted += (file, filesize) =>
            {
                if (OnFileExtracted != null)
                {
                    OnFileExtracted(file, filesize);
                }
            };
            _gas.OnExtractedComplete += () =>
            {
                if (OnExtractedComplete != null)
                {
                    OnExtractedComplete();
                }
            };
        }

        /// <summary>
        /// The number of files in the loaded archive's index; 0 when none was loaded.
        /// </summary>
        public int GetFilesNumInClient()
        {
            return _gas.FileCount;
        }

        /// <summary>
        /// Extracts every container box in turn, on the calling thread.
        /// </summary>
        public void StartDecompression()
        {
            foreach (XO_ContainerBox box in ResourceService.ClientContainerBoxes)
            {
                _gas.ExtractArchive(box);
            }
        }
    }
}
