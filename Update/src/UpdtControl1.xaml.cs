/*
 * Shows the installed and the server-side version of the application and reports whether they
 * differ. Init must run first: it keeps the main window and reads the current version from the
 * Version: line of that window's local repository list. GetServerRepoList asks a web API for the
 * repository URL, stores the URL on the main window and downloads that repository's list.
 * SetServerVersion then compares the Version: line of the main window's server list against the
 * local version.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows.Controls;

namespace Update
{
    /// <summary>
    /// Interaction logic for UpdtControl1.xaml
    /// </summary>
    public partial class UpdtControl1 : UserControl
    {
        private string _curVersion = "Unknown";
        private const string verKey = "Version:";
        private MainWindow _mw;
        private const string API_VARIABLE = "FennotraWebApi";

        public UpdtControl1()
        {
            InitializeComponent();
        }

        public void Init(MainWindow mw)
        {
            _mw = mw;
            try
            {
                // With no Version: line, FirstOrDefault returns null, Trim throws and the
                // exception is swallowed, so _curVersion stays Unknown. Example: Version:2.4.1
                // gives 2.4.1.
                string line = mw.LocalRepoList.FirstOrDefault(l => l.StartsWith(verKey)).Trim();
                _curVersion = line.Substring(verKey.Length);
            }
            catch (Exception) { }
            lblText2.Content = "Current Version: " + _curVersion;
        }

        public bool SetServerVersion()
        {
            bool retVal = false;
            if (_mw.ServerRepoList == null)
            {
                lblText3.Content = "Remote server is not available.";
            }
            else
            {
                string line = _mw.ServerRepoList.FirstOrDefault(l => l.StartsWith(verKey))?.Substring(verKey.Length);
                // Any difference counts as an update, not only a newer server version; lines from
                // GetServerRepoList are already trimmed of spaces and carriage returns.
                retVal = (line != null && line != _curVersion);
                lblText3.Content = retVal ? "Server  Version: " + line : "No updates";
            }
            return retVal;
        }

        public String[] GetServerRepoList()
        {
            string[] repoList = null;
            string repoEnv = System.Environment.GetEnvironmentVariable("FennotraRepo");
            try
            {
                string customApi = Environment.GetEnvironmentVariable(API_VARIABLE);
                // When API_VARIABLE is set, it replaces the base URL from settings; /GetAppRepo is
                // appended either way.
                var webApi = String.IsNullOrEmpty(customApi) ? Properties.Settings.Default.WEB_API + "/GetAppRepo" : customApi + "/GetAppRepo";
                string json = $"{{\"app\":\"JD\",\"mode\":\"{repoEnv}\",\"token\":\"YOUR_API_TOKEN\"}}";
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    var repoUrl = wc.UploadString(webApi, json);
                    if (!String.IsNullOrEmpty(repoUrl))
                    {
                        // Spaces and quotes around the reply are stripped to leave a bare URL.
                        repoUrl = repoUrl.Trim(new char[] { ' ', '"' });
                        _mw.RepoUrl = repoUrl;
                        repoList = wc.DownloadString(repoUrl + "/_repository.list").Split(new char[] { '\n' });
                        for (int i = 0; i < repoList.Length; i++)
                        {
                            // Lines are split on '\n' and then stripped of '\r', so both LF and
                            // CRLF lists give clean lines.
                            repoList[i] = repoList[i].Trim(new char[] { ' ', '\r' });
                        }
                    }
                }
            }
            catch (Exception) { }
            // Null on any failure, and also on an empty reply; a null ServerRepoList makes
            // SetServerVersion report the server as unavailable.
            return repoList;
        }
    }
}
