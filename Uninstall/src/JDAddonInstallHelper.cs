/*
 * Registers and unregisters a VSTO add-in for Word, Excel and Outlook in the Office Addins
 * registry keys. It also creates the application's Start Menu, desktop, install-folder and SendTo
 * shortcuts through Windows Script Host. The add-in install directory comes from a key=value line
 * in a config file under the common application data folder; without it, registration and removal
 * stop with a console message. For each Office app, its executable path is looked up under App
 * Paths, and its bitness is decided from the Click-to-Run Platform value or from that path. The
 * bitness picks the registry view used for the write or delete, and all registry access goes
 * through GetRegistryKey, which tries the 64-bit view first and falls back to the 32-bit one.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using IWshRuntimeLibrary;
using File = System.IO.File;

namespace Uninstall
{
    /// <summary>
    /// Public entry points are AddRegistryEntries, RemoveRegistryEntries and CreatingShortcuts; the
    /// protected members are the steps they use and hold no instance state, so a fresh instance per
    /// call works.
    /// </summary>
    public class JDAddonInstallHelper
    {
        /// <summary>
        /// Relative to the common application data folder; GetFennotraApplicationsPathInfo combines
        /// the two to find the config file of name=directory lines.
        /// </summary>
        private const string applicationIniPath = @"Fennotra Software\Applications.cfg";
        private const string JONASAPP = "Fennotra Documents";
        private const string OLDBELNOLIOAPP = "Fennotra Document";
        /// <summary>
        /// Key looked up in that config file to find the install directory; GetInstalledDirectory
        /// matches it as a line prefix.
        /// </summary>
        private const string BelnoLioAppName = "BelnoLio";
        /// <summary>
        /// Subfolder of the install directory holding the per-app add-in folders (e.g.
        /// &lt;install&gt;\AddIns\Excel) and the Window context-menu folder.
        /// </summary>
        private const string BelnoLioAddonDirectory = "AddIns";
        public const string Token = "YOUR_TOKEN_HERE";
        /// <summary>
        /// Writes an Addins entry for Word, then Excel, then Outlook; an app with no App Paths
        /// entry is skipped, but an exception for one app stops the remaining ones because
        /// AddAppRegistry lets it propagate.
        /// </summary>
        public void AddRegistryEntries()
        {
            //Get Fennotra Document installed Path
            string fennotraDocInstalledPath = GetBelnoLioInstalledPath();
            // A missing config file, a missing entry and an empty path all end here, so nothing is
            // written.
            if (string.IsNullOrEmpty(fennotraDocInstalledPath))
            {
                Console.WriteLine("Fennotra Documents is not installed");
                return;
            }
            //Get office installed path

            AddAppRegistry(OfficeApplication.Word, fennotraDocInstalledPath);
            AddAppRegistry(OfficeApplication.Excel, fennotraDocInstalledPath);
            AddAppRegistry(OfficeApplication.Outlook, fennotraDocInstalledPath);
        }
        /// <summary>
        /// Bitness is computed before the path check; with an empty path it falls back to the
        /// Click-to-Run value or false. The key is only created when the Office executable path was
        /// found.
        /// </summary>
        protected void AddAppRegistry(OfficeApplication officeApp, string fennotraAddonInstallPath)
        {
            try
            {
                string appInstallPath  = GetInstalledOfficeAppPath(officeApp);
                bool is64BitApp = IsOfficeApplication64bit(appInstallPath);

                if (!string.IsNullOrEmpty(appInstallPath))
                {
                    // officeApp.ToString() yields Word, Excel or Outlook, which is both the Office
                    // registry subkey name and part of the add-in key and manifest folder names.
                    CreateKey(officeApp.ToString(), fennotraAddonInstallPath, is64BitApp);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

       
        /// <summary>
        /// Mirrors AddRegistryEntries; the install path serves only as a guard here, since the key
        /// names depend only on the app name.
        /// </summary>
        public void RemoveRegistryEntries()
        {
            //Get Fennotra Document installed Path
            string fennotraDocInstalledPath = GetBelnoLioInstalledPath();
            if (string.IsNullOrEmpty(fennotraDocInstalledPath))
            {
                Console.WriteLine("Fennotra Documents is not installed");
                return;
            }
            //Get office installed path
            RemoveAppRegistry(OfficeApplication.Word);
            RemoveAppRegistry(OfficeApplication.Excel);
            RemoveAppRegistry(OfficeApplication.Outlook);
        }

        /// <summary>
        /// Deletes the add-in key for one Office app in the view chosen by the app's bitness;
        /// nothing is done when the app's executable path is not registered.
        /// </summary>
        protected void RemoveAppRegistry(OfficeApplication officeApp)
        {
            try
            {
                string appInstallPath = GetInstalledOfficeAppPath(officeApp);
                bool is64BitApp = IsOfficeApplication64bit(appInstallPath);

                if (!string.IsNullOrEmpty(appInstallPath))
                {
                    RemoveKey(officeApp.ToString(), is64BitApp);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates shortcuts with the same name in a product subfolder of the all-users Start Menu,
        /// on the all-users desktop and in installationFolder itself, all pointing to the app file
        /// in installationFolder. A fourth goes to the current user's SendTo folder when the
        /// context-menu executable exists.
        /// </summary>
        public void CreatingShortcuts(string installationFolder)
        {
               
            var targetFileLocation = Path.Combine(installationFolder, "BelnoLio.FennotraApp");
            var startMenuShortCutFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Fennotra Software");

            // CreateDirectory does nothing when the folder already exists, and saving the shortcut
            // needs the folder present.
            Directory.CreateDirectory(startMenuShortCutFolder);
            CreateAppShortcut(JONASAPP, startMenuShortCutFolder, targetFileLocation, installationFolder);
           
            CreateAppShortcut(JONASAPP, Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),targetFileLocation, installationFolder);
            //Note: Do not delete below line it is introduced for Accounting one click installation

            CreateAppShortcut(JONASAPP, installationFolder,targetFileLocation, installationFolder);
            //Create Send To Context Menu Shortcut
            CreateSendToShortcut(installationFolder);
            
        }

        /// <summary>
        /// Targets &lt;install&gt;\AddIns\Window\&lt;exe&gt;, with that exe's folder as working
        /// directory; skipped when the executable is absent or the SendTo path resolves to empty.
        /// </summary>
        private void CreateSendToShortcut(string installationFolder)
        {

            string sendToFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
            //send to shortcut target path
            string windowFolder = "Window";
            string jdContextMenuExeName = "BelnoLio.Window.ContextMenu.exe";
            string targetPath = System.IO.Path.Combine(installationFolder, BelnoLioAddonDirectory, windowFolder, jdContextMenuExeName);

            //Add Send To Context Menu Shortcut 
            if (File.Exists(targetPath) && !string.IsNullOrEmpty(sendToFolderPath))
            {
                CreateAppShortcut(JONASAPP, sendToFolderPath, targetPath, Path.GetDirectoryName(targetPath));
            }


        }

        /// <summary>
        /// Replaces any existing link of the same name and also deletes the link with the alternate
        /// singular name, so each folder ends with one product link. IconLocation is the target
        /// itself, so the icon comes from that file.
        /// </summary>
        private void CreateAppShortcut(string shortcutName, string shortcutPath, string targetFileLocation,string installDir)
        {
            string actualShortCutpath = Path.Combine(shortcutPath, shortcutName + ".lnk");
            
            if (File.Exists(actualShortCutpath))
            {
                File.Delete(actualShortCutpath);
            }

            var oldShortcutFilepath = Path.Combine(shortcutPath, "Fennotra Document.lnk");
            if (File.Exists(oldShortcutFilepath))
            {
               File.Delete(oldShortcutFilepath);
            }

            WshShell shell = new WshShell();
            // CreateShortcut only builds the object in memory; nothing is written to disk until
            // Save.
            IWshShortcut shortcut = shell.CreateShortcut(actualShortCutpath)  as IWshShortcut;
            shortcut.IconLocation = targetFileLocation;
            shortcut.Description = JONASAPP;
            shortcut.TargetPath = targetFileLocation;
            shortcut.WorkingDirectory = installDir;
            // In Windows Script Host, window style 3 opens the target maximized.
            shortcut.WindowStyle = 3;
            shortcut.Save();
        }


        /// <summary>
        /// Maps the enum to its executable name and returns that App Paths default value, or null
        /// when neither hive has it; values outside the three cases throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected string GetInstalledOfficeAppPath(OfficeApplication officeApp)
        {
            string exeName = string.Empty;

            switch (officeApp)
            {
                case OfficeApplication.Word:
                    exeName = "winword.exe";
                    break;
                case OfficeApplication.Excel:
                    exeName = "excel.exe";
                    break;
                case OfficeApplication.Outlook:
                    exeName = "outlook.exe";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(officeApp));
            }

            return GetMSOfficeAppInstallDirectory(exeName);
        }

        /// <summary>
        /// Checks HKCU, then HKLM, each through GetRegistryKey. The default value of an App Paths
        /// key is the full executable path, e.g. C:\Program Files\Microsoft
        /// Office\root\Office16\EXCEL.EXE, which IsOfficeApplication64bit later inspects.
        /// </summary>
        private string GetMSOfficeAppInstallDirectory(string appKey)
        {
            string installDir = null;

            var appPathKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths\" + appKey;

            try
            {
                using (var key = GetRegistryKey(RegistryHive.CurrentUser, appPathKey, check64BitRegistry:true))
                {
                    if (key != null)
                    {
                        installDir = key.GetValue(string.Empty)?.ToString();
                    }
                }

                // An HKCU value wins; HKLM is read only when HKCU had no key or an empty value.
                if (string.IsNullOrEmpty(installDir))
                {
                    using (var key = GetRegistryKey(RegistryHive.LocalMachine, appPathKey, check64BitRegistry: true))
                    {
                        if (key != null)
                        {
                            installDir = key.GetValue(string.Empty)?.ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return installDir;

        }

        #region "Registry Methods"

        /// <summary>
        /// Builds the Addins key path, the add-in key name and the manifest value from the app
        /// name. For Excel and install path D:\App, the key is
        /// Software\Microsoft\Office\Excel\Addins and the manifest is
        /// D:\App\AddIns\Excel\&lt;add-in key name&gt;.vsto|vstolocal.
        /// </summary>
        protected bool CreateKey(string appName, string fennotraAddonInstallPath, bool check64bit)
        {

            // The |vstolocal suffix tells the VSTO runtime to load the add-in from that path
            // rather than from a ClickOnce cache.
            return CreateKey($@"Software\Microsoft\Office\{appName}\Addins", $"BelnoLio.{appName}.AddIn", $@"{System.IO.Path.Combine(fennotraAddonInstallPath, BelnoLioAddonDirectory, $@"{appName}\BelnoLio.{appName}.AddIn.vsto")}|vstolocal",check64bit);
        }

       
        /// <summary>
        /// Returns true only when it created the add-in key. An existing add-in key is left
        /// untouched and gives false, as does failing to open or create the Addins key. Writes go
        /// to HKLM only.
        /// </summary>
        protected bool CreateKey(string addinSubKeyValue,string fennotraAddinSubKey,string manifestFilePath,bool check64bit)
        {
            bool isSubKeyCreated = false;

            // Because GetRegistryKey falls back to the 32-bit view, an Addins key present only
            // there is used even when check64bit is true.
            var addInKey = GetRegistryKey(RegistryHive.LocalMachine, addinSubKeyValue, writeable: true, check64BitRegistry:check64bit);

            if (addInKey == null)
            {
                // OpenSubKey with an empty name opens the hive root itself, writable and in the
                // same view, so CreateSubKey below can build the whole Addins path.
                var topNode = GetRegistryKey(RegistryHive.LocalMachine, string.Empty, writeable: true, check64BitRegistry: check64bit);

                if (topNode != null)
                {                  
                    addInKey = topNode.CreateSubKey(addinSubKeyValue);
                    topNode.Dispose();
                }
                
            }

            if (addInKey != null)
            {
                // This OpenSubKey is only a presence test; an existing add-in key is never
                // overwritten.
                if (addInKey.OpenSubKey(fennotraAddinSubKey) == null)
                {                   

                    RegistryKey _subKey = addInKey.CreateSubKey(fennotraAddinSubKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (_subKey != null)
                    {                      
                        _subKey.SetValue("Description", fennotraAddinSubKey, RegistryValueKind.String);
                        _subKey.SetValue("FriendlyName", fennotraAddinSubKey, RegistryValueKind.String);
                        // LoadBehavior 3 makes Office load the add-in at startup and mark it as
                        // loaded.
                        _subKey.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                        _subKey.SetValue("Manifest", manifestFilePath, RegistryValueKind.String);
                        isSubKeyCreated = true;
                        _subKey.Dispose();
                    }

                }
                addInKey.Dispose();
            }

            return isSubKeyCreated;          

        }

        /// <summary>
        /// Key names are built the same way as in CreateKey. The false argument to DeleteSubKey
        /// makes a missing key a no-op instead of an exception, so running this when nothing was
        /// registered does nothing.
        /// </summary>
        protected void RemoveKey(string appName, bool check64bit)
        {
            var addinSubKeyValue = $@"Software\Microsoft\Office\{appName}\Addins";
            var fennotraAddinSubKey = $"BelnoLio.{appName}.AddIn";

            // HKCU is cleared as well as HKLM, which also removes a per-user registration of the
            // same name.
            using (var addInKey =GetRegistryKey(RegistryHive.CurrentUser, addinSubKeyValue, writeable: true, check64BitRegistry:check64bit))
            {
                if (addInKey != null)
                {
                    addInKey.DeleteSubKey(fennotraAddinSubKey, false);
                }
            }
           
            using (var addInKey = GetRegistryKey(RegistryHive.LocalMachine, addinSubKeyValue, writeable: true, check64BitRegistry:check64bit))
            {
                if (addInKey != null)
                {                   

                    addInKey.DeleteSubKey(fennotraAddinSubKey, false);
                }
            }
          

        }
       
        /// <summary>
        /// On a 64-bit OS with check64BitRegistry true, opens the key in the 64-bit view and falls
        /// back to the 32-bit view when it is absent; otherwise only the 32-bit view is tried.
        /// Returns null when neither view has the key; callers own the returned key and dispose it.
        /// </summary>
        protected static RegistryKey GetRegistryKey(RegistryHive topLevelNode, string keyName, bool writeable = false,
            bool check64BitRegistry = true)
        {
            RegistryKey registryKey = null;
            if (Environment.Is64BitOperatingSystem)
            {
                if (check64BitRegistry)
                {
                    registryKey = RegistryGetValue(topLevelNode, RegistryView.Registry64, keyName, writeable);
                }
            }
            if (registryKey == null)
            {
                registryKey = RegistryGetValue(topLevelNode, RegistryView.Registry32, keyName, writeable);
            }

            return registryKey;
        }

        protected static RegistryKey RegistryGetValue(RegistryHive topLevelNode, RegistryView registryView, string keyName, bool writeable)
        {
            // OpenSubKey returns null for a missing key.
            return RegistryKey.OpenBaseKey(topLevelNode, registryView).OpenSubKey(keyName, writeable);
        }

        #endregion

        /// <summary>
        /// Click-to-Run's Platform value decides when present: "x86" gives false and any other
        /// value, such as "x64", gives true. Without it the path decides: an empty path gives
        /// false, C:\Program Files (x86)\...\WINWORD.EXE gives false and C:\Program
        /// Files\...\WINWORD.EXE gives true.
        /// </summary>
        protected static bool IsOfficeApplication64bit( string applicationPath)
        {

            string appPlatform = GetOfficeApplicationPlatform();

            if (!string.IsNullOrEmpty(appPlatform))
            {

                if (appPlatform == "x86")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                // a 32-bit Office lives under "Program Files (x86)"
                return !string.IsNullOrEmpty(applicationPath) && !applicationPath.Contains("(x86)");
            }
        }

        /// <summary>
        /// Reads Platform from the Click-to-Run configuration key in HKLM, 64-bit view first;
        /// returns null when the key or the value is missing.
        /// </summary>
        protected static string GetOfficeApplicationPlatform()
        {
            using (RegistryKey key =
                GetRegistryKey(RegistryHive.LocalMachine,
                    @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
            {
                if (key != null)
                {
                    var platformValue = key.GetValue(@"Platform");
                    if (platformValue != null)
                    {
                        return platformValue.ToString();
                    }
                }
            }
            return null;
        }

        #region "BelnoLio install path info"

        /// <summary>
        /// Member names double as registry and folder names through ToString, so renaming a member
        /// changes the keys written and the manifest path.
        /// </summary>
        protected enum OfficeApplication
        {
            Word, Excel, Outlook
        }       

        /// <summary>
        /// Returns every line of the config file, or null when the file or its folder is missing;
        /// other read errors propagate to the caller.
        /// </summary>
        private static IList<string> GetFennotraApplicationsPathInfo()
        {
            string appSaveLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), applicationIniPath);
            List <string> allAppPaths = null;
            try
            {
                allAppPaths = File.ReadAllLines(appSaveLocation).ToList();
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
            return allAppPaths;
         }

        /// <summary>
        /// Takes the first line starting with appName and returns the trimmed text after its first
        /// '='. For "Name = C:\Apps\X" and appName "Name", the result is "C:\Apps\X". A line
        /// without '=', with '=' first, or with nothing after it gives null. The prefix match is
        /// case-sensitive, and a longer key that begins with appName also matches.
        /// </summary>
        private static string GetInstalledDirectory(string appName)
        {
            var applcationsPath = GetFennotraApplicationsPathInfo();
            if (applcationsPath != null && applcationsPath.Count > 0)
            {
                var appInstallPath = applcationsPath.FirstOrDefault(x => x.StartsWith(appName));
                if (!string.IsNullOrEmpty(appInstallPath))
                {
                    var equalIndex = appInstallPath.IndexOf('=');
                    if (equalIndex > 0)
                    {
                        var path = appInstallPath.Substring(equalIndex + 1).Trim();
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
        /// Null when the install directory cannot be determined; AddRegistryEntries and
        /// RemoveRegistryEntries treat that as not installed.
        /// </summary>
        protected static string GetBelnoLioInstalledPath()
        {
            return GetInstalledDirectory(BelnoLioAppName);
            
        }
       
        #endregion

    }
}
