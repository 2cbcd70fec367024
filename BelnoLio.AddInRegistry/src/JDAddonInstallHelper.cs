/*
 * Registers the product's VSTO add-ins with Word, Excel and Outlook under the current user's
 * Office Addins registry keys, places a SendTo shortcut to its context-menu executable, and undoes
 * both. Registration finds each Office executable through its App Paths entry and decides 32- or
 * 64-bit from the Click-to-Run platform value or from the executable path. It then writes or
 * deletes the add-in subkey in the matching registry view. GetRegistryKey is the shared lookup: it
 * tries the 64-bit view first when asked to and falls back to the 32-bit view. The SendTo part
 * deletes any existing shortcuts before creating a new one and keeps a marker file, holding the
 * SendTo folder path, under the common application data folder.
 */
using System;
using System.IO;
using BelnoLio.AddIn.Helper;
using Microsoft.Win32;
using IWshRuntimeLibrary;
using File = System.IO.File;
namespace BelnoLio.AddInRegistry
{

    /// <summary>
    /// Holds no state, so its instance methods can be called in any order and on any instance.
    /// </summary>
    public class JDAddonInstallHelper
    {
        /// <summary>
        /// Doubles as the shortcut name, so CreateAppShortcut produces "Fennotra Documents.lnk",
        /// the same file name that BelnoLioShortcutFileName later deletes.
        /// </summary>
        private const string BelnoLioDisplayName = "Fennotra Documents";
        /// <summary>
        /// Subfolder of the install path that holds both the per-application VSTO manifests and the
        /// Window folder with the SendTo executable.
        /// </summary>
        private const string BelnoLioAddonDirectory = "AddIns";
        /// <summary>
        /// Legacy shortcut name; it is removed alongside the current one but never created.
        /// </summary>
        private const string OldBelnoLioShortcutFileName = "BelnoLio.lnk";
        private const string BelnoLioShortcutFileName = "Fennotra Documents.lnk";
        #region Office Add-in registry
        /// <summary>
        /// Returns without touching the registry when no install path is found. An exception from
        /// one application stops the remaining ones and reaches Main, which sets exit code 1.
        /// </summary>
        public void AddRegistryEntries()
        {
            string belnoLioInstalledPath = GetBelnoLioInstalledPath();
            if (string.IsNullOrEmpty(belnoLioInstalledPath))
            {
                Console.WriteLine("Fennotra Documents is not installed");
                return;
            }
            AddAppRegistry(OfficeApplication.Word, belnoLioInstalledPath);
            AddAppRegistry(OfficeApplication.Excel, belnoLioInstalledPath);
            AddAppRegistry(OfficeApplication.Outlook, belnoLioInstalledPath);
        }

