/*
 * Maintains the application's entry under the Windows Uninstall registry key. Entries are matched
 * by their DisplayName value in both the current-user and the local-machine hive, and each match
 * is deleted as a whole subtree. UpdateVersion first deletes every matching entry and then writes
 * one under HKLM named after the display name. UpdateVersionOnly writes that same entry without
 * deleting anything. Both fill every field when they create the key, and only the version and size
 * when it already exists.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Update
{
    public class UpdateUninstall
    {
        private const string DISPLAY_NAME = "DisplayName";
        private const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Serves both as the value matched against DisplayName and as the subkey name the entry is
        /// written under.
        /// </summary>
        private string _displayName;
        /// <summary>
        /// Installation folder, used for the icon, uninstaller and update paths and measured for
        /// EstimatedSize.
        /// </summary>
        private string _appDir;

        public UpdateUninstall(string displayName, string appDir)
        {
            _displayName = displayName;
            _appDir = appDir;
        }

        public void DeleteAllUninstalls()
        {
            DeleteUninstall(Registry.CurrentUser);
            DeleteUninstall(Registry.LocalMachine);
        }

        private void DeleteUninstall(RegistryKey hRootKey)
        {
            // All names are collected and their handles closed before any subtree is deleted.
            foreach (string keyName in GetKeysToDelete(hRootKey))
            {
                hRootKey.DeleteSubKeyTree(keyName);
            }
        }
        private List<string> GetKeysToDelete(RegistryKey hKey)
        {
            List<string> keysToDelete = new List<string>();
            if (hKey != null)
            {
                var hUninstallKey = hKey.OpenSubKey(UNINSTALL_KEY);
                if (hUninstallKey != null)
                {
                    foreach (var s in hUninstallKey.GetSubKeyNames())
                    {
                        var hUninstallEntry = hKey.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{s}");
                        // The match is exact and case-sensitive. Every subkey whose DisplayName
                        // matches is returned, not only the one named after the display name.
                        if (hUninstallEntry != null && hUninstallEntry.GetValue(DISPLAY_NAME, "").ToString() == _displayName)
                        {
                            keysToDelete.Add($@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{s}");
                        }
                        hUninstallEntry?.Close();
                    }
                    hUninstallKey.Close();
                }
            }
            return keysToDelete;
        }

        public void UpdateVersion(string version)
        {
            // entries of this display name are removed before this one is written
            DeleteAllUninstalls();
            // EstimatedSize is in kilobytes: a folder of 5,242,880 bytes gives 5120.
            long estimatedSize = (DirSize(new DirectoryInfo(_appDir)) / 1024);
            string sub = $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{_displayName}";
            RegistryKey key = Registry.LocalMachine.OpenSubKey(sub, true);
            // After DeleteAllUninstalls this key is gone if it carried the same DisplayName, so
            // this branch writes the full entry. The else branch runs only for an existing key of
            // this name whose DisplayName differs.
            if (key == null)
            {
                key = Registry.LocalMachine.CreateSubKey(sub);

                key.SetValue("DisplayVersion", version, RegistryValueKind.String);
                key.SetValue("DisplayIcon", _appDir + @"\BelnoLio.FennotraApp", RegistryValueKind.String);
                key.SetValue(DISPLAY_NAME, _displayName, RegistryValueKind.String);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegistryValueKind.String);
                key.SetValue("InstallLocation", _appDir, RegistryValueKind.String);
                key.SetValue("ModifyPath", _appDir + @"\Update.exe", RegistryValueKind.String);
                key.SetValue("Publisher", "Fennotra Construction Software Inc.", RegistryValueKind.String);
                key.SetValue("UninstallString", _appDir + @"\Uninstall.exe", RegistryValueKind.String);
                key.SetValue("EstimatedSize", estimatedSize, RegistryValueKind.DWord);
            }
            else
            {
                key.SetValue("DisplayVersion", version, RegistryValueKind.String);
                key.SetValue("EstimatedSize", estimatedSize, RegistryValueKind.DWord);
            }
            key.Close();
        }

        /// <summary>
        /// Same registry write as UpdateVersion but without deleting first, so any other entries
        /// with this display name remain.
        /// </summary>
        public void UpdateVersionOnly(string version)
        {
            long estimatedSize = (DirSize(new DirectoryInfo(_appDir)) / 1024);
            string sub = $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{_displayName}";
            RegistryKey key = Registry.LocalMachine.OpenSubKey(sub, true);
            if (key == null)
            {
                key = Registry.LocalMachine.CreateSubKey(sub);
                key.SetValue("DisplayVersion", version, RegistryValueKind.String);
                key.SetValue("DisplayIcon", _appDir + @"\BelnoLio.FennotraApp", RegistryValueKind.String);
                key.SetValue(DISPLAY_NAME, _displayName, RegistryValueKind.String);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegistryValueKind.String);
                key.SetValue("InstallLocation", _appDir, RegistryValueKind.String);
                key.SetValue("ModifyPath", _appDir + @"\Update.exe", RegistryValueKind.String);
                key.SetValue("Publisher", "Fennotra Construction Software Inc.", RegistryValueKind.String);
                key.SetValue("UninstallString", _appDir + @"\Uninstall.exe", RegistryValueKind.String);
                key.SetValue("EstimatedSize", estimatedSize, RegistryValueKind.DWord);
            }
            else
            {
                key.SetValue("DisplayVersion", version, RegistryValueKind.String);
                key.SetValue("EstimatedSize", estimatedSize, RegistryValueKind.DWord);
            }
            key.Close();
        }

        /// <summary>
        /// Sums file lengths in bytes recursively over all subfolders; a missing or unreadable
        /// folder throws and stops the update.
        /// </summary>
        private long DirSize(DirectoryInfo df)
        {
            return df.GetFiles().Sum(fi => fi.Length) + df.GetDirectories().Sum(di => DirSize(di));
        }
    }
}
