/*
 * Runs an update wizard. The constructor reads the command-line flags, finds the install folder
 * and a native-app marker in a shared Applications.cfg, loads the local repository list, and asks
 * updtControl1 for the server list and version. NextStep works out which server entries are new
 * and sends a close command over named pipes to each matching local instance. It then hands the
 * new entries to updtControl2.PerformUpdate. On success it appends the hosting URL to a version
 * script, refreshes the uninstall entry and installs shortcuts. With /auto or /restart the flow
 * runs without clicks through queued dispatcher calls, and the window closes itself.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Update
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Private Properties
        /// <summary>
        /// Key matched in Applications.cfg to find AppDir; also used in the header text and in the
        /// pattern that selects which named pipes receive the close command.
        /// </summary>
        private const string APPLICAION = "BelnoLio";
        /// <summary>
        /// Display name of the uninstall entry whose version is rewritten after an update.
        /// </summary>
        private const string DISPLAY_NAME = "Fennotra Documents";
        private const string ENV_VAR_KEY = "FennotraWebApi";
        /// <summary>
        /// Fallback used by UpdateVersionFileWithHostingServerUrl when neither the machine nor the
        /// user environment variable is set.
        /// </summary>
        private const string DEFAULT_HOST_URL = "https://apps.docportal.example";
        private const string TOKEN = "YOUR_APP_TOKEN";
        /// <summary>
        /// Set only after a successful shortcut install, so repeated calls (auto path, NextStep,
        /// Window_Closing) do the work at most once, while a failed attempt is retried.
        /// </summary>
        private bool _installedShortcuts = false;
        #endregion

        #region Public Properties
        /// <summary>
        /// Assigned only from Applications.cfg; it stays null when the file or the entry is
        /// missing, and then no local list is loaded.
        /// </summary>
        public string AppDir { get; set; }

        public bool AutoUpdate { get; set; }

        public bool IsRestarted { get; set; }

        /// <summary>
        /// Base address for package downloads. It is not assigned in this class; NextStep skips
        /// downloading while it is null or empty.
        /// </summary>
        public string RepoUrl { get; set; }

        /// <summary>
        /// Fixed folder under the user temp path; PerformUpdate wipes and recreates it, and
        /// Window_Closing passes it to Uninstall.exe for clearing.
        /// </summary>
        public string TmpDir { get; set; }

        /// <summary>
        /// Entries look like "name.jz|..." plus one "Version:" line. PerformUpdate edits this array
        /// in place for failed packages and writes it out as the new _repository.list.
        /// </summary>
        public string[] ServerRepoList { get; set; }

        /// <summary>
        /// Trimmed lines of the local _repository.list; a server entry equal to one of these counts
        /// as already installed.
        /// </summary>
        public List<string> LocalRepoList { get; set; }

        /// <summary>
        /// Starts with a null folder and is replaced once AppDir is known.
        /// </summary>
        private LoggerUtility _loggerUtility { get; set; } = new LoggerUtility(null, "update");
        #endregion

        #region api variables

        private const string API_VARIABLE = "FennotraWebApi";
        #endregion

        #region JNA Cosnt

        private const string FENNOTRA_NATIVE_APPLICAION = "JDNativeApplication";
        #endregion

        #region public properties
        /// <summary>
        /// True when Applications.cfg lists FENNOTRA_NATIVE_APPLICAION, or once
        /// InstallFennotraNativeApp has launched its setup.
        /// </summary>
        public bool JNativeAppInstalled;
        #endregion

        public MainWindow()
        {
            // OR-ing adds TLS 1.2 without dropping protocols that are already enabled, before the
            // controls make any web request.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            InitializeComponent();
            // Lets the window render before the blocking file and network work below.
            DoEvents();

            // check parameters
            string[] args = Environment.GetCommandLineArgs();
            // Only the first argument is checked: "/restart" gives AutoUpdate false here, and then
            // it is forced to true below.
            AutoUpdate = (args != null && args.Length > 1 && args[1] == "/auto");
            IsRestarted = (args != null && args.Length > 1 && args[1] == "/restart");
            if (IsRestarted)
            {
                AutoUpdate = true;
            }

            TmpDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "~JD~Tmp");

            string appCfg = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennotra Software\\Applications.cfg");

            // locate the install folder through the Applications.cfg file
            if (File.Exists(appCfg))
            {
                foreach (string line in File.ReadAllLines(appCfg))
                {
                    // Splitting with a limit of 2 keeps any '=' inside the value, so "Name=C:\x=y"
                    // yields "Name" and "C:\x=y". Lines without '=' are skipped, and a later
                    // matching line overwrites AppDir.
                    string[] parts = line.Split(new[] { '=' }, 2);

                    if (parts.Count() > 1)
                    {
                        string AppName = parts[0].Trim();
                        if (AppName == APPLICAION)
                        {
                            AppDir = parts[1].Trim();
                        }
                        else if (AppName == FENNOTRA_NATIVE_APPLICAION)
                        {
                            JNativeAppInstalled = true;
                        }
                    }
                }
            }

            // init repo list
            LocalRepoList = new List<string>();
            if (!string.IsNullOrEmpty(AppDir))
            {
                // Swaps in a logger that writes to the install folder now that it is known.
                _loggerUtility = new LoggerUtility(AppDir, "update");
                foreach(var arg in args)
                {
                    _loggerUtility.Log("Args -> " + arg);
                }
                    // init repo list
                    var repoListFile = AppDir + "\\_repository.list";
                // If the file is missing the local list stays empty, so every server entry apart
                // from the Version line counts as an update.
                if (File.Exists(repoListFile))
                {
                    foreach (var line in File.ReadAllLines(repoListFile))
                    {
                        LocalRepoList.Add(line.Trim());
                    }
                }
            }

            // initialize repository downloads page
            updtControl1.Init(this);
            DoEvents();

            // retreive repo list file from web
            ServerRepoList = updtControl1.GetServerRepoList();

            // enable Next button if version info obtained succefully or false antherwise.
            bool success = updtControl1.SetServerVersion();
            btnNext.IsEnabled = success;
            DoEvents();

            // Trigger automatic update
            _loggerUtility.Log($"(AutoUpdate) -> {AutoUpdate}");
            if (AutoUpdate)
            {
                if (success)
                {
                    _loggerUtility.Log($"( Application.Current.Dispatcher.BeginInvoke - AutoUpdate) -> {AutoUpdate}");
                    // Queued at Background priority, so NextStep runs after the constructor
                    // returns and the window is up, not inside the constructor.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(delegate
                    {
                        NextStep();
                    }));
                }
                else
                {
                    // Auto mode without version info performs no update: it only installs the
                    // native app if it is absent, installs shortcuts and closes.
                    if (!JNativeAppInstalled)
                    {
                        _loggerUtility.Log($"( InstallShortucts - JNativeAppInstalled) -> {AutoUpdate}");
                        _loggerUtility.Log($"(!JNativeAppInstalled) -> {JNativeAppInstalled}");
                        InstallFennotraNativeApp();
                        InstallShortucts();
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                   new Action(delegate
                   {
                       Close();
                   }));
                    }
                    else
                    {
                        FixPreviousInsatllerIssue();
                        _loggerUtility.Log($"( InstallShortucts - AutoUpdate) -> {AutoUpdate}");
                        InstallShortucts();
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                  new Action(delegate
                  {
                      Close();
                  }));
                    }
                }
            }
        }

        /// <summary>
        /// Removes uninstall entries registered under the other display name, then sets the
        /// DISPLAY_NAME entry's version from the local list. The line "Version: 3.2" is trimmed and
        /// cut after 8 characters, giving " 3.2" with its leading space kept.
        /// </summary>
        private void FixPreviousInsatllerIssue()
        {
            _loggerUtility.Log($"FixPreviousInsatllerIssue");
            var updateUninstall = new UpdateUninstall("Fennotra Document", AppDir);
            updateUninstall.DeleteAllUninstalls();
            var verKey = "Version:";
            var verLine = File.ReadAllLines(AppDir + "\\_repository.list").FirstOrDefault(line => line.StartsWith(verKey));
            var version = verLine.Trim().Substring(verKey.Length);
            var docUninstall = new UpdateUninstall(DISPLAY_NAME, AppDir);
            docUninstall.UpdateVersionOnly(version);
        }

        #region event handlers
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion

        #region helpers
        /// <summary>
        /// A synchronous Invoke of an empty delegate at Background priority returns only after
        /// pending higher-priority work such as rendering has run, so the UI repaints during long
        /// work on the UI thread.
        /// </summary>
        public void DoEvents()
        {
            // force refresh of UI
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }
        #endregion

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            NextStep();
        }

        /// <summary>
        /// Shared by the Next button and the auto path; it runs the entire update synchronously on
        /// the UI thread.
        /// </summary>
        private void NextStep()
        {
            updtControl1.Visibility = Visibility.Collapsed;
            updtControl2.Visibility = Visibility.Visible;
            lblHeader.Content = $"Updating {APPLICAION}";


            btnNext.IsEnabled = false;

            // make a pre-list of updates
            List<string> repoUpdates = new List<string>();
            // Example: server {"Version: 5","A.jz|2","B.jz|1"} and local {"Version:
            // 4","A.jz|1","B.jz|1"} give ["A.jz|2"]; the Version line is never queued.
            foreach (string repoItem in ServerRepoList)
            {
                if (!LocalRepoList.Contains(repoItem))
                {
                    if (!repoItem.StartsWith("Version:"))
                        repoUpdates.Add(repoItem);
                }
            }

            // if no updates, go directly forward
            bool updateSuccussfull = true;
            // Without a URL or any new entries, updateSuccussfull stays true and the completion
            // steps still run.
            if (!string.IsNullOrEmpty(RepoUrl) && repoUpdates.Any())
            {
                const string pipeRoot = @"//./pipe/";

                // Listing the pipe root enumerates the local named pipes; each matching pipe is
                // one running instance to notify.
                var pipeFiles = Directory.GetFiles(pipeRoot, $"FennotraBrowser_{APPLICAION}_*");
                foreach (var pipeFile in pipeFiles)
                {
                    try
                    {
                        // Strips the root so the client gets a bare pipe name.
                        var pipeName = pipeFile.Substring(pipeRoot.Length);
                        using (var pipe = new NamedPipeClientStream(
                            ".", // local machine
                            pipeName,
                            PipeDirection.Out))
                        {
                            using (var writer = new StreamWriter(pipe))
                            {
                                // Waits up to 1024 ms; any failure is swallowed per pipe, so an
                                // unresponsive instance does not stop the update.
                                pipe.Connect(1024);
                                writer.AutoFlush = true;
                                var sbCmd = new StringBuilder();
                                var cmdParts = "close,update";
                                // Every character is followed by a NUL. With the writer's UTF-8
                                // encoding, ASCII text then goes out in a UTF-16LE byte layout.
                                foreach (char c in cmdParts)
                                {
                                    sbCmd.Append(c).Append('\0');
                                }

                                writer.Write(sbCmd.ToString());
                            }
                        }
                    }
                    catch (Exception) { }
                }

                _loggerUtility.Log($"( PerformUpdate - NextStep) ->");
                // May blank entries in ServerRepoList and rewrites _repository.list from it.
                updateSuccussfull = updtControl2.PerformUpdate(this, AppDir, repoUpdates);
                if (!JNativeAppInstalled)
                {
                    InstallFennotraNativeApp();
                }
            }

            updtControl2.Visibility = Visibility.Collapsed;
            updtControl1.Visibility = Visibility.Visible;

            lblHeader.Content = "Completing Updates";

            if (updateSuccussfull)
            {
                // sleep a little for all external updates to happen.
                System.Threading.Thread.Sleep(3000);
                //update hosting server url according to environment var
                UpdateVersionFileWithHostingServerUrl();

                // and sleep extra. Current theory om locked _repository.list
                System.Threading.Thread.Sleep(3000);

                // This is the list PerformUpdate just rewrote, or the untouched local one when no
                // download step ran.
                var repoFile = AppDir + "\\_repository.list";

                // tell user to press finish
                _loggerUtility.Log("( updateSuccessfull - NextStep) ->");
                updtControl1.lblText1.Content = $"Click Finish to exit the BelnoLio Wizard.";
                updtControl1.lblText2.Content = "";
                updtControl1.lblText3.Content = "";
                // button finish: Close()

                // update Version in uninstaller.
                var verKey = "Version:";
                // Same " 3.2"-style extraction as in FixPreviousInsatllerIssue.
                var verLine = File.ReadAllLines(repoFile).FirstOrDefault(line => line.StartsWith(verKey));
                var version = verLine.Trim().Substring(verKey.Length);
                _loggerUtility.Log("( updateSuccessfull  UpdateUninstall- NextStep) ->" + DISPLAY_NAME);
                var updateUninstall = new UpdateUninstall(DISPLAY_NAME, AppDir);
                // Existing uninstall entries are deleted before the version is written.
                updateUninstall.DeleteAllUninstalls();
                updateUninstall.UpdateVersion(version);
                _loggerUtility.Log("( comppleted updateSuccessfull  UpdateUninstall- NextStep) ->" + DISPLAY_NAME);

                InstallShortucts();
            }
            else
            {
                updtControl1.lblText1.Content = $"Click Finish to exit the BelnoLio Wizard.";
                updtControl1.lblText2.Content = $"Update was not successful.";
                updtControl1.lblText3.Content = " Please see log in installation folder and/or try update again.";
                // button finish: Close()
            }
            btnClose.Content = "Finish";
            btnNext.Visibility = Visibility.Collapsed;

            // if auto update => close
            if (AutoUpdate)
            {
                // Queued so that the rest of this call finishes before the window closes.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(delegate
                {
                    Close();
                }));
            }
        }

        private void UpdateVersionFileWithHostingServerUrl()
        {
            var webApi = System.Environment.GetEnvironmentVariable(API_VARIABLE, EnvironmentVariableTarget.Machine);

            if (string.IsNullOrWhiteSpace(webApi))
            {
                webApi = System.Environment.GetEnvironmentVariable(API_VARIABLE, EnvironmentVariableTarget.User);
            }

            var hostingServerUrl = string.IsNullOrWhiteSpace(webApi) ? DEFAULT_HOST_URL : new Uri(webApi).GetLeftPart(UriPartial.Authority);

            var versionFilePath = $@"{AppDir}\_BelnoLioVersion.js";

            if (File.Exists(versionFilePath))
            {
                using (StreamWriter w = File.AppendText(versionFilePath))
                {
                    w.WriteLine("var hostingServerUrl = \"" + hostingServerUrl + "\";");
                }
            }
        }

        /// <summary>
        /// Exceptions are logged and the flag stays false, so a later call, for example from
        /// Window_Closing, tries again.
        /// </summary>
        private void InstallShortucts()
        {
            if (!_installedShortcuts)
            {
                try
                {
                    var jDAddonInstallHelper = new JDAddonInstallHelper(_loggerUtility);
                    jDAddonInstallHelper.AddRegistryEntries();
                    jDAddonInstallHelper.CreatingShortcuts(AppDir);
                    _installedShortcuts = true;
                }
                catch (Exception ex)
                {
                    _loggerUtility.Log(ex.Message);
                    _loggerUtility.Log(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Runs on every close, including the auto-close paths.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _loggerUtility.Log($"( Window_Closing - in Update Project)");
            InstallShortucts();
            // remove temp folder used by this installer
            var uninstFile = $@"{AppDir}\Uninstall.exe";
            if (File.Exists(uninstFile))
            {
                // Passes the restart state on to Uninstall.exe.
                var restart = IsRestarted ? "/restart" : "";
                // Example: a restarted run gives /clear_tmp "<temp>\~JD~Tmp" /restart.
                var args = $"/clear_tmp \"{TmpDir}\" " + restart;
                StartProcess(uninstFile, args, AppDir);
            }
        }

        /// <summary>
        /// Fire-and-forget: Close releases the process handle without waiting for the child to
        /// exit.
        /// </summary>
        private void StartProcess(string cmd, string args, string workingDir)
        {
            Process process = new Process();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.FileName = cmd;
            process.StartInfo.WorkingDirectory = workingDir;
            process.StartInfo.Arguments = args;

            process.Start();
            process.Close();
        }

        /// <summary>
        /// Posts a JSON request to the GetAppInstaller endpoint, whose response is the setup URL.
        /// It downloads that file into a fresh temp folder and launches it with /auto without
        /// waiting. Any exception is logged and leaves JNativeAppInstalled unchanged.
        /// </summary>
        private void InstallFennotraNativeApp()
        {
            // Sent as the request's Mode; an unset variable yields an empty value.
            var repoType = Environment.GetEnvironmentVariable("FennotraRepo");
            try
            {
                // Unlike the hosting-URL method, this reads the process environment and uses the
                // full value as the base, falling back to the app setting.
                var webApi = System.Environment.GetEnvironmentVariable(API_VARIABLE);

                var urlToGetJNAJnstaller = (string.IsNullOrEmpty(webApi) ? Properties.Settings.Default.WEB_API + @"/GetAppInstaller" : webApi + @"/GetAppInstaller");

                var req = $"{{\"RequestingAppCode\":\"JD\",\"ApplicationName\":\"JNA\",\"Mode\":\"{repoType}\",\"Token\":\"{TOKEN}\"}}";
                _loggerUtility.Log("InstallFennotraNativeApp() -> FennotraRepo = " + webApi);
                _loggerUtility.Log("InstallFennotraNativeApp() -> FennotraWebApi = " + urlToGetJNAJnstaller);
                using (var webClient = new WebClient())
                {
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    var jnastAppUrl = webClient.UploadString(urlToGetJNAJnstaller, req);
                    // The response is a JSON string literal; trimming spaces and quotes leaves the
                    // bare URL.
                    jnastAppUrl = jnastAppUrl.Trim(' ', '"');
                    string tmpDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "~JNA~Tmp");
                    // Removes any earlier download so a stale setup file is never launched.
                    if (Directory.Exists(tmpDir))
                    {
                        Directory.Delete(tmpDir, true);
                    }
                    Directory.CreateDirectory(tmpDir);
                    var tmpSetupFile = System.IO.Path.Combine(tmpDir, "JNASetup.exe");
                    _loggerUtility.Log("InstallFennotraNativeApp() -> TmpSetupFile = " + tmpSetupFile);
                    webClient.DownloadFile(jnastAppUrl, tmpSetupFile);
                    StartProcess(tmpSetupFile, "/auto", AppDir);
                    JNativeAppInstalled = true;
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
