using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace BrivoTra.Services
{
    /// <summary>
    /// Helpers of the services: the command line, disk space, percentages, system information and
    /// hashing. Hardware values are queried once through WMI and kept.
    /// </summary>
    public static class UtilService
    {
        private static string GPU;
        private static string CPU;
        private static string RAM;
        private static string UUID;

        /// <summary>
        /// True when the downloader was started from the resume shortcut.
        /// </summary>
        internal static bool IsResume()
        {
            return Environment.GetCommandLineArgs().Contains("/resume");
        }

        /// <summary>
        /// The bytes of the parts to download plus the size of the installed client.
        /// </summary>
        internal static ulong CalculateNeededSpace()
        {
            return (ulong)(StateService.TotalBytesNeedToDownload + StateService.ClientContainer.ClientInstallSize);
        }

        /// <summary>
        /// The free bytes of the drive that holds the path; the path itself need not exist.
        /// </summary>
        internal static ulong GetFreeSpaceOfPathInBytes(string path)
        {
            return (ulong)new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
        }

        internal static void CreateDirectoryRecursively(string path)
        {
            Directory.CreateDirectory(path);
        }

        internal static int CalculatePercent(long value, long total)
        {
            return (int)(value * 100 / total);
        }

        /// <summary>
        /// The length of the file at the path, 0 when there is no file.
        /// </summary>
        internal static long GetLocalContentLength(string path)
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }

        /// <summary>
        /// The next download percentage to be tracked: the next multiple of the tracking step above
        /// the given one, e.g. 30 for 25 with a step of 10.
        /// </summary>
        internal static int GetNextDownloadProgress(int percent)
        {
            return (percent / StateService.TrackingDownloadProgress + 1) * StateService.TrackingDownloadProgress;
        }

        /// <summary>
        /// The next count of extracted files to be tracked, as GetNextDownloadProgress.
        /// </summary>
        internal static int GetNextInstallProgress(int filecount)
        {
            return (filecount / StateService.TrackingInstallProgress + 1) * StateService.TrackingInstallProgress;
        }

        /// <summary>
        /// The two-letter code of the user interface language, e.g. "en" or "de".
        /// </summary>
        internal static string GetCountryCode()
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// The system's name, its version, "32" or "64", and its full version string.
        /// </summary>
        internal static string[] GetOSVersions()
        {
            OperatingSystem os = Environment.OSVersion;
            return new string[]
            {
                QueryWMI("Win32_OperatingSystem", "Caption"),
                os.Version.Major + "." + os.Version.Minor,
                Environment.Is64BitOperatingSystem ? "64" : "32",
                os.VersionString
            };
        }

        internal static string GetGPU()
        {
            if (GPU == null) GPU = QueryWMI("Win32_VideoController", "Name");
            return GPU;
        }

        internal static string GetCPU()
        {
            if (CPU == null) CPU = QueryWMI("Win32_Processor", "Name");
            return CPU;
        }

        /// <summary>
        /// The physical memory in bytes.
        /// </summary>
        internal static string GetRAM()
        {
            if (RAM == null) RAM = QueryWMI("Win32_ComputerSystem", "TotalPhysicalMemory");
            return RAM;
        }

        internal static string GetUUID()
        {
            if (UUID == null) UUID = QueryWMI("Win32_ComputerSystemProduct", "UUID");
            return UUID;
        }

        /// <summary>
        /// An id of this machine: the MD5 of its UUID and its processor's name.
        /// </summary>
        internal static string GenerateHWID()
        {
            return MD5(GetUUID() + GetCPU());
        }

        /// <summary>
        /// The MD5 of the text's UTF-8 bytes, in lowercase hex.
        /// </summary>
        internal static string MD5(string text)
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Reads "left,top,right,bottom" (or one or two values) as a Thickness, whatever the culture.
        /// </summary>
        internal static Thickness ConvertToThickness(string value)
        {
            return (Thickness)new ThicknessConverter().ConvertFromInvariantString(value);
        }

        /// <summary>
        /// The folder the start menu shortcuts go into: StartMenu\AppPublisher\GameName.
        /// </summary>
        internal static string GetStartMenuSubFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), StateService.AppPublisher, StateService.GameName);
        }

        /// <summary>
        /// The property of the first instance of a WMI class, or "" when it can't be read.
        /// </summary>
        private static string QueryWMI(string className, string property)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        return Convert.ToString(item[property], CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception e)
            {
                // Not sent to tracking: every tracking call asks for the hardware id.
                Tracking.writeErrorLog(e.Message);
            }
            return "";
        }
    }
}
