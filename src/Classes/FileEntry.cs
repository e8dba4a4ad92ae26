using System.Runtime.InteropServices;

namespace BrivoTra.Classes
{
    /// <summary>
    /// The front of one 296-byte record of a GA index; the record's last 16 bytes are not read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct FileEntry
    {
        /// <summary>
        /// The entry's path inside the archive, its segments separated by backslashes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string filePath;
        public int storeinfo;
        public int volume;
        public int offset;
        public int compressedsize;
        public int realsize;
    }

    /// <summary>
    /// How an entry's data is stored in its volume: as it is, or as zlib data.
    /// </summary>
    public enum StoreInfo
    {
        STORED,
        COMPRESSED
    }
}
