/*
 * Reads an archive split into volumes and unpacks it into the local install folder. Part 0 holds a
 * zlib-compressed index of file entries, and the later volumes hold the file data. The constructor
 * parses the index into a folder tree under _root and registers itself as the shared Instance.
 * ExtractArchive then either moves a single plain file into its target folder or walks the whole
 * tree, where ExtractFile finds each entry's volume and offset, checks its leading magic bytes and
 * writes the data stored or inflated. Progress and completion go out through OnFileExtracted and
 * OnExtractedComplete.
 */
using Ionic.Zlib;
using Ionic.Crc;
using BrivoTra.Classes.XMLObjects;
using BrivoTra.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace BrivoTra.Classes
{
    public class GASystem
    {
        /// <summary>
        /// Folder tree filled by the constructor from the index; ExtractArchive always starts its
        /// walk here, whatever part it is given.
        /// </summary>
        private GAFolder _root = new GAFolder("ROOT");
        private string _basePath = "";
        private string _prefix = "";

        private int _version;
        private int _filecount;
        private int _magic;
        private CRC32 _crc = new CRC32();

        /// <summary>
        /// Bytes that must open every entry's data at its offset in a volume; ExtractFile compares
        /// them before reading any payload.
        /// </summary>
        public static byte[] _fileMagic = new byte[] { 0x36, 0x31, 0x6F, 0x67 };
        public static int _folderVersion = 0x67616D9A;
        public static int _folderMagic = 0x67616D69;

        /// <summary>
        /// Sum of the uncompressed sizes of all index entries, added up while the index is read.
        /// </summary>
        public int realFilesSizes;


        /// <summary>
        /// Set by the first constructor call that passes the checks below; any later instance stays
        /// empty and unregistered.
        /// </summary>
        public static GASystem Instance;

        // Filesystem
        public GASystem(string BasePath, string Prefix)
        {
            if (Instance != null) return;
            // A prefix with an extension is refused: for "game.bin" the extension without its dot
            // is "bin", so the constructor returns before setting Instance, while "game" gets
            // through.
            if (!String.IsNullOrEmpty(Path.GetExtension(Prefix).Replace(".", ""))) return;
            Instance = this;

            _basePath = BasePath;
            _prefix = Prefix;

            // Part 0 is the index; for prefix "game" it is "game_00.ga". Without it the downloader
            // reports a corrupt download and exits the process.
            String fname = _prefix + "_00.ga";
            if (!File.Exists(Path.Combine(BasePath, fname)))
            {
                System.Windows.MessageBox.Show(ResourceService.GetString("CorruptDownload"));
                System.Windows.Application.Current.Shutdown();
                Environment.Exit(0);
                return;
            }

            // Open index file (part 0)
            FileStream fs = new FileStream(Path.Combine(BasePath, fname), FileMode.Open);
            BinaryReader br = new BinaryReader(fs);
            // The index file is closed whether or not it reads.
            try
            {
                _magic = br.ReadInt32();
                _version = br.ReadInt32();
                if (_magic != _folderMagic)
                    throw new Exception("Index-File " + fname + " is corrupt");
                if (_version != _folderVersion)
                    throw new Exception("Index-File " + fname + " have unsupported version " + _version.ToString());
                int unknown1 = br.ReadInt32();
                int unknown2 = br.ReadInt32();
                char[] unknown3 = br.ReadChars(139);
                int unknown4 = br.ReadInt32();
                int count = br.ReadInt32();
                _filecount = count;
                if (fs.Length < 18)
                    throw new Exception("File List File is EOF#1");
                // The index records start at byte 0xAB as one zlib stream, however many bytes the
                // header reads above consumed.
                fs.Position = 0xAB; //position of compressed file data in file list file
                ZlibStream zip = new ZlibStream(fs, CompressionMode.Decompress);
                // One record per entry, with the count taken from the header; with a count of 0
                // the tree stays empty.
                for (int i = 1; i <= count; i++)
                {
                    byte[] temp = new byte[0x168];
                    int cnt = 0;
                    do
                    {
                        // A zlib read can return fewer bytes than asked, so reading repeats until one
                        // whole record is in. A stream that ends first is refused.
                        int read = zip.Read(temp, cnt, 296 - cnt);
                        if (read == 0)
                            throw new Exception("File List File is EOF#2");
                        cnt += read;
                    } while (cnt < 296);
                    FileEntry fe = (FileEntry)ByteArrayToStruct(temp, 0, typeof(FileEntry));
                    // A path such as "data\maps\a.bin" walks through "data" and "maps" under the
                    // root and adds the file to "maps"; a path without a backslash adds the file
                    // to the root itself.
                    String[] path = fe.filePath.Split('\\');
                    GAFolder cur = _root;
                    for (int j = 0; j < path.Length - 1; j++)
                        cur = cur.CreateFolder(path[j]);

                    realFilesSizes += fe.realsize;
                    cur.AddFile(new GAFile(fe));
                }
            }
            finally
            {
                br.Close();
                fs.Close();
            }
        }
                
        public void ExtractArchive(XO_ContainerBox box)
        {
            // A box of one part whose prefix contains a dot names a plain file, not a .ga archive,
            // so it is moved into the part's nPath subfolder instead of being unpacked. If no part
            // has that filename, the archive branch below runs.
            if (box._Count == 1 && box._Prefix.Contains("."))
            {
                foreach (XO_ContainerPart prt in ResourceService.ClientContainerParts)
                {
                    if (prt.Filename == box._Prefix)
                    {
                        if (!string.IsNullOrEmpty(prt.nPath))
                        {
                            string extractfolder = prt.nPath.TrimEnd('\\'); 
                            // Trailing backslashes are trimmed from nPath, so nPath "bin\" and
                            // file "x.dll" move <install>\x.dll to <install>\bin\x.dll.
                            string newloc = StateService.LocalInstallPath + Path.DirectorySeparatorChar + extractfolder + Path.DirectorySeparatorChar + prt.Filename;
                            string oldloc = StateService.LocalInstallPath + Path.DirectorySeparatorChar + prt.Filename;

                            if (!Directory.Exists(Path.GetDirectoryName(newloc)))
                                UtilService.CreateDirectoryRecursively(Path.GetDirectoryName(newloc));

                            try
                            {
                                // File.Move throws when the destination exists, so an older copy
                                // at the target is removed first, but only while the source is
                                // still there to replace it.
                                if (File.Exists(oldloc) && File.Exists(newloc))
                                    File.Delete(newloc);

                                File.Move(oldloc, newloc);
                            }
                            catch (Exception e)
                            {
                                // The move is skipped and the box still completes.
                                Tracking.writeErrorLog(e.Message);
                                TrackingService.Exception(e, "moveFile", "medium", oldloc);
                            }
                        }

                        if (this.OnExtractedComplete != null)
                        {
                            this.OnExtractedComplete();
                        }
                        return;
                    }
                }
            }
            // Otherwise the first part whose Prefix matches the box is unpacked from the whole
            // tree; a box with no matching part returns without raising OnExtractedComplete.
            try
            {
                foreach (XO_ContainerPart prt in ResourceService.ClientContainerParts)
                {
                    if (prt.Prefix == box._Prefix)
                    {
                        ExtractFolder(_root, prt);

                        if(!prt.shallKeepAfterExtract)
                        foreach (string file in Directory.GetFiles(StateService.LocalInstallPath + Path.DirectorySeparatorChar, prt.Prefix + "_*.ga"))
                        {
                            // Deletion is repeated until the file is gone, so a volume held open
                            // elsewhere keeps this loop running until it is released.
                            while (File.Exists(file))
                            {
                                try
                                {
                                    File.Delete(file);
                                }
                                catch (Exception) { }
                            }
                        }

                        if (this.OnExtractedComplete != null)
                        {
                            this.OnExtractedComplete();
                        }
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // The box can't complete, so the download is reported as damaged and the
                // downloader quits.
                Tracking.writeErrorLog(e.Message);
                TrackingService.Exception(e, "extractArchive", "critical", box._Prefix);
                DownloadService.ShowCustomError(ResourceService.GetString("CorruptDownload"));
            }
        }

        // Extraction
        private void ExtractFolder(GAFolder folder, XO_ContainerPart part)
        {
            // Files of a folder are extracted before its subfolders, depth first; the part is
            // passed along only so that ExtractFile can key its error record by the part's
            // filename.
            for (int i = 0; i < folder.Files.Count; i++)
                ExtractFile(folder.Files[i], part.Filename);

            for (int i = 0; i < folder.Folders.Count; i++)
                ExtractFolder(folder.Folders[i], part);
        }
        /// <summary>
        /// The first component stands for the root and is skipped: "ROOT\data\maps" resolves to
        /// _root["data"]["maps"].
        /// </summary>
        public GAFolder GetFolderFromPath(String path)
        {
            String[] spath = path.Split('\\');
            GAFolder cur = _root;
            for (int i = 1; i < spath.Length; i++)
                cur = cur[spath[i]];
            return cur;
        }
        /// <summary>
        /// Inflates in_csize bytes of zlib data into out_data in one call, with room for at most
        /// in_size bytes. InitializeInflate must return 0 and Inflate with Finish must return 1,
        /// the zlib codes for success and stream end, so a stream that doesn't end within that room
        /// throws instead of giving a partial result.
        /// </summary>
        public static void DecompressInflate(byte[] in_data, int in_csize, int in_size, byte[] out_data)
        {
            ZlibCodec zc = new ZlibCodec()
            {
                InputBuffer = in_data,
                AvailableBytesIn = in_csize,
                TotalBytesIn = 0,
                OutputBuffer = out_data,
                AvailableBytesOut = in_size,
                TotalBytesOut = 0
            };

            int ret = zc.InitializeInflate();
            if (ret != 0)
                throw new Exception(String.Format("Error InflateInit - {0}", ret.ToString()));

            ret = zc.Inflate(FlushType.Finish);
            if (ret != 1)
                throw new Exception(String.Format("Error while Inflating File: {0}", ret.ToString()));

            zc.EndInflate();
        }

        public delegate void ExtractedComplete();
        public event ExtractedComplete OnExtractedComplete;

        public delegate void ExtractedFile(string file, int filesize);
        public event ExtractedFile OnFileExtracted;

        /// <summary>
        /// Part filenames whose IOException has already been reported, so each part is tracked at
        /// most once however many of its files fail.
        /// </summary>
        Dictionary<string, bool> ErrorList = new Dictionary<string, bool>();

        public void ExtractFile(GAFile file, string partname)
        {
            FileStream fs = null;
            FileStream gafs = null;
            try
            {
                // Volume 0 is the index, so data volumes count from 1: VolumeIndex 0 opens
                // "<prefix>_01.ga" and VolumeIndex 11 opens "<prefix>_12.ga".
                int fileId = file.VolumeIndex + 1;

                string OutputFile = Path.Combine(Path.Combine(StateService.LocalInstallPath, file.Path), file.Name);
                // Both the entry's folder and its final path must resolve inside the install
                // folder; a path that leads out, for example through "..", throws an IOException,
                // which the catch below records like a read failure.
                if (!IsInsideFolder(StateService.LocalInstallPath, Path.Combine(StateService.LocalInstallPath, file.Path)) ||
                    !IsInsideFolder(StateService.LocalInstallPath, OutputFile))
                    throw new IOException("Archive entry " + file.Name + " points outside the install folder");
                // The path is recorded before the existence check, so files already on disk are
                // listed too; those return here unchanged and without raising OnFileExtracted.
                StateService.FilePaths.Add(OutputFile);
                if (File.Exists(OutputFile)) return;

                gafs = new FileStream(Path.Combine(_basePath, _prefix + ((fileId <= 9) ? "_0" : "_") + fileId.ToString() + ".ga"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                if (file.Path != "")
                {
                    Directory.CreateDirectory(StateService.LocalInstallPath + Path.DirectorySeparatorChar + file.Path);
                }
                fs = new FileStream(OutputFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                if (gafs.CanSeek)
                    gafs.Position = file.Offset;
                // A mismatch throws a plain Exception, not an IOException, so it reaches
                // ExtractArchive and is reported there as a corrupt download.
                byte[] magic = new byte[_fileMagic.Length];
                ReadExact(ref gafs, ref magic, _fileMagic.Length);
                for (int i = 0; i < _fileMagic.Length; i++)
                    if (magic[i] != _fileMagic[i])
                        throw new Exception(); //Data Error!
                // Both buffers are sized from the index: CompressedSize bytes are read and
                // inflated into exactly RealSize bytes.
                if (file.StoreInfo == StoreInfo.COMPRESSED)
                {
                    byte[] cdata = new byte[file.CompressedSize];
                    byte[] data = new byte[file.RealSize];
                    ReadExact(ref gafs, ref cdata, file.CompressedSize);

                    DecompressInflate(cdata, file.CompressedSize, file.RealSize, data);

                    fs.Write(data, 0, file.RealSize);
                    fs.Flush();
                }
                else
                {
                    // A stored entry is copied as CompressedSize bytes, so for such entries that
                    // field holds the plain length.
                    CopyStream(gafs, fs, file.CompressedSize);
                    fs.Flush();
                }
            }
            catch(Exception e)
            {
                // A partly written file is removed, so that a later run extracts it again.
                if (fs != null)
                {
                    fs.Close();
                    File.Delete(fs.Name);
                }
                // Only an IOException is handled here; other exceptions reach the catch in
                // ExtractArchive.
                if (!(e is IOException))
                    throw;
                // EndOfStreamException from ReadExact or CopyStream is an IOException, so a
                // truncated volume ends up here and the rest of the box keeps extracting. The key
                // is added even when tracking is off.
                if (ErrorList.ContainsKey(partname) == false)
                {
                    if (StateService.TrackingEnabled == true && e != null)
                    {
                        TrackingService.ExtractError((IOException)e, partname, file.Name);
                    }
                    this.ErrorList.Add(partname, true);
                }
            }
            finally
            {
                if (fs != null) fs.Close();
                if (gafs != null) gafs.Close();
            }
            // Also raised after a handled IOException, with the entry's full size; it is called
            // without a null check, so a handler must be attached before extraction.
            OnFileExtracted(file.Name, file.RealSize);
        }

        /// <summary>
        /// Fills the first count bytes of buffer, looping because Read may return fewer; an early
        /// end throws EndOfStreamException. With count 0 the first Read returns 0, so the call
        /// throws as well.
        /// </summary>
        public void ReadExact(ref FileStream stream, ref byte[] buffer, int count)
        {
            int i = 0;
            do
            {
                int read = stream.Read(buffer, i, count - i);
                if (read == 0)
                    throw new EndOfStreamException();
                i += read;
            } while (i < count);
        }

        // Some Accessors
        public GAFolder Root { get { return _root; } }
        public int Version { get { return _version; } }
        public int FileCount { get { return _filecount; } }

        // Some Helper
        private static object ByteArrayToStruct(byte[] array, int offset, Type structType)
        {
            // If the structure is not sequential, throw an exception.
            if (structType.StructLayoutAttribute.Value != LayoutKind.Sequential)
            {
                throw new ArgumentException("structType is not a structure and not sequential.");
            }

            // The struct's unmanaged size decides how many bytes are taken from offset; any
            // further bytes in the array are ignored.
            int size = Marshal.SizeOf(structType);

            if (array.Length < offset + size)
            {
                throw new ArgumentException("Byte-Array has wrong size.");
            }

            byte[] tmp = new byte[size];
            Array.Copy(array, offset, tmp, 0, size);

            // The copy is pinned so that its address stays fixed while PtrToStructure builds the
            // object; the handle can be freed once the object exists.
            GCHandle handle = GCHandle.Alloc(tmp, GCHandleType.Pinned);
            object obj = Marshal.PtrToStructure(
                              handle.AddrOfPinnedObject(), structType);
            handle.Free();
            return obj;
        }

        /// <summary>
        /// Both paths are made absolute and end in a separator before the prefix test, so C:\Game\
        /// does not count as containing C:\GameX\a. The test ignores case, and an empty argument
        /// stands for the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(String.IsNullOrEmpty(path) ? "." : path);
            if (!full.EndsWith(Path.DirectorySeparatorChar.ToString()))
                full += Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies exactly count bytes in requests of up to 512, shrinking the last one: 1300 bytes
        /// are asked for as 512, 512 and 276. A short Read is allowed, but a source that ends early
        /// throws EndOfStreamException; a count of 0 copies nothing.
        /// </summary>
        private void CopyStream(Stream from, Stream to, int count)
        {
            int toread = count;
            int bsize = 512;
            byte[] buffer = new byte[bsize];
            while (toread > 0)
            {
                if (toread < bsize)
                    bsize = toread;
                int read = from.Read(buffer, 0, bsize);
                if (read == 0)
                    throw new EndOfStreamException();
                toread -= read;
                to.Write(buffer, 0, read);
                to.Flush();
            }
        }
    }
}
