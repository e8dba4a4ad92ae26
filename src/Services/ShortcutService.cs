/*
 * Creates desktop and Start Menu shortcuts for the installed game and its uninstaller, and deletes
 * the resume shortcut from the desktop. Each entry point reads its name and target from
 * StateService and returns early when either is an empty string or the .lnk file already exists.
 * It then joins the target onto LocalInstallPath and calls CreateShortCutWindowsAPI, which writes
 * the .lnk through the Windows Script Host COM object. The entry points catch every exception,
 * write it to the error log and report it to TrackingService at level "low", so shortcut failures
 * never stop the caller.
 */
using System;
using System.IO;
using System.Windows;

namespace BrivoTra.Services
{
    public static class ShortcutService
    {
        public static void CreateDesktopShortcut()
        {
            try
            {
                if (StateService.CreateShortcutName == "" || StateService.CreateShortcutTarget == "")
                {
                    return;
                }
                // This existence check keeps an existing desktop shortcut with the same name from
                // being overwritten.
                if (File.Exists(System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + StateService.CreateShortcutName + ".lnk")) return;
                // TrimEnd avoids a doubled separator: an install path "C:\Games\X\" with target
                // "Game.exe" becomes "C:\Games\X\Game.exe", and the same result comes from
                // "C:\Games\X".
                var _targetPath = StateService.LocalInstallPath.TrimEnd('\\') + "\\" + StateService.CreateShortcutTarget;
                CreateShortCutWindowsAPI(StateService.CreateShortcutName, _targetPath);
            }
            catch (Exception ex)
            {
                Tracking.writeErrorLog(ex.Message);
                Tracking.writeErrorLog(ex.Source);
                Tracking.writeErrorLog(ex.StackTrace);
                TrackingService.Exception(ex, "createShortcut", "low");
            }
        }

        internal static void CreateStartMenuShortcut()
        {
            try
            {
                if (StateService.CreateShortcutName == "" || StateService.CreateShortcutTarget == "")
                {
                    return;
                }
                // The existence check uses UtilService.GetStartMenuSubFolder, but
                // CreateShortCutWindowsAPI computes its own Start Menu folder from AppPublisher
                // and GameName. The two paths must agree for this check to find an existing
                // shortcut.
                if (File.Exists(Path.Combine(UtilService.GetStartMenuSubFolder(), StateService.CreateShortcutName + ".lnk"))) return;
                var _targetPath = StateService.LocalInstallPath.TrimEnd('\\') + "\\" + StateService.CreateShortcutTarget;
                Directory.CreateDirectory(UtilService.GetStartMenuSubFolder());
                CreateShortCutWindowsAPI(StateService.CreateShortcutName, _targetPath, "", "StartMenu");
            }
            catch (Exception ex)
            {
                Tracking.writeErrorLog(ex.Message);
                Tracking.writeErrorLog(ex.Source);
                Tracking.writeErrorLog(ex.StackTrace);
                TrackingService.Exception(ex, "createShortcut", "low");
            }
        }

        public static void CreateUninstallStartMenuShortcut()
        {
            try
            {
                if (StateService.CreateUninstallShortcutName == "" || StateService.CreateUninstallShortcutTarget == "")
                {
                    return;
                }
                string uninstallShortcutName = StateService.CreateUninstallShortcutName;
                // The comparison is made against the value just copied from the same field, so it
                // always holds. The name always gets the game name and a space in front, for
                // example "uninstall" becomes "<GameName> uninstall".
                if (uninstallShortcutName.Equals(StateService.CreateUninstallShortcutName))
                {
                    uninstallShortcutName = StateService.GameName + " " + uninstallShortcutName;
                }
                if (File.Exists(Path.Combine(UtilService.GetStartMenuSubFolder(), uninstallShortcutName + ".lnk"))) return;
                var _targetPath = StateService.LocalInstallPath.TrimEnd('\\') + "\\" + StateService.CreateUninstallShortcutTarget;
                Directory.CreateDirectory(UtilService.GetStartMenuSubFolder());
                CreateShortCutWindowsAPI(uninstallShortcutName, _targetPath, "", "StartMenu");
            }
            catch (Exception ex)
            {
                Tracking.writeErrorLog(ex.Message);
                Tracking.writeErrorLog(ex.Source);
                Tracking.writeErrorLog(ex.StackTrace);
                TrackingService.Exception(ex, "createRegistryKey", "low");
            }
        }

        public static void DeleteResumeDesktopShortcut()
        {
            try
            {
                // File.Delete raises no error when the file does not exist, so the catch only
                // handles failures such as denied access or a bad path.
                System.IO.File.Delete(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) + "\\" + StateService.ResumeShortcutName + ".lnk");
            }
            catch (Exception ex)
            {
                Tracking.writeErrorLog(ex.Message);
                Tracking.writeErrorLog(ex.Source);
                Tracking.writeErrorLog(ex.StackTrace);
                TrackingService.Exception(ex, "deleteShortcut", "low");
            }
        }

        /// <summary>
        /// Unlike the entry points above, this method catches nothing, so COM or IO errors reach
        /// its caller. A location other than "Desktop" or "StartMenu" returns silently without
        /// creating a shortcut.
        /// </summary>
        public static void CreateShortCutWindowsAPI(string sShortCutDisplayName, string sTargetPath, string sArguments = "", string sShortcutLocation = "Desktop")
        {
            IWshRuntimeLibrary.WshShell wsh = new IWshRuntimeLibrary.WshShell();
            string _destinationPath = "";

            switch (sShortcutLocation)
            {
                case "Desktop":
                    _destinationPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\" + sShortCutDisplayName + ".lnk";
                    break;

                case "StartMenu":
                    // Start Menu shortcuts go into StartMenu\AppPublisher\GameName, and that
                    // folder is created when it is missing.
                    _destinationPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu), StateService.AppPublisher, StateService.GameName);

                    if (!Directory.Exists(_destinationPath))
                    {
                        Directory.CreateDirectory(_destinationPath);
                    }

                    _destinationPath = System.IO.Path.Combine(_destinationPath, sShortCutDisplayName + ".lnk");
                    break;

                default:
                    return;
            }
            Tracking.writeLog("creating icon in " + _destinationPath);
            // CreateShortcut only returns an object to configure; nothing is written to disk until
            // Save. The working directory is set to the install path so the target starts from
            // that folder.
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(_destinationPath);
            shortcut.Description = sShortCutDisplayName;
            shortcut.TargetPath = sTargetPath;
            shortcut.Arguments = sArguments;
            shortcut.WorkingDirectory = StateService.LocalInstallPath;
            shortcut.Save();
        }

        /// <summary>
        /// Deletes the whole folder recursively, including any other files in it, and does nothing
        /// when the folder is absent.
        /// </summary>
        public static void DeleteShortCutWindowsAPI(string shortcutFolder)
        {
            if (Directory.Exists(shortcutFolder))
            {
                Directory.Delete(shortcutFolder, true);
            }
        }
    }
}
