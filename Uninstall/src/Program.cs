/*
 * A console tool that runs in one of two modes chosen by its arguments. With "/clear_tmp <dir>
 * [/restart]", it moves staged package contents from <dir>\Packages into the application
 * directory, grants the Users group access, prunes files not in the repo list and may relaunch
 * Update.exe. Any other arguments start an uninstall. That mode empties the application directory
 * except Logs and Uninstall.exe, removes the Office add-in keys, the shortcuts and the machine
 * environment variable, then schedules its own deletion through cmd.exe. Both modes take the
 * application directory from the key=value config file under the common application data folder,
 * which the uninstall writes back sorted.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Update;

namespace Uninstall
{
    /// <summary>
    /// All state is static: appInfo and appDir are locals of Main, and _loggerUtility is replaced
    /// once the config names the application directory.
    /// </summary>
    class Program
    {

        const string APPLICAION = "BelnoLio";
        const string OldJONASAPP = "Fennotra Document";
        const string NewJONASAPP = "Fennotra Documents";
        const string DISPLAY_NAME = "Fennotra Document";
        /// <summary>
        /// Broadcast window handle and setting-change message id, used together to tell running
        /// windows that environment variables changed.
        /// </summary>
        const int HWND_BROADCAST = 0xFFFF;
        const uint WM_SETTINGCHANGE = 0x001A;

        static List<String> PostUpdateFiles = new List<String> { "Update.exe", "FileCoder.dll", "autoupdate.bat" };

        /// <summary>
        /// SendNotifyMessage returns without waiting for other threads' windows to process the
        /// message, so a hung window cannot block the uninstaller.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SendNotifyMessage(
            IntPtr hWnd,
            uint Msg, // unsigned integer
            UIntPtr wParam, // word
            string lParam // long pointer
            );

        /// <summary>
        /// Starts with no directory; Main swaps in an instance bound to the application directory
        /// once that is known, so earlier log calls go to this first instance.
        /// </summary>
        private static LoggerUtility _loggerUtility { get; set; } = new LoggerUtility(null, "uninstaller");


        /// <summary>
        /// args[0] picks the mode: "/clear_tmp" also needs a second argument, and anything else,
        /// including no arguments, runs the uninstall branch.
        /// </summary>
        static void Main(string[] args)
        {
            //Get Data from Applications.cfg
            Dictionary<string, string> appInfo = new Dictionary<string, string>();
           
            var appDir = string.Empty;

            var appCfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                               "Fennotra Software\\Applications.cfg");

            if (File.Exists(appCfgPath))
            {
                foreach (var line in File.ReadAllLines(appCfgPath))
                {
                    // Splits at the first '=' only, so a value may itself contain '='. Lines
                    // without '=' are dropped, and a repeated key keeps its last value. Example:
                    // "X = D:\App" gives key "X" and value "D:\App".
                    var keyValue = line.Split(new[] { '=' }, 2);
                    if (keyValue.Count() > 1)
                    {
                        appInfo[keyValue[0].Trim()] = keyValue[1].Trim();
                    }
                }

                // appDir stays empty when the file or the entry is missing, and the uninstall
                // branch then skips all directory, registry and shortcut cleanup.
                if (appInfo.ContainsKey(APPLICAION))
                {
                    appDir = appInfo[APPLICAION];
           

                    _loggerUtility = new LoggerUtility(appDir,"uninstaller");
                    _loggerUtility.Log("------------------------------------------------------------");
                    foreach (var arg in args)
                    {
                        _loggerUtility.Log("Args -> " + arg);
                    }
            }
            }
           
            // Shortcut file names that DeleteRepoFiles must keep, since CreatingShortcuts places
            // one of them in the install folder itself.
            var oldShortcutFileName = "Fennotra Document.lnk";
            var newShortcutFileName = "Fennotra Documents.lnk";


            if (args != null && args.Length > 1 && args[0]== "/clear_tmp" )
            {
                var updateRestartRequired = false;
                var extPackageDir = args[1];
                
                _loggerUtility.Log("Clear Tmp started ->["+ extPackageDir+"]");
                var tempRepoPackages = Path.Combine(extPackageDir, "Packages");
                // Nothing happens in this mode unless the Packages subfolder exists; the staging
                // folder is then neither moved nor deleted.
                if (Directory.Exists(tempRepoPackages))
                {
                    foreach (var file in Directory.EnumerateFiles(extPackageDir))
                    {
                        _loggerUtility.Log($"Files in : {extPackageDir} : {file}");
                    }

                    // Counts any file directly in extPackageDir whose path contains CORE in any
                    // letter case; the test runs on the full path, so CORE inside extPackageDir
                    // itself also counts.
                    var existingUpdateExeFiles =
                        Directory.EnumerateFiles(extPackageDir).Where(t => t.ToUpper().Contains("CORE"));

                    updateRestartRequired = existingUpdateExeFiles.Any();

                    _loggerUtility.Log($"Restart Updater: {updateRestartRequired}");

                    // The layout is Packages\<package>\<items>, and each package's items land
                    // directly in appDir; for example, Packages\P1\bin becomes appDir\bin. A
                    // package processed later overwrites a same-named item from an earlier one.
                    var dirsToMove = Directory.GetDirectories(tempRepoPackages);
                    // Waits 4096 ms before touching any installed file.
                    Thread.Sleep(4 * 1024);
                    foreach (var dirToMove in dirsToMove)
                    {
                        //Directories
                        foreach (var dir in Directory.GetDirectories(dirToMove))
                        {
                            try
                            {
                                var destDir = Path.Combine(appDir, Path.GetFileName(dir));

                                // Directory.Move fails when the destination exists, so the
                                // installed copy is deleted first. A failure is logged, leaves
                                // that item in the staging folder and the loop continues.
                                if (Directory.Exists(destDir))
                                {
                                    Directory.Delete(destDir, true);
                                }
                                Directory.Move(dir, destDir);
                            }
                            catch (Exception ex)
                            {
                                _loggerUtility.Log(ex.Message);
                                _loggerUtility.Log(ex.StackTrace);
                            }
                        }
                        //Files
                        foreach (var file in Directory.GetFiles(dirToMove))
                        {
                            var fileName = Path.GetFileName(file);
                            try
                            {
                                var destFilePath = Path.Combine(appDir, fileName);
                                // File.Move also refuses an existing destination, hence the
                                // delete; failures are logged per file.
                                if (File.Exists(destFilePath))
                                {
                                    File.Delete(destFilePath);
                                }

                                File.Move(file, destFilePath);
                            }
                            catch (Exception ex)
                            {
                                _loggerUtility.Log(ex.Message);
                                _loggerUtility.Log(ex.StackTrace);
                            }
                        }
                    }

                    // Each grant walks its whole tree. The first failure, such as a missing Logs
                    // folder or app file, silently skips the grants after it.
                    try
                    {
                        GrantDirAccess(appDir, FileSystemRights.ReadAndExecute);
                        GrantDirAccess(Path.Combine(appDir, "Logs"), FileSystemRights.Modify);
                        GrantFileAccess(Path.Combine(appDir, $"{APPLICAION}.FennotraApp"), FileSystemRights.Modify);
                    }
                    catch (Exception)
                    {
                    }
                    //copy ends

                    try
                    {
                        //delete packages folder
                        if (Directory.Exists(extPackageDir))
                        {
                            // Removes the whole staging folder, including anything that failed to
                            // move.
                            Directory.Delete(extPackageDir, true);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Prunes appDir against _repofiles.list while keeping both shortcut file
                    // names.
                    DeleteRepoFiles(appDir, oldShortcutFileName, newShortcutFileName);
                    // When /restart is the third argument, the updater is not relaunched even if a
                    // CORE file was found.
                    if (args.Length > 2 && args[2] == "/restart")
                    {
                        _loggerUtility.Log("Updater has been restarted");

                        updateRestartRequired = false;
                    }

                    if (updateRestartRequired)
                    {
                        _loggerUtility.Log($"Restart updater : {extPackageDir} : {updateRestartRequired}");
                        if (!string.IsNullOrEmpty(appDir))
                        {
                            _loggerUtility.Log("Restart");
                            StartUpdateExe(appDir);
                        }
                        else
                        {
                            _loggerUtility.Log($"AppDir Not Found, Restart updater : {updateRestartRequired}");
                        }
                    }

                }

            
            }
            else
            {

                _loggerUtility.Log("------------------------- Unistall Application -----------------------------------");
                if (!string.IsNullOrEmpty(appDir))
                {
                    if (Directory.Exists(appDir))
                    {
                        _loggerUtility.Log("Delete Directories in [" + appDir + "]");
                        //delete folders
                        foreach (var directory in Directory.GetDirectories(appDir))
                        {
                            try
                            {
                                // Logs is skipped, so log files, including this run's, remain
                                // after uninstall.
                                if (!Path.GetFileName(directory).Equals("Logs"))
                                {
                                    Directory.Delete(directory, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                _loggerUtility.Log(ex.Message);
                                _loggerUtility.Log(ex.StackTrace);
                            }
                        }

                        //delete files
                        _loggerUtility.Log("Delete Files in [" + appDir + "]");
                        foreach (var file in Directory.GetFiles(appDir))
                        {
                            try
                            {
                                // Uninstall.exe is kept here and removed later by the delayed
                                // cmd.exe delete; the test matches the end of the full path.
                                if (!file.EndsWith("\\Uninstall.exe"))
                                {
                                    File.Delete(file);
                                }

                            }
                            catch (Exception ex)
                            {
                                _loggerUtility.Log(ex.Message);
                                _loggerUtility.Log(ex.StackTrace);
                            }
                        }

                        //delete office Registry values
                        try
                        {
                            _loggerUtility.Log("RemoveRegistryEntries");
                            // Unregisters the Office add-in. It reads the install path from the
                            // config file, which has not been rewritten yet at this point.
                            var jdAddonInstallHelper = new JDAddonInstallHelper();
                            jdAddonInstallHelper.RemoveRegistryEntries();
                        }
                        catch (Exception ex)
                        {
                            _loggerUtility.Log(ex.Message);
                            _loggerUtility.Log(ex.StackTrace);
                        }

                        //delete startmenu shortcut
                        try
                        {
                            _loggerUtility.Log("Remove StartMenu Shortcut");
                            // Removes both the singular and the plural link names from the
                            // all-users Start Menu subfolder.
                            var allUserStartMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
                            var oldShortcutFile = Path.Combine(allUserStartMenuPath, "Fennotra Software", OldJONASAPP + ".lnk");
                            var newShortcutFile = Path.Combine(allUserStartMenuPath, "Fennotra Software", NewJONASAPP + ".lnk");

                            if (File.Exists(oldShortcutFile))
                            {
                                File.Delete(oldShortcutFile);
                            }
                            if (File.Exists(newShortcutFile))
                            {
                                File.Delete(newShortcutFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            _loggerUtility.Log(ex.Message);
                            _loggerUtility.Log(ex.StackTrace);
                        }

                        //delete Desktop shortcut
                        try
                        {
                            _loggerUtility.Log("Remove Desktop Shortcut");
                            // Same two link names, from the all-users desktop.
                            var oldShortcutFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), OldJONASAPP + ".lnk");
                            var newShortcutFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), NewJONASAPP + ".lnk");

                            if (File.Exists(oldShortcutFile))
                            {
                                File.Delete(oldShortcutFile);
                            }
                            if (File.Exists(newShortcutFile))
                            {
                                File.Delete(newShortcutFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            _loggerUtility.Log(ex.Message);
                            _loggerUtility.Log(ex.StackTrace);
                        }

                        //remove Send to Shortcut
                        try
                        {
                            _loggerUtility.Log("Remove SendTo Shortcut");
                            var allUsersDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                            if (!string.IsNullOrEmpty(allUsersDesktopPath))
                            {
                                var sendToPathInUserProfile = @"AppData\Roaming\Microsoft\Windows\SendTo";
                                // Derives the profiles root by cutting the all-users desktop path
                                // at "Public"; for example, C:\Users\Public\Desktop gives
                                // C:\Users\. Each folder under that root with an
                                // AppData\Roaming\Microsoft\Windows\SendTo subfolder is cleaned.
                                // This also reaches SendTo folders of users other than the one
                                // CreateSendToShortcut ran for.
                                var profileDir = allUsersDesktopPath.Substring(0, allUsersDesktopPath.IndexOf("Public"));
                                var sendToPaths = Directory.EnumerateDirectories(profileDir)
                                    .Select(userDir => Path.Combine(userDir, sendToPathInUserProfile))
                                    .Where((sendToDir) => Directory.Exists(sendToDir)).ToList();

                                foreach (var sendToDir in sendToPaths)
                                {
                                    // Per-folder try, so an inaccessible profile does not stop the
                                    // remaining ones.
                                    try
                                    {
                                        var oldShortcutFile = Path.Combine(sendToDir, OldJONASAPP + ".lnk");
                                        var newShortcutFile = Path.Combine(sendToDir, NewJONASAPP + ".lnk");

                                        if (File.Exists(oldShortcutFile))
                                        {
                                            File.Delete(oldShortcutFile);
                                            _loggerUtility.Log("Deleted shortcuts SendTo - Path : " + oldShortcutFile);
                                        }
                                        if (File.Exists(newShortcutFile))
                                        {
                                            File.Delete(newShortcutFile);
                                            _loggerUtility.Log("Deleted shortcuts SendTo - Path : " + newShortcutFile);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _loggerUtility.Log(ex.Message);
                                        _loggerUtility.Log(ex.StackTrace);
                                    }
                                }

                            }

                        }
                        catch (Exception ex)
                        {
                            _loggerUtility.Log(ex.Message);
                            _loggerUtility.Log(ex.StackTrace);
                        }

                        //remove environment variables registry
                        using (Microsoft.Win32.RegistryKey environmentKey =
    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
        @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", true))
                        {
                            try
                            {
                                _loggerUtility.Log("Remove Environment Variable [BelnoLioPath]");
                                if (environmentKey != null)
                                {
                                    environmentKey.DeleteValue("BelnoLioPath");
                                    // Broadcasts WM_SETTINGCHANGE with "Environment" so running
                                    // programs such as Explorer reload environment variables.
                                    SendNotifyMessage((IntPtr)HWND_BROADCAST,
                                                    WM_SETTINGCHANGE, (UIntPtr)0, "Environment");
                                }

                            }
                            catch (Exception ex)
                            {
                                _loggerUtility.Log(ex.Message);
                                _loggerUtility.Log(ex.StackTrace);
                            }
                        }

                        //uninstall C:\Program Data\Applications.cfg file
                        if (appInfo.ContainsKey(APPLICAION))
                        {
                            appInfo.Remove(APPLICAION);
                            // updateentry in ProgramData file.
                        }
                        {
                            // Uses the 8.3 short form of the path when the API can produce one,
                            // otherwise the long path.
                            var shortPath = GetShortPathName(Path.Combine(appDir, "Uninstall.exe"));

                            // ping with -n 4 delays del by about three seconds, giving this
                            // process time to exit so Uninstall.exe is no longer in use. The
                            // working directory is the user's desktop, outside appDir.
                            var selfDeleteArgs =
                                $"/c \"ping 127.0.0.1 -n 4 > nul & del /s /q \"{shortPath}\"\"";

                            StartProcess("cmd.exe", selfDeleteArgs, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                        }
                    }
                }

                // Runs even when appDir is empty, once for each of the two product names.
                UpdateUninstall oldUninstall = new UpdateUninstall(OldJONASAPP, appDir);
                oldUninstall.DeleteAllUninstalls();

                UpdateUninstall newUninstall = new UpdateUninstall(NewJONASAPP, appDir);
                newUninstall.DeleteAllUninstalls();

                // Rewrites the config as sorted key=value lines, only when the file already
                // exists. For example, entries B=2 and A=1 become A=1 then B=2. Lines without '='
                // in the original are not written back.
                var applicationLines = appInfo.Select(p1 => p1.Key + "=" + p1.Value)
                 .OrderBy(p => p).ToList();
                if (File.Exists(appCfgPath))
                    File.WriteAllLines(appCfgPath, applicationLines);
            }

            

        }
        /// <summary>
        /// Deletes every file under appDir whose relative path is not listed in _repofiles.list,
        /// except files under Logs\, 7zDec.exe, _repository.list and filePaths. Does nothing when
        /// the list file is absent; errors before the deletes are logged, and per-file delete
        /// failures are ignored.
        /// </summary>
        public static void DeleteRepoFiles(string appDir,params string[] filePaths)
        {
            try
            {
                var listPath = Path.Combine(appDir, "_repofiles.list");
                if (File.Exists(listPath))
                {
                    List<string> filesToKeep = File.ReadAllLines(listPath).ToList();
                    filesToKeep.AddRange(new[] { "7zDec.exe", "_repository.list" }.Concat(filePaths));
                    List<string> filesToDelete = new List<string>();
                    foreach (var file in Directory.GetFiles(appDir, "*.*", SearchOption.AllDirectories))
                    {
                        // Strips appDir plus one separator, so appDir C:\App and file
                        // C:\App\bin\a.dll give bin\a.dll; appDir must therefore not end in a
                        // backslash. Matching against the list is exact and case-sensitive.
                        var relativeFilePath = file.Substring(appDir.Length + 1);
                        if (!relativeFilePath.StartsWith(@"Logs\") && !filesToKeep.Contains(relativeFilePath))
                        {
                            filesToDelete.Add(file);
                        }
                    }

                    foreach (var filePathToDelete in filesToDelete)
                    {
                        try
                        {
                            // The entry is already absolute, and Path.Combine returns a rooted
                            // second argument unchanged, so this deletes that same file.
                            File.Delete(Path.Combine(appDir, filePathToDelete));
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _loggerUtility.Log(ex.Message);
                _loggerUtility.Log(ex.StackTrace);
            }
        }

        /// <summary>
        /// Win32 call that writes the short path into the buffer and returns its length, or 0 on
        /// failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetShortPathName(string path, StringBuilder shortPath, int shortPathLength);

        /// <summary>
        /// The buffer is sized to the long path plus a terminator. A result of 0, e.g. for a
        /// missing file, returns the long path unchanged.
        /// </summary>
        public static string GetShortPathName(string longPath)
        {
            var shortPath = new StringBuilder(longPath.Length + 1);
            var result = GetShortPathName(longPath, shortPath, shortPath.Capacity);
            if (result == 0)
                return longPath;
            return shortPath.ToString();
        }

        private static void GrantDirAccess(string fullPath, FileSystemRights fsr)
        {
            GrantDirInfoAccess(new DirectoryInfo(fullPath), fsr);
        }

        /// <summary>
        /// Adds an allow rule for BUILTIN\Users with rights fsr, inherited only by direct child
        /// folders and files because of NoPropagateInherit. It then recurses so that every folder
        /// and file deeper in the tree also gets an explicit rule.
        /// </summary>
        private static void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr)
        {
            var dSecurity = dInfo.GetAccessControl();

            dSecurity.AddAccessRule(new FileSystemAccessRule(
                                        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                                        fsr,
                                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                        PropagationFlags.NoPropagateInherit,
                                        AccessControlType.Allow));

            dInfo.SetAccessControl(dSecurity);

            dInfo.GetDirectories().ToList().ForEach((d) =>
            {
                GrantDirInfoAccess(d, fsr);
            }
            );

            dInfo.GetFiles().ToList().ForEach((f) =>
            {
                GrantFileInfoAccess(f, fsr);
            });
        }

        private static void GrantFileAccess(string fullPath, FileSystemRights fsr)
        {
            GrantFileInfoAccess(new FileInfo(fullPath), fsr);
        }

        /// <summary>
        /// Adds an explicit allow rule for BUILTIN\Users on one file; a file takes no inheritance
        /// flags.
        /// </summary>
        private static void GrantFileInfoAccess(FileInfo fInfo, FileSystemRights fsr)
        {
            var fSecurity = fInfo.GetAccessControl();

            fSecurity.AddAccessRule(new FileSystemAccessRule(
                                        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                                        fsr,
                                        AccessControlType.Allow));

            fInfo.SetAccessControl(fSecurity);
        }

        /// <summary>
        /// Starts Update.exe from appDir with /restart when it exists; otherwise nothing happens.
        /// </summary>
        private static void StartUpdateExe(string appDir)
        {
            _loggerUtility.Log($"StartUpdateExe : { appDir } : { true}");
            var updateExePath = Path.Combine(appDir, "Update.exe");


            if (File.Exists(updateExePath))
            {
                StartProcess(updateExePath, "/restart", appDir);
            }

        }
        /// <summary>
        /// Starts the process hidden and without the shell, and does not wait for it. Close frees
        /// the Process object's resources but leaves the started process running.
        /// </summary>
        private static void StartProcess(string cmd, string args, string workingDir)
        {
            Process pcmd = new Process();
            pcmd.StartInfo.CreateNoWindow = true;
            pcmd.StartInfo.UseShellExecute = false;
            pcmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            pcmd.StartInfo.FileName = cmd;
            pcmd.StartInfo.WorkingDirectory = workingDir;
            pcmd.StartInfo.Arguments = args;
            pcmd.Start();
            pcmd.Close();
        }
    }
}
