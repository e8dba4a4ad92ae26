/*
 * Adds the installed application to Windows' uninstall list and leaves files that an uninstaller
 * uses in the install folder. It records the uninstaller path in StateService.FilePaths and checks
 * that the machine-wide Uninstall key exists. It then writes display and uninstall values through
 * RegistryService, copies the running assembly into the install folder and appends a line to
 * uninst.info. Only a missing Uninstall key throws. The registry-and-copy step and the info-file
 * step catch and report their own failures, so the second step still runs when the first fails.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;


namespace BrivoTra.Services
{
    class UninstallService
    {
        public static void CreateUninstallerSystemEntries(MainWindow mainWindow)
        {
            // The path is relative to HKEY_LOCAL_MACHINE, and opening it for writing needs
            // administrative rights.
            string root = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            string localUninstallerPath = Path.Combine(StateService.LocalInstallPath, StateService.CreateUninstallShortcutTarget);
            // This runs before any registry work, so the path is recorded even if later steps
            // fail.
            StateService.FilePaths.Add(localUninstallerPath);

            // The handle is used only to confirm that the key exists. The values themselves are
            // written through RegistryService.UninstallRootKey.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root, true))
            {
                if (key == null)
                {
                    // This exception is not caught here and leaves the method, carrying a
                    // localized message.
                    throw new Exception(ResourceService.GetString("UninstallRegKeyNotFound"));
                }

                try
                {
                    Assembly thisAssembly = mainWindow.GetType().Assembly;

                    // The copy of the running assembly keeps its own file name but sits directly
                    // in the install folder.
                    string localAssemblyPath = Path.Combine(StateService.LocalInstallPath, System.IO.Path.GetFileName(thisAssembly.CodeBase));

                    string uninstallerIcon = StateService.AppDisplayIcon;
                    // An empty display icon falls back to the main shortcut target inside the
                    // install folder.
                    if (uninstallerIcon.Equals(""))
                    {
                        uninstallerIcon = Path.Combine(StateService.LocalInstallPath, StateService.CreateShortcutTarget);
                    }

                    // The arguments are appended to the file name before Path.Combine, so the
                    // result reads "<install folder>\<uninstaller> /gk <GameKey> /duid
                    // <RandDUID>".
                    string uninstCmdString = Path.Combine(StateService.LocalInstallPath, StateService.CreateUninstallShortcutTarget + " /gk " + StateService.GameKey + " /duid " + StateService.RandDUID);

                    // InstallDate uses the local clock in yyyyMMdd form.
                    List<KeyValuePair<string, string>> sCollection = new List<KeyValuePair<string, string>>()
                    {
                        new KeyValuePair<string, string>("DisplayName", StateService.GameName),
                        new KeyValuePair<string, string>("ApplicationVersion", StateService.AppVersion),
                        new KeyValuePair<string, string>("Publisher", StateService.AppPublisher),
                        new KeyValuePair<string, string>("DisplayIcon", uninstallerIcon),
                        new KeyValuePair<string, string>("DisplayVersion", StateService.AppVersion.ToString()),
                        new KeyValuePair<string, string>("URLInfoAbout", StateService.AppPublisherUrl),
                        new KeyValuePair<string, string>("InstallDate", DateTime.Now.ToString("yyyyMMdd")),
                        new KeyValuePair<string, string>("UninstallString", uninstCmdString),
                        new KeyValuePair<string, string>("LocalInstallPath", StateService.LocalInstallPath)
                    };
                    RegistryService.SetKeyValues(RegistryService.UninstallRootKey, sCollection);

                    string assemblyPath = thisAssembly.CodeBase.Substring(8).Replace("/", "\\");
                    // An existing copy is left in place, since File.Copy without overwrite would
                    // throw on it.
                    if (!System.IO.File.Exists(localAssemblyPath))
                    {
                        System.IO.File.Copy(assemblyPath, localAssemblyPath);
                    }

                }
                catch (Exception e)
                {
                    Tracking.writeErrorLog(e.Message);
                    Tracking.writeErrorLog(e.Source);
                    Tracking.writeErrorLog(e.StackTrace);
                    TrackingService.Exception(e, "createRegistryKey", "low", "");
                }
                try
                {
                    // The file is opened for appending, so each run adds another
                    // "GameKey|RandDUID" line.
                    System.IO.StreamWriter file = new System.IO.StreamWriter(StateService.LocalInstallPath + Path.DirectorySeparatorChar + "uninst.info", true);
                    file.WriteLine(StateService.GameKey + "|" + StateService.RandDUID);
                    file.Close();
                }
                catch (Exception e)
                {
                    Tracking.writeErrorLog(e.Message);
                    Tracking.writeErrorLog(e.Source);
                    Tracking.writeErrorLog(e.StackTrace);
                    TrackingService.Exception(e, "createUninstallerConfigFile", "low", "");
                }
            }
        }
    }
}
