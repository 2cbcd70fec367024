/*
 * Applies downloaded packages to the install folder and reports progress on uc2PrBar.
 * PerformUpdate downloads each listed package from mw.RepoUrl into mw.TmpDir, decodes it into a
 * .7z with the native FileCoder_DecryptNoPwd, and unpacks every archive with 7zDec.exe. It then
 * moves each Packages subfolder's folders and files over the install folder. A failed move marks
 * the result unsuccessful and edits mw.ServerRepoList, so the rewritten _repository.list no longer
 * lists that package and a later run retries it. Finally it adds access rules for Users and
 * returns whether every step succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Update
{
    /// <summary>
    /// Interaction logic for UpdtControl2.xaml
    /// </summary>
    public partial class UpdtControl2 : UserControl
    {
        /// <summary>
        /// Null until PerformUpdate sets it; log discards messages written before then.
        /// </summary>
        private string _logFile;

        /// <summary>
        /// File names whose failed move neither marks the update as failed nor changes the
        /// repository list.
        /// </summary>
        private List<string> _postUpdateFiles;

        /// <summary>
        /// Success is judged by whether the output file exists, not by the returned int.
        /// </summary>
        [DllImport("FileCoder.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int FileCoder_DecryptNoPwd(string in_file, string out_file);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetDllDirectory(string lpPathName);

        public UpdtControl2()
        {
            InitializeComponent();
            _postUpdateFiles = new List<string> { "Update.exe", "FileCoder.dll", "autoupdate.bat" };
        }

        public bool PerformUpdate(MainWindow mw, string installationFolder, List<string> updateList)
        {
            bool isSuccusfull = true;
            DoEvents();
            // Puts the install folder on the DLL search path before the first
            // FileCoder_DecryptNoPwd call resolves the library.
            SetDllDirectory(installationFolder);

            uc2PrBar.Value = 0;
            // The maximum is fixed, not derived from the number of packages.
            uc2PrBar.Maximum = 15;

            // get 7zDec from Installation folder
            string topDir = installationFolder;
            string szDec = topDir + "\\7zDec.exe";

            // get Tmp access from MainWindow, as uninstall can set this up.
            string tmpDir = mw.TmpDir;

            try
            {
                // clear Temp folder before downloading new files - this folder should not be left there
                // this clears also if the folder is a left over junk
                try
                {
                    // Clears a leftover temp folder; any failure here is ignored, and the
                    // CreateDirectory below reuses whatever remains.
                    if (Directory.Exists(tmpDir))
                    {
                        DeleteDirectory(tmpDir);
                    }
                }
                catch (Exception)
                {
                    //should not happen!
                }

                MovePrBar();

                // create logs folder if not exists
                Directory.CreateDirectory(topDir + "\\Logs");

                // One log file per day, named by the date in yyyyMMdd form and appended to across
                // runs.
                _logFile = string.Format("{0}\\Logs\\{1}.update.log", topDir, DateTime.Now.Date.ToString("yyyyMMdd"));
                log("*************************************************\n\n\n");
                log("Update started.");

                // create tmp folder for this process and continue
                Directory.CreateDirectory(tmpDir);

                // create download files
                using (var webClient = new System.Net.WebClient())
                {
                    foreach (string zfilename in updateList)
                    {
                        // Entries without '|', such as the Version line, are skipped; "A.jz|2"
                        // downloads "A.jz".
                        string[] zfilenameVer = zfilename.Split('|');

                        // download only the file(s)
                        if (zfilenameVer.Length > 1)
                        {
                            string dlzFile = zfilenameVer[0];
                            string outzFile = System.IO.Path.Combine(tmpDir, dlzFile);
                            // "A.jz" becomes "A.7z"; Replace acts on every ".jz" in the full path.
                            string out7zFile = outzFile.Replace(".jz", ".7z");

                            log($"Downloading '{dlzFile}'");
                            webClient.DownloadFile($"{mw.RepoUrl}/{dlzFile}", outzFile);
                            log($"Downloading '{dlzFile}' - done");
                            MovePrBar();

                            // decrypt. downloaded 7z file
                            log($"Decoding '{dlzFile}'");
                            FileCoder_DecryptNoPwd(outzFile, out7zFile);
                            if (!File.Exists(out7zFile))
                            {
                                // Thrown into the outer catch, which ends the whole update as
                                // failed.
                                throw new FileNotFoundException($"*** Error decoding '{dlzFile}'", out7zFile);
                            }
                            log($"Decoding '{dlzFile}' - done");
                            MovePrBar();
                        }
                    }
                    //Now download file list
                    try
                    {
                        // The old _repofiles.list is deleted first. The downloaded list is decoded
                        // into the install folder and extracted there with 7zDec "e", which
                        // flattens paths. Any failure is ignored.
                        string repolistFile = System.IO.Path.Combine(tmpDir, "_repofiles.jzlist");
                        string unzippedRepolistFile = System.IO.Path.Combine(topDir, "_repofiles.zlist");
                        string deleteListFile = System.IO.Path.Combine(topDir, "_repofiles.list");

                        if (File.Exists(deleteListFile)) File.Delete(deleteListFile);

                        webClient.DownloadFile($"{mw.RepoUrl}/_repofiles.jzlist", repolistFile);
                        if (File.Exists(repolistFile))
                        {
                            FileCoder_DecryptNoPwd(repolistFile, unzippedRepolistFile);
                            if (File.Exists(unzippedRepolistFile))
                            {
                                RunCmd(szDec, $"e \"{unzippedRepolistFile}\"", topDir);
                            }
                        }

                        MovePrBar();
                    }
                    catch (Exception)
                    {
                        //ignore - the file may not exist.
                        //this file is important when uninstalling.
                    }
                }



                // ecxtract files in 7z format from Tmp to Tmp/Packages
                foreach (string zFile in Directory.GetFiles(tmpDir, "*.7z"))
                {
                    log($"Extracting files from '{zFile}'");
                    RunCmd(szDec, $"x \"{zFile}\"", tmpDir);
                    // Pause of about one second after each archive.
                    System.Threading.Thread.Sleep(1024);
                    MovePrBar();
                    log($"Extracting files from '{zFile}' - done.");
                    MovePrBar();
                }

                // copy files from Folder process to installation folder
                string[] pFolders = Directory.GetDirectories(tmpDir + "\\Packages");
                foreach (string pDir in pFolders)
                {
                    log($"Moving files of '{pDir}' to Installation folder");

                    // copy dirs  
                    string[] sFolder = Directory.GetDirectories(pDir);
                    foreach (string spDir in sFolder)
                    {

                        try
                        {
                            // Only the subfolder's own name is kept; an existing folder with that
                            // name is removed completely before the move.
                            string destDir = Path.Combine(topDir, Path.GetFileName(spDir));

                            if (Directory.Exists(destDir))
                            {
                                DeleteDirectory(destDir);
                            }

                            MoveDirectory(spDir, destDir);
                        }
                        catch (Exception)
                        {
                            // did not move file
                            log($"*** Error moving folder '{spDir}' from '{pDir}' to Installation folder");
                            isSuccusfull = false;
                            // Example: if folder "A" fails, the entry "A.jz|2" becomes "" and the
                            // Version line becomes "Version: corrupted.". Both then differ from
                            // the server list on the next run, so "A" is downloaded again.
                            for (int i = 0; i < mw.ServerRepoList.Length; i++)
                            {
                                var packageName = Path.GetFileName(pDir);
                                if (mw.ServerRepoList[i].StartsWith($"{packageName}.jz|"))
                                {
                                    mw.ServerRepoList[i] = "";
                                }

                                else if (mw.ServerRepoList[i].StartsWith("Version:"))
                                {
                                    mw.ServerRepoList[i] = "Version: corrupted.";
                                }
                            }
                        }
                    }

                    // copy files
                    string[] sFiles = Directory.GetFiles(pDir);
                    foreach (string spFile in sFiles)
                    {
                        string sfileName = Path.GetFileName(spFile);
                        try
                        {
                            string destFile = Path.Combine(topDir, sfileName);

                            if (File.Exists(destFile))
                            {
                                File.Delete(destFile);
                            }

                            File.Move(spFile, destFile);
                        }
                        catch (Exception)
                        {
                            // did not move file

                            if (!_postUpdateFiles.Contains(sfileName))
                            {
                                isSuccusfull = false;
                                log($"*** Error moving file '{spFile}' from '{pDir}' to Installation folder");

                                for (int i = 0; i < mw.ServerRepoList.Length; i++)
                                {
                                    var packageName = Path.GetFileName(pDir);
                                    if (mw.ServerRepoList[i].StartsWith($"{packageName}.jz|"))
                                    {
                                        mw.ServerRepoList[i] = "";
                                    }
                                    else if (mw.ServerRepoList[i].StartsWith("Version:"))
                                    {
                                        mw.ServerRepoList[i] = "Version: corrupted.";

                                    }
                                }
                            }
                        }
                    }
                    log($"Moving files of '{pDir}' to Installation folder - done.");
                    MovePrBar();
                }

                // write the server repository list to _repository.list
                var repoFile = $"{installationFolder}\\_repository.list";
                if (File.Exists(repoFile))
                {
                    File.Delete(repoFile);
                }
                File.WriteAllLines(repoFile, mw.ServerRepoList);

                // Grants ReadAndExecute on the install tree and Modify on the log folder to the
                // built-in Users group.
                GrantDirAccess(installationFolder, FileSystemRights.ReadAndExecute);
                GrantDirAccess(Path.GetDirectoryName(_logFile), FileSystemRights.Modify);
                GrantFileAccess(Path.Combine(installationFolder, "BelnoLio.FennotraApp"), FileSystemRights.Modify);
            }
            catch (Exception e)
            {
                // Any exception ends all remaining steps, including the list rewrite and the
                // access grants.
                if (e.Message != null)
                {
                    log(e.Message);
                }

                if (e.InnerException != null && e.InnerException.Message != null)
                {
                    log(e.InnerException.Message);
                }
                isSuccusfull = false;
            }

            MovePrBar();

            // Logs the number of progress steps taken.
            log($"Steps: {uc2PrBar.Value}");
            var retMsg = isSuccusfull ? "Update completed successfully." : "*** Update completed with ERRORS!";
            log(retMsg);

            return isSuccusfull;
        }

        /// <summary>
        /// Entry point that wraps the path for the recursive walk below.
        /// </summary>
        private void GrantDirAccess(string fullPath, FileSystemRights fsr)
        {
            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            GrantDirInfoAccess(dInfo, fsr);
        }

        /// <summary>
        /// Adds an inheritable allow rule for built-in Users. NoPropagateInherit limits inheritance
        /// to direct children, so the method then walks every subfolder and file and adds the rule
        /// to each explicitly.
        /// </summary>
        private void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr)
        {
            var dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), fsr,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.NoPropagateInherit,
                AccessControlType.Allow));



            dInfo.SetAccessControl(dSecurity);
            dInfo.GetDirectories().ToList().ForEach(d => GrantDirInfoAccess(d, fsr));
            dInfo.GetFiles().ToList().ForEach(f => GrantFileInfoAccess(f, fsr));

        }

        private void GrantFileAccess(string fullPath, FileSystemRights fsr)
        {
            FileInfo fInfo = new FileInfo(fullPath);
            GrantFileInfoAccess(fInfo, fsr);
        }

        /// <summary>
        /// Files take the rule without inheritance flags, because a file has no children.
        /// </summary>
        private void GrantFileInfoAccess(FileInfo fInfo, FileSystemRights fsr)
        {
            var fSecurity = fInfo.GetAccessControl();
            fSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), fsr,

                AccessControlType.Allow));



            fInfo.SetAccessControl(fSecurity);

        }

        #region helpers
        /// <summary>
        /// One step per call; DoEvents repaints the bar during the synchronous work.
        /// </summary>
        private double MovePrBar()
        {
            uc2PrBar.Value++;
            DoEvents();
            return uc2PrBar.Value;
        }

        private void DoEvents()
        {
            // force refresh of UI
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }

        /// <summary>
        /// Each line is prefixed with a timestamp to the second.
        /// </summary>
        private void log(string txt)
        {
            if (!string.IsNullOrWhiteSpace(_logFile))
            {
                string datestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                File.AppendAllText(_logFile, $"{datestamp} {txt}{Environment.NewLine}");
            }
        }

        /// <summary>
        /// Blocks until the tool exits. Stdout is collected and logged as one block afterwards,
        /// while stderr lines are logged as they arrive. The final null Data from each stream
        /// produces an empty line or entry.
        /// </summary>
        private void RunCmd(string cmd, string args, string workingDir)
        {
            StringBuilder sb = new StringBuilder();

            Process process = new Process();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.FileName = cmd;
            process.StartInfo.WorkingDirectory = workingDir;
            process.StartInfo.Arguments = args;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.OutputDataReceived += (s, output) => { sb.AppendLine(output.Data); };
            process.ErrorDataReceived += (s, output) => { log(output.Data); };
            process.Start();

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            process.Close();
            log(sb.ToString());
        }

        /// <summary>
        /// Deletion can finish after Delete returns, so this polls up to 128 times at 256 ms, about
        /// 32.8 s, until the folder is gone. It always sleeps at least once.
        /// </summary>
        private void DeleteDirectory(string dir)
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            for (int i = 0; i < 128; i++)
            {
                System.Threading.Thread.Sleep(256);
                if (!Directory.Exists(dir))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Destination paths come from replacing src in each path string, and existing files are
        /// overwritten.
        /// </summary>
        private void CopyDirectory(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (string directoryPath in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(directoryPath.Replace(src, dest));
            }

            // Copy all the files.
            foreach (string filePath in Directory.GetFiles(src, "*.*", SearchOption.AllDirectories))
            {
                File.Copy(filePath, filePath.Replace(src, dest), true);
            }
        }

        /// <summary>
        /// Copy followed by delete, so if the copy fails midway the source is left in place.
        /// </summary>
        private void MoveDirectory(string src, string dest)
        {
            CopyDirectory(src, dest);
            DeleteDirectory(src);
        }

        #endregion helpers
    }
}
