/*
 * Works out a default install folder and checks that a chosen folder has room for the install.
 * GetDefaultPath builds a path from StateService values and turns it into an absolute path in one
 * of three ways. ValidatePath collects content lengths before comparing the needed bytes with the
 * free bytes.
 */
using System;
using System.IO;
using System.Linq;

namespace BrivoTra.Services
{
    class PathSelectorServive
    {
        public static string GetDefaultPath()
        {
            // When no parent path is set, the default path is used on its own.
            var installPath = StateService.DefaultInstallParentPath != null ? Path.Combine(StateService.DefaultInstallParentPath, StateService.DefaultInstallPath) : StateService.DefaultInstallPath;

            // A leading backslash is rooted without a drive letter, so the system drive is put in
            // front. For example, "\Games\X" with a system folder of C:\Windows gives "C:" +
            // "\Games\X".
            if (installPath.StartsWith("\\"))
            {
                return Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\') + installPath;
            }

            // A drive letter followed by ":\" marks an absolute path, which is returned unchanged.
            if (installPath.Contains(":\\"))
            {
                return installPath;
            }

            // Any other path is treated as relative and placed in a publisher folder under the
            // 32-bit Program Files folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\" + StateService.AppPublisher + "\\" + installPath;
        }

        public static bool ValidatePath(string sPath)
        {
            if (sPath == null || sPath.Equals("")) return false;
            try
            {
                // Runs before CalculateNeededSpace, so the total is computed after the content
                // lengths are collected.
                DownloadService.CollectContentLengths(false);
                ulong bytesNeeded = UtilService.CalculateNeededSpace();
                ulong bytesAvailable = UtilService.GetFreeSpaceOfPathInBytes(sPath);

                // Equal amounts count as enough space.
                if (bytesNeeded > bytesAvailable)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any failure, such as reading free space for a bad path, is logged and reported,
                // and the path is treated as invalid.
                Tracking.writeErrorLog(e.Message);
                Tracking.writeErrorLog(e.Source);
                Tracking.writeErrorLog(e.StackTrace);
                TrackingService.Exception(e, "installPathValidationFail", "low", "");
                return false;
            }
        }
    }
}
