namespace BrivoTra.Classes
{
    /// <summary>
    /// One file of a GA archive, read from its index record.
    /// </summary>
    public class GAFile
    {
        public string Name;
        /// <summary>
        /// The folders above the file, joined with backslashes; empty for a file at the root.
        /// </summary>
        public string Path;
        public int RealSize;
        public int CompressedSize;
        public int Offset;
        public int VolumeIndex;
        public StoreInfo StoreInfo;

        public GAFile(FileEntry entry)
        {
            int split = entry.filePath.LastIndexOf('\\');
            Name = entry.filePath.Substring(split + 1);
            Path = split < 0 ? "" : entry.filePath.Substring(0, split);
            RealSize = entry.realsize;
            CompressedSize = entry.compressedsize;
            Offset = entry.offset;
            VolumeIndex = entry.volume;
            StoreInfo = (StoreInfo)entry.storeinfo;
        }
    }
}
