/*
 * Registers and removes the Office add-in, and creates shortcuts for its desktop app, on a Windows
 * machine. The install folder comes from a line in a config file under the common application data
 * folder, and both the add and the remove entry points stop with a console message when no such
 * line is found. For each of Word, Excel and Outlook, the Office executable is found through the
 * App Paths registry entries. Its bitness is judged from the Click-to-Run platform value or from
 * its path, and the add-in key is then written to or deleted from the matching registry view.
 * Shortcut creation places .lnk files in the Start menu, on the common desktop, in the install
 * folder and in each user's existing SendTo folder.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Update
{
    public class JDAddonInstallHelper
    {
        /// <summary>
        /// Used only by the SendTo step, to record each created shortcut and each per-folder
        /// failure.
        /// </summary>
        private LoggerUtility _loggerUtility;
        /// <summary>
        /// Relative to the common application data folder; GetFennotraApplicationsPathInfo combines
        /// the two.
        /// </summary>
        private const string applicationIniPath = "Fennotra Software\\Applications.cfg";
        private const string JONASAPP = "Fennotra Documents"; // Constant shortcut name
        /// <summary>
        /// Any shortcut with this older name is deleted in every folder where a new shortcut is
        /// written.
        /// </summary>
        private const string OLDBELNOLIOAPP = "Fennotra Document"; // Removing Old shorcut name 
        /// <summary>
        /// Prefix looked up at the start of a line in the applications config to find the install
        /// folder.
        /// </summary>
        private const string BelnoLioAppName = "BelnoLio";
        /// <summary>
        /// Subfolder of the install folder holding one folder per Office application, plus the
        /// Window folder with the SendTo executable.
        /// </summary>
        private const string BelnoLioAddonDirectory = "AddIns";
        public const string Token = "YOUR_TOKEN_HERE";

        public JDAddonInstallHelper(LoggerUtility loggerUtility)
        {
            _loggerUtility = loggerUtility;
        }

        /// <summary>
        /// Creates/Adds the registry entries of the Fennotra Document addin in Office Applications (word, excel, outlook).
        /// </summary>
        public void AddRegistryEntries()
        {
            // Each add-in's .vsto manifest path is built under this folder, so when it is not
            // found nothing is registered.
            var fennotraAddonInstallPath = GetBelnoLioInstalledPath();

            if (string.IsNullOrEmpty(fennotraAddonInstallPath))
            {
                Console.WriteLine("Fennotra Documents is not installed");
                return;
            }

            // AddAppRegistry rethrows whatever it catches, so an exception while handling Word
            // stops Excel and Outlook from being processed.
            AddAppRegistry(OfficeApplication.Word, fennotraAddonInstallPath);
            AddAppRegistry(OfficeApplication.Excel, fennotraAddonInstallPath);
            AddAppRegistry(OfficeApplication.Outlook, fennotraAddonInstallPath);
        }

        /// <summary>
        /// Registers the add-in for one application, but only when its executable path is found;
        /// registry exceptions reach the caller unchanged.
        /// </summary>
        protected void AddAppRegistry(OfficeApplication officeApp, string fennotraAddonInstallPath)
        {
            try
            {
                var officeAppPath = GetInstalledOfficeAppPath(officeApp);
                // Bitness decides whether CreateKey writes into the 64-bit or the 32-bit registry
                // view, so the key lands in the view that matches the Office build.
                bool isOfficeApp64bit = IsOfficeApplication64bit(officeAppPath);
                // An application with no App Paths entry is taken as not installed and skipped
                // without a message.
                if (!string.IsNullOrEmpty(officeAppPath))
                {
                    CreateKey(officeApp.ToString(), fennotraAddonInstallPath, isOfficeApp64bit);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Removes fennotra document registry entries in Office Applications (word, excel, outlook).
        /// </summary>
        public void RemoveRegistryEntries()
        {
            // Removal proceeds only when the install folder can still be found; otherwise no key
            // is deleted.
            var fennotraAddonInstallPath = GetBelnoLioInstalledPath();

            if (string.IsNullOrEmpty(fennotraAddonInstallPath))
            {
                Console.WriteLine("Fennotra Documents is not installed");
                return;
            }

            RemoveAppRegistry(OfficeApplication.Word);
            RemoveAppRegistry(OfficeApplication.Excel);
            RemoveAppRegistry(OfficeApplication.Outlook);
        }

        protected void RemoveAppRegistry(OfficeApplication officeApp)
        {
            try
            {
                var officeAppPath = GetInstalledOfficeAppPath(officeApp);
                bool isOfficeApp64bit = IsOfficeApplication64bit(officeAppPath);

                if (!string.IsNullOrEmpty(officeAppPath))
                {
                    // Deletes from both HKCU and HKLM, in the view chosen by the detected bitness.
                    RemoveKey(officeApp.ToString(), isOfficeApp64bit);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Each target folder ends up with one shortcut named by JONASAPP that points to the app
        /// file in installationFolder, with that folder as its working directory.
        /// </summary>
        public void CreatingShortcuts(string installationFolder)
        {
            var targetFileLocation = Path.Combine(installationFolder, "BelnoLio.FennotraApp");
            var commonStartMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Fennotra Software"); // %ProgramData%\Microsoft\Windows\Start Menu\Programs
            // Created when missing so the Start menu shortcut can be saved into it;
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(commonStartMenuPath);
            //Adding shortcut to menu
            CreateAppShortcut(JONASAPP, commonStartMenuPath, targetFileLocation,
                installationFolder);

            //Adding shortcut to desktop
            CreateAppShortcut(JONASAPP,
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), targetFileLocation,
                installationFolder);

            //Adding shortcut to root dir
            CreateAppShortcut(JONASAPP, installationFolder, targetFileLocation,
                installationFolder);

            // Create 'send to' context menu shortcut
            CreateSendToShortcut(installationFolder);
        }

        /// <summary>
        /// Gives each user profile a SendTo entry for the context-menu executable, but only when
        /// that executable exists under AddIns\Window in the install folder. Profiles are found
        /// from the common desktop path rather than from the registry, and a profile without an
        /// existing SendTo folder is skipped, not created.
        /// </summary>
        private void CreateSendToShortcut(string installationFolder)
        {
            const string subDir = "Window";
            string filename = "BelnoLio.Window.ContextMenu.exe";
            var executablePath = Path.Combine(installationFolder, BelnoLioAddonDirectory, subDir, filename);
            if (File.Exists(executablePath))
            {
                string commonDesktopDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                if (!string.IsNullOrEmpty(commonDesktopDir))
                {
                    // cut off 'Public\Desktop' i.e. the common\Public Desktop
                    string usersDir = commonDesktopDir.Substring(0, commonDesktopDir.IndexOf("Public"));

                    var sendToPathInUserProfile = @"AppData\Roaming\Microsoft\Windows\SendTo";
                    // Every subfolder of the users folder is tried, including non-profile folders;
                    // the Exists filter drops those without a SendTo folder.
                    var sendToDirs = Directory.EnumerateDirectories(usersDir).Select(userDir => Path.Combine(userDir, sendToPathInUserProfile))
                        .Where(sendToDir => Directory.Exists(sendToDir))
                        .ToList();

                    foreach (var path in sendToDirs)
                    {
                        // A failure for one profile is logged and the loop moves on, so one denied
                        // folder does not block the remaining profiles.
                        try
                        {
                            // The working directory is the Window folder that holds the
                            // executable, not the install root.
                            CreateAppShortcut(JONASAPP, path, executablePath,
                                Path.GetDirectoryName(executablePath));

                            _loggerUtility.Log("Created shortcuts SendTo - Path : "+path);
                        }
                        catch (Exception ex)
                        {
                            _loggerUtility.Log(ex.Message);
                            _loggerUtility.Log(ex.StackTrace);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a .lnk named shortcutName in shortcutPath through the Windows Script Host COM
        /// object. Beforehand it deletes any shortcut with that name and any shortcut with the old
        /// name. Description is always JONASAPP whatever name is passed, and the icon is taken from
        /// the target file itself.
        /// </summary>
        private void CreateAppShortcut(string shortcutName, string shortcutPath, string targetFileLocation,
            string installDir)
        {
            //Remove if already another old shortcut is available
            string previousShortcutLinkFile = Path.Combine(shortcutPath, $"{shortcutName}.lnk");
            if (File.Exists(previousShortcutLinkFile))
            {
                File.Delete(previousShortcutLinkFile);
            }
            //Remove if already Old Fennotra Document shortcut available
            previousShortcutLinkFile = Path.Combine(shortcutPath, $"{OLDBELNOLIOAPP}.lnk");
            if (File.Exists(previousShortcutLinkFile))
            {
                File.Delete(previousShortcutLinkFile);
            }

            var shortcutLinkFile = Path.Combine(shortcutPath, $"{shortcutName}.lnk");

            IWshRuntimeLibrary.WshShell wsh = new IWshRuntimeLibrary.WshShell();

            var shortcut = wsh.CreateShortcut(shortcutLinkFile) as IWshRuntimeLibrary.IWshShortcut;

            //Icon
            shortcut.IconLocation = targetFileLocation;
            //Name
            shortcut.Description = JONASAPP;
            //where the shortcut should point to
            shortcut.TargetPath = targetFileLocation;
            //Working Directory
            shortcut.WorkingDirectory = installDir;
            // WindowStyle = 3 for maximised
            shortcut.WindowStyle = 3;
            // Nothing reaches the disk until Save; the properties set above exist only on the
            // in-memory shortcut before this call.
            shortcut.Save();
        }

        /// <summary>
        /// Gets the office application installed location.
        /// </summary>
        /// <param name="officeApp">The office application.</param>
        /// <returns></returns>
        protected string GetInstalledOfficeAppPath(OfficeApplication officeApp)
        {
            string appKey = string.Empty;

            // Maps each enum member to the executable name registered under App Paths; a member
            // added to OfficeApplication without a case here throws NotImplementedException.
            switch (officeApp)
            {
                case OfficeApplication.Word:
                    appKey = "winword.exe";
                    break;
                case OfficeApplication.Excel:
                    appKey = "excel.exe";
                    break;
                case OfficeApplication.Outlook:
                    appKey = "outlook.exe";
                    break;
                default:
                    throw new NotImplementedException();
            }
            return GetMSOfficeAppInstallDirectory(appKey);
        }

        /// <summary>
        /// Gets the Office Application installed location.
        /// </summary>
        /// <param name="appKey">The application key.</param>
        /// <returns></returns>
        private string GetMSOfficeAppInstallDirectory(string appKey)
        {
            string path = null;
            // The default (unnamed) value of an App Paths key holds the full path of the
            // executable, which is read here.
            var registryPath = "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + appKey;
            try
            {
                // The per-user entry is tried first and the machine-wide one only if that gives
                // nothing; both use the default lookup of the 64-bit view first on a 64-bit OS,
                // then the 32-bit view.
                using (var registry = GetRegistryKey(RegistryHive.CurrentUser, registryPath))
                {
                    if (registry != null)
                    {
                        path = registry.GetValue(string.Empty)?.ToString();
                    }
                }
                if (string.IsNullOrEmpty(path))
                {
                    using (var registry = GetRegistryKey(RegistryHive.LocalMachine, registryPath))
                    {
                        if (registry != null)
                        {
                            path = registry.GetValue(string.Empty)?.ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return path;
        }

        /// <summary>
        /// Creates the Add-In registry entry
        /// </summary>
        /// <param name="appName">The name of the office application.</param>
        /// <param name="fennotraAddonInstallPath">The fennotra docments application installed path.</param>
        protected bool CreateKey(string appName, string fennotraAddonInstallPath, bool check64bit)
        {
            // Example: appName Word with install path C:\App gives key
            // Software\Microsoft\Office\Word\Addins\BelnoLio.Word.AddIn and Manifest
            // C:\App\AddIns\Word\BelnoLio.Word.AddIn.vsto|vstolocal. The |vstolocal suffix tells
            // the VSTO runtime to load the add-in from that folder.
            var addinSubKeyValue = $@"Software\Microsoft\Office\{appName}\Addins";
            var fennotraAddinSubKey = $"BelnoLio.{appName}.AddIn";
            var manifestFilePath = $@"{Path.Combine(fennotraAddonInstallPath, BelnoLioAddonDirectory, $@"{appName}\BelnoLio.{appName}.AddIn.vsto")}|vstolocal";

            return CreateKey(addinSubKeyValue, fennotraAddinSubKey, manifestFilePath, check64bit);
        }

        /// <summary>
        /// Creates the key.
        /// </summary>
        /// <param name="addinSubKeyValue">The addin sub key value.</param>
        /// <param name="fennotraAddinSubKey">The fennotra addin sub key.</param>
        /// <param name="manifestFilePath">The manifest file path.</param>
        protected bool CreateKey(string addinSubKeyValue, string fennotraAddinSubKey, string manifestFilePath, bool check64bit)
        {
            // Returns true only when the add-in key was newly created and filled; an existing key
            // is left as it is and gives false, as does a hive root that cannot be opened.
            bool resultStatus = false;
            // Opened writable in HKLM. If the Addins path is missing from the chosen view, it is
            // created from the hive root of that same view.
            var addinSubKey = GetRegistryKey(RegistryHive.LocalMachine, addinSubKeyValue, true, check64bit);
            if (addinSubKey == null)
            {
                var baseKey = GetRegistryKey(RegistryHive.LocalMachine, string.Empty, true, check64bit);
                if (baseKey != null)
                {
                    addinSubKey = baseKey.CreateSubKey(addinSubKeyValue);
                    baseKey.Dispose();
                }
            }
            if (addinSubKey != null)
            {
                // Only the key's presence is checked: the values under an existing add-in key are
                // never rewritten, so a changed install path is not written by a later call.
                var existingKey = addinSubKey.OpenSubKey(fennotraAddinSubKey);
                if (existingKey == null)
                {
                    using (var registryKey = addinSubKey.CreateSubKey(fennotraAddinSubKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (registryKey != null)
                        {
                            registryKey.SetValue("Description", fennotraAddinSubKey, RegistryValueKind.String);
                            registryKey.SetValue("FriendlyName", fennotraAddinSubKey, RegistryValueKind.String);
                            // Office reads LoadBehavior 3 as loading the add-in at startup.
                            registryKey.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                            registryKey.SetValue("Manifest", manifestFilePath, RegistryValueKind.String);
                            resultStatus = true;
                        }
                    }
                }
                // Both opened keys are released here; the created child key was already disposed
                // by its using block.
                existingKey?.Dispose();
                addinSubKey.Dispose();
            }
            return resultStatus;
        }

        /// <summary>
        /// Removes the fennotra document registry entries from specified office application.
        /// </summary>
        /// <param name="appName">Name of the office application.</param>
        protected void RemoveKey(string appName, bool check64bit)
        {
            var addinSubKeyValue = $@"Software\Microsoft\Office\{appName}\Addins";
            var fennotraAddinSubKey = $"BelnoLio.{appName}.AddIn";
            // Both hives are cleaned, although CreateKey writes only to HKLM. Passing false makes
            // DeleteSubKey return quietly when the key is absent.
            using (var addinSubKey = GetRegistryKey(RegistryHive.CurrentUser, addinSubKeyValue, true, check64bit))
            {
                if (addinSubKey != null)
                {
                    addinSubKey.DeleteSubKey(fennotraAddinSubKey, false);
                }
            }
            using (var addinSubKey = GetRegistryKey(RegistryHive.LocalMachine, addinSubKeyValue, true, check64bit))
            {
                if (addinSubKey != null)
                {
                    addinSubKey.DeleteSubKey(fennotraAddinSubKey, false);
                }
            }
        }

        /// <summary>
        /// Gets the RegistryKey of the specified node and key name.
        /// </summary>
        /// <param name="topLevelNode">The top level node.</param>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="check64BitRegistry"></param>
        /// <returns></returns>
        protected static RegistryKey GetRegistryKey(RegistryHive topLevelNode, string keyName, bool writeable = false, bool check64BitRegistry = true)
        {
            // The returned key belongs to the caller, who must dispose it, and null means neither
            // view had the key. On a 32-bit OS, or with check64BitRegistry false, only the 32-bit
            // view is searched. Otherwise a key missing from the 64-bit view is looked up again in
            // the 32-bit view.
            RegistryKey key = null;
            if (Environment.Is64BitOperatingSystem)
            {
                if (check64BitRegistry)
                {
                    key = RegistryGetValue(topLevelNode, RegistryView.Registry64, keyName, writeable);
                }
            }
            if (key == null)
            {
                key = RegistryGetValue(topLevelNode, RegistryView.Registry32, keyName, writeable);
            }
            return key;
        }

        /// <summary>
        /// Gets the registry key of the specified node in the registry.
        /// </summary>
        /// <param name="topLevelNode">The specified top level node.</param>
        /// <param name="registryView">The registry view of the OS.</param>
        /// <param name="keyName">The search key.</param>
        /// <param name="writeable"></param>
        /// <returns></returns>
        protected static RegistryKey RegistryGetValue(RegistryHive topLevelNode, RegistryView registryView, string keyName, bool writeable)
        {
            // OpenSubKey gives null when keyName is absent, which is what GetRegistryKey tests
            // before falling back to the other view.
            return RegistryKey.OpenBaseKey(topLevelNode, registryView).OpenSubKey(keyName, writeable);
        }

        /// <summary>
        /// Any Click-to-Run Platform value other than x86 counts as 64-bit. With no such value, the
        /// executable path decides, and an empty path gives false, meaning 32-bit.
        /// </summary>
        protected static bool IsOfficeApplication64bit(string applicationPath)
        {
            var platformKeyValue = GetOfficeApplicationPlatform();
            if (!string.IsNullOrEmpty(platformKeyValue))
            {
                if (platformKeyValue == "x86")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            // a 32-bit Office lives under "Program Files (x86)"
            return !string.IsNullOrEmpty(applicationPath) && !applicationPath.Contains("(x86)");
        }

        protected static string GetOfficeApplicationPlatform()
        {
            // Returns null when the key or its Platform value is absent, which sends
            // IsOfficeApplication64bit to its path test.
            using (var key = GetRegistryKey(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
            {
                if (key != null)
                {
                    var platformValue = key.GetValue("Platform");
                    if (platformValue != null)
                    {
                        return platformValue.ToString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the fennotra document versions in system.
        /// </summary>
        /// <returns>The fennotra document versions as IList<string>.</string></returns>
        private static IList<string> GetFennotraApplicationsPathInfo()
        {
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                applicationIniPath);
            List<string> resultList = null;
            // A missing file or folder returns null, so callers treat both as not installed; other
            // read errors, such as access denied, propagate.
            try
            {
                resultList = File.ReadAllLines(filePath).ToList();
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (Exception)
            {
                throw;
            }
            return resultList;
        }

        private static string GetInstalledDirectory(string appName)
        {
            var appList = GetFennotraApplicationsPathInfo();

            if (appList != null && appList.Count > 0)
            {
                // Case-sensitive prefix match, and the first matching line wins. Example: the line
                // BelnoLio = D:\Apps\Docs gives D:\Apps\Docs after the split at '=' and Trim.
                var selectedLine = appList.FirstOrDefault(x => x.StartsWith(appName));

                if (!string.IsNullOrEmpty(selectedLine))
                {
                    var splitIndex = selectedLine.IndexOf('=');
                    // A line with no '=', or one starting with '=', yields null, and so does an
                    // empty value after the '='.
                    if (splitIndex > 0)
                    {
                        var path = selectedLine.Substring(splitIndex + 1).Trim();
                        if (!string.IsNullOrEmpty(path))
                        {
                            return path;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Null when the config file, the line or its value is missing; both public entry points
        /// treat that as not installed.
        /// </summary>
        protected static string GetBelnoLioInstalledPath()
        {
            return GetInstalledDirectory(BelnoLioAppName);
        }

        /// <summary>
        /// Member names are used verbatim through ToString in the Office registry paths and add-in
        /// key names, so renaming a member changes which keys are written and removed.
        /// </summary>
        protected enum OfficeApplication
        {
            Word,
            Excel,
            Outlook
        }
    }
}