        /// <summary>
        /// An application with no App Paths entry is skipped silently. The bitness decides which
        /// registry view CreateKey writes into.
        /// </summary>
        protected void AddAppRegistry(OfficeApplication officeApp, string fennotraAddonInstallPath)
        {
            try
            {
                string officeAppPath = GetInstalledOfficeAppPath(officeApp);
                bool check64bitRegistry = IsOfficeApplication64bit(officeAppPath);
                if (!String.IsNullOrEmpty(officeAppPath))
                {
                    CreateKey(officeApp.ToString(), fennotraAddonInstallPath, check64bitRegistry);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// The install path is only checked here and is not needed for removal, so entries are left
        /// in place once the product's path can no longer be found.
        /// </summary>
        public void RemoveRegistryEntries()
        {

            if(string.IsNullOrEmpty(GetBelnoLioInstalledPath()))
            {
                Console.WriteLine("Fennotra Documents is not installed");
                return;
            }
            RemoveAppRegistry(OfficeApplication.Word);
            RemoveAppRegistry(OfficeApplication.Excel);
            RemoveAppRegistry(OfficeApplication.Outlook);
        }

        /// <summary>
        /// Uses the same bitness test as registration so that the key is deleted from the view it
        /// was written to.
        /// </summary>
        protected void RemoveAppRegistry(OfficeApplication officeApp)
        {
            try
            {
                string officeAppPath = this.GetInstalledOfficeAppPath(officeApp);
                bool check64bitRegistry = IsOfficeApplication64bit(officeAppPath);
                if (!String.IsNullOrEmpty(officeAppPath))
                {
                    RemoveKey(officeApp.ToString(), check64bitRegistry);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Any enum value other than the three known ones throws. Returns null when neither
        /// registry hive lists the executable, which makes both callers skip that application.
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
                    throw new NotImplementedException();
            }

            return GetMSOfficeAppInstallDirectory(exeName);
        }

        /// <summary>
        /// Returns the default value of the App Paths entry, looking in the current-user hive first
        /// and the machine hive second. Each hive is searched in the 64-bit view and then the
        /// 32-bit view.
        /// </summary>
        private string GetMSOfficeAppInstallDirectory(string appKey)
        {
            string officeAppPath = null;
            string officeAppsKeyPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\" + appKey;
            try
            {
                using (RegistryKey key = GetRegistryKey(RegistryHive.CurrentUser, officeAppsKeyPath))
                {
                    if (key != null)
                    {
                        // A key without a default value gives null, and the machine hive is tried.
                        officeAppPath = key.GetValue(string.Empty)?.ToString();
                    }
                }

                if (String.IsNullOrEmpty(officeAppPath))
                {
                    using (RegistryKey key = GetRegistryKey(RegistryHive.LocalMachine, officeAppsKeyPath))
                    {
                        if (key != null)
                        {
                            officeAppPath = key.GetValue(string.Empty)?.ToString();
                        }
                    }
                }
                
                
            }
            catch (Exception)
            {
                throw;
            }

            return officeAppPath;
        }

        /// <summary>
        /// A LoadBehavior of 3 makes Office load the add-in at startup. The "|vstolocal" suffix
        /// makes the VSTO runtime use the manifest in place instead of a ClickOnce cache.
        /// </summary>
        protected bool CreateKey(string appName, string fennotraAddonInstallPath, bool check64bit)
        {
            // For Word the manifest becomes
            // "<install>\AddIns\Word\BelnoLio.Word.AddIn.vsto|vstolocal" under the subkey
            // "BelnoLio.Word.AddIn".
            return CreateKey
            (
                $@"Software\Microsoft\Office\{appName}\Addins",
                $@"BelnoLio.{appName}.AddIn",
                $@"{Path.Combine(fennotraAddonInstallPath, BelnoLioAddonDirectory, $@"{appName}\BelnoLio.{appName}.AddIn.vsto")}|vstolocal",
                check64bit
            );
        }

        protected bool CreateKey
        (
           string addinSubKeyValue,
            string fennotraAddinSubKey,
            string manifestFilePath,
            bool check64bit
        )
        {
            // If the Addins key is missing from both views it is created, as an Office that has
            // not loaded an add-in yet has no per-user Addins key.
            using (RegistryKey key = GetRegistryKey(RegistryHive.CurrentUser, addinSubKeyValue, true, check64bit)
                ?? GetRegistryKey(RegistryHive.CurrentUser, string.Empty, true, check64bit).CreateSubKey(addinSubKeyValue))
            {
                // An existing add-in subkey is left unchanged and false is returned, so a repeated
                // install does not rewrite the manifest path or LoadBehavior.
                if (key.OpenSubKey(fennotraAddinSubKey) == null)
                {
                    // Returns true only when the subkey is newly created here and all four values
                    // are written.
                    RegistryKey addinKey = key.CreateSubKey(fennotraAddinSubKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

                    if (addinKey != null)
                    {
                        addinKey.SetValue
                        (
                            "Description",
                            fennotraAddinSubKey,
                            RegistryValueKind.String
                        );
                        addinKey.SetValue
                        (
                            "FriendlyName",
                            fennotraAddinSubKey,
                            RegistryValueKind.String
                        );
                        addinKey.SetValue
                        (
                            "LoadBehavior",
                            3,
                            RegistryValueKind.DWord
                        );
                        addinKey.SetValue
                        (
                            "Manifest",
                            manifestFilePath,
                            RegistryValueKind.String
                        );
                        addinKey.Dispose();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Deleting with throwOnMissing set to false makes removal a no-op when the add-in was
        /// never registered or the Addins key is absent.
        /// </summary>
        protected void RemoveKey(string appName, bool check64bit)
        {
            string addinSubKeyValue = $@"Software\Microsoft\Office\{appName}\Addins";
            string fennotraAddinSubKey = $@"BelnoLio.{appName}.AddIn";

            using (RegistryKey key = GetRegistryKey(RegistryHive.CurrentUser, addinSubKeyValue, true, check64bit))
            {
                if (key != null)
                {
                    key.DeleteSubKey(fennotraAddinSubKey, false);
                }
            }
        }

        /// <summary>
        /// On a 64-bit OS with check64BitRegistry true, the 64-bit view is tried first and the
        /// 32-bit view only when that yields null. Otherwise only the 32-bit view is opened, which
        /// on a 32-bit OS is the only view. Returns null when the key is in neither view.
        /// </summary>
        protected static RegistryKey GetRegistryKey
        (
            RegistryHive topLevelNode,
            string keyName,
            bool writeable = false,
            bool check64BitRegistry = true
        )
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
            // OpenSubKey returns null for a missing key; a missing write permission raises an
            // exception instead.
            return RegistryKey.OpenBaseKey(topLevelNode, registryView).OpenSubKey(keyName, writeable);
        }

        /// <summary>
        /// The Click-to-Run Platform value wins: anything other than "x86" counts as 64-bit.
        /// Without that value, an Office application whose path contains "(x86)" is 32-bit.
        /// </summary>
        protected static bool IsOfficeApplication64bit(string applicationPath)
        {
            // The platform value is machine-wide, so whenever it exists all three applications get
            // the same answer. For example "x64" gives true, while with no value a path under
            // "Program Files (x86)" gives false and a null path also gives false.
            string officePlatform = GetOfficeApplicationPlatform();

            if (!String.IsNullOrEmpty(officePlatform))
            {
                return officePlatform == "x86" ? false : true;
            }

            return (!string.IsNullOrEmpty(applicationPath) && !applicationPath.Contains("(x86)"));
        }

        /// <summary>
        /// Reads from the machine hive, trying the 64-bit view first. Returns null when
        /// Click-to-Run is not present or has no Platform value.
        /// </summary>
        protected static string GetOfficeApplicationPlatform()
        {
            using (RegistryKey key = GetRegistryKey(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
            {
                if (key != null)
                {
                    object officePlatform = key.GetValue("Platform");

                    if (officePlatform != null)
                    {
                        return officePlatform.ToString();
                    }
                }
            }

            return null;
        }

        protected static String GetBelnoLioInstalledPath()
        {
            return JDAddinHelper.GetBelnoLioApplicationPath();
        }
        #endregion

        #region SendTo shortcut
        /// <summary>
        /// Both the legacy and the current shortcut names are checked. Any exception is swallowed,
        /// so uninstall still goes on to the registry removal and install still goes on to create
        /// the new shortcut.
        /// </summary>
        public void RemoveSendToShortcut()
        {
            try
            {
                string sendToPath = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
                string oldShortcutFilePath = System.IO.Path.Combine(sendToPath, OldBelnoLioShortcutFileName);
                string newShortcutFilePath = System.IO.Path.Combine(sendToPath, BelnoLioShortcutFileName);

                if (File.Exists(oldShortcutFilePath))
                {
                    RemoveSendToFromPath(oldShortcutFilePath);
                }
                if (File.Exists(newShortcutFilePath))
                {
                    RemoveSendToFromPath(newShortcutFilePath);
                }


            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// A failure deleting the shortcut propagates to the caller. A failure deleting the marker
        /// is only printed.
        /// </summary>
        public void RemoveSendToFromPath(string filePath)
        {

            File.Delete(filePath);

            Console.WriteLine($"Deleted shortcuts SendTo - Path : {filePath}");

            try
            {
                // The marker is the file that AddSendToShortcut writes; it is removed together
                // with any shortcut, so it is deleted only if a shortcut existed.
                string isConfiguredForSendToConfigFile = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Fennotra Software\\SendToPath");
                if (File.Exists(isConfiguredForSendToConfigFile))
                {
                    File.Delete(isConfiguredForSendToConfigFile);
                }

            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
                Console.WriteLine(exp.StackTrace);
            }

        }

        public void AddSendToShortcut()
        {
            string belnoLioPath = GetBelnoLioInstalledPath();
            string sendToPath = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
            string windowFolder = @"Window";
            string exeFileName = "BelnoLio.Window.ContextMenu.exe";
            string exeFilePath = Path.Combine(belnoLioPath, BelnoLioAddonDirectory, windowFolder, exeFileName);

            // Clearing first means the old-named shortcut does not remain next to the new one.
            RemoveSendToShortcut(); //remove old shortcuts;
            // When the executable is missing, no shortcut is created, no marker is written and
            // nothing is printed.
            if (File.Exists(exeFilePath))
            {
                //create the shortcut file
                CreateAppShortcut(BelnoLioDisplayName, sendToPath, exeFilePath, Path.GetDirectoryName(exeFilePath));
                Console.WriteLine($"Created shortcuts SendTo - Path : {sendToPath}");

                try
                {
                    //send to success
                    string isConfiguredForSendToConfigFile = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Fennotra Software\\SendToPath");
                    // An existing marker is left as it is, so it keeps the folder path it was
                    // first written with.
                    if (!File.Exists(isConfiguredForSendToConfigFile))
                    {
                        // Fails if the "Fennotra Software" folder does not exist; the error is
                        // printed and the shortcut is kept.
                        System.IO.StreamWriter file = new System.IO.StreamWriter(File.Create(isConfiguredForSendToConfigFile));
                        file.WriteLine(sendToPath);
                        file.Close();
                    }

                }
                catch (Exception exp)
                {
                    Console.WriteLine(exp.Message);
                    Console.WriteLine(exp.StackTrace);
                }
            }
        }

        /// <summary>
        /// Any existing shortcut of the same name is deleted first. The icon comes from the target
        /// executable, and WindowStyle 3 opens the target maximized.
        /// </summary>
        public static void CreateAppShortcut(string shortcutName, string shortcutPath, string targetFileLocation, string installDir)
        {
            string shortcutLocation = System.IO.Path.Combine(shortcutPath, shortcutName + ".lnk");
            if (File.Exists(shortcutLocation))
            {
                File.Delete(shortcutLocation);
            }

            IWshShell wshShell = new IWshRuntimeLibrary.WshShell();
            IWshShortcut shortcut = wshShell.CreateShortcut(shortcutLocation) as IWshShortcut;

            shortcut.IconLocation = targetFileLocation;
            shortcut.Description = BelnoLioDisplayName;
            shortcut.TargetPath = targetFileLocation;
            shortcut.WorkingDirectory = installDir;
            shortcut.WindowStyle = 3;

            shortcut.Save();

        }
        #endregion

        /// <summary>
        /// Member names are used through ToString in the Addins key path and subkey name, so
        /// renaming a member changes where entries are written and removed.
        /// </summary>
        protected enum OfficeApplication : int
        {
            Word = 0,
            Excel = 1,
            Outlook = 2
        }
    }
}
