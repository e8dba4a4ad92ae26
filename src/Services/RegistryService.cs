using BrivoTra.Classes.XMLObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoTra.Services
{
    /// <summary>
    /// All keys live under HKEY_LOCAL_MACHINE and are opened writable, which needs administrative
    /// rights.
    /// </summary>
    public static class RegistryService
    {
        internal static string SoftwareRootKey = "Software\\talmenia\\Downloader\\";
        internal static string UninstallRootKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        private static string InstallPath;

        /// <summary>
        /// Returns the LocalInstallPath of the game from the registry
        /// </summary>
        /// <returns></returns>
        internal static string GetInstallPath()
        {
            // The path is cached after the first non-null read, so later registry changes are not
            // seen in this process.
            if (InstallPath == null)
            {
                using (Microsoft.Win32.RegistryKey kRoot = GetRootKey(UninstallRootKey))
                {
                    InstallPath = (string)kRoot.GetValue("LocalInstallPath");
                }
            }

            return InstallPath;
        }

        /// <summary>
        /// Gets the Root Key in the registry
        /// </summary>
        /// <param name="RootKey"></param>
        /// <returns></returns>
        private static Microsoft.Win32.RegistryKey GetRootKey(String RootKey)
        {
            // GameKey is appended to the root path. A missing key is created, so even a read
            // leaves the key behind.
            Microsoft.Win32.RegistryKey kRoot = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RootKey + StateService.GameKey, true);
            if (kRoot == null)
                kRoot = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RootKey + StateService.GameKey);

            return kRoot;
        }
        
        /// <summary>
        /// Gets the Root Key in the registry
        /// </summary>
        /// <returns></returns>
        private static Microsoft.Win32.RegistryKey GetRootKey()
        {
            return GetSoftwareRootKey();
        }

        /// <summary>
        /// Gets the Uninstall Root Key in the registry
        /// </summary>
        /// <returns></returns>
        private static Microsoft.Win32.RegistryKey GetUninstallRootKey()
        {
            return GetRootKey(UninstallRootKey);
        }

        /// <summary>
        /// Gets the Software Root Key in the registry
        /// </summary>
        /// <returns></returns>
        private static Microsoft.Win32.RegistryKey GetSoftwareRootKey()
        {
            return GetRootKey(SoftwareRootKey);
        }

        /// <summary>
        /// Cleanup the given registry root key (deletes the game's registry node)
        /// </summary>
        /// <param name="RootKey"></param>
        internal static void Cleanup(String RootKey)
        {
            Microsoft.Win32.RegistryKey kRoot = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RootKey, true);
            try
            {
                // With throwOnMissingSubKey set to true, a missing game key or a missing root key
                // lands in the catch and is logged as low severity.
                kRoot.DeleteSubKey(StateService.GameKey, true);
            }
            catch (Exception ex)
            {
                TrackingService.Exception(ex, "deleteRegKey", "low", "");
            }
            finally
            {
                if (kRoot != null)
                    kRoot.Close();
            }
        }

        /// <summary>
        /// Cleanup the uninstall registry root key
        /// </summary>
        internal static void Cleanup()
        {
            Cleanup(RegistryService.UninstallRootKey);
        }

        /// <summary>
        /// Sets key values in the given root key
        /// </summary>
        /// <param name="RootKey"></param>
        /// <param name="KeyValues"></param>
        internal static void SetKeyValues(String RootKey, List<KeyValuePair<String, String>> KeyValues)
        {
            // Every value is written as a string.
            Microsoft.Win32.RegistryKey kRoot = RegistryService.GetRootKey(RootKey);

            foreach (KeyValuePair<String, String> pair in KeyValues)
                kRoot.SetValue(pair.Key, pair.Value);

            kRoot.Close();
        }
    }
}
