using System;
using System.IO;
using BelnoLio.AddIn.Helper;
using Xunit;

namespace BelnoLio.Tests
{
    public class AddDocumentDialogTests
    {
        [Fact]
        public void ContextMenuOpensTheDialogForItsFilesAndFolders()
        {
            using (var s = new Sandbox())
            {
                s.WriteCfg("BelnoLio=" + s.AppDir, "FennotraBrowser=" + s.InstallBrowser());
                var file = s.WriteFile(Path.Combine("docs", "report (v1)~!*._x.docx"));
                var folder = Directory.CreateDirectory(Path.Combine(s.Dir, "docs", "my folder")).FullName;

                s.Run("BelnoLio.Window.ContextMenu.exe", file, s.Dir + @"\docs\my folder");

                var log = s.BrowserLog("dialog:");
                Assert.Contains("--url=file:///" + Path.Combine(s.AppDir, "AddDocumentDialog", "index.html").Replace(" ", "%20")
                    + "#/add-document-dialog/%7B%22filePaths%22", log);
                Assert.Contains("--app=BelnoLio", log);
                Assert.Contains("dialog: {\"filePaths\":[\"" + file + "\"],\"directoryPaths\":[\"" + folder + "\"]", log);
                Assert.Contains("pipe: FennotraBrowser_AddDocumentDialog_BelnoLio_", log);
            }
        }

        [Fact]
        public void ContextMenuStartsNoBrowserForABadPathOrNoPath()
        {
            using (var s = new Sandbox())
            {
                var browser = s.InstallBrowser();
                s.WriteCfg("BelnoLio=" + s.AppDir, "FennotraBrowser=" + browser);

                Assert.Contains("Not a valid file or directory path", s.Run("BelnoLio.Window.ContextMenu.exe", Path.Combine(s.Dir, "gone.docx")));
                Assert.Equal("", s.Run("BelnoLio.Window.ContextMenu.exe"));
                Assert.False(File.Exists(Path.Combine(browser, "FennotraBrowser.log")));
            }
        }

        [Fact]
        public void OneDriveLinkOpensTheFileInTheOneDriveFolder()
        {
            using (var s = new Sandbox())
            using (new Variables("OneDrive", Path.Combine(s.Dir, "OneDrive")))
            {
                s.WriteCfg("BelnoLio=" + s.AppDir, "FennotraBrowser=" + s.InstallBrowser());
                var helper = new JDAddinHelper();

                helper.SendFileToAddDocument("https://x-my.sharepoint.com/personal/u/Documents/a/b%20c.docx");
                Assert.Contains("dialog: {\"filePaths\":[\"" + s.Dir + "/OneDrive/a/b c.docx\"]", s.BrowserLog("b c.docx"));

                helper.SendFileToAddDocument("https://x.sharepoint.com/sites/Team/Shared%20Documents/General/Budget.xlsx");
                Assert.Contains("dialog: {\"filePaths\":[\"" + s.Dir + "/OneDrive/General/Budget.xlsx\"]", s.BrowserLog("Budget.xlsx"));

                // The library's name is the last segment: "personal/<user>" is skipped instead.
                helper.SendFileToAddDocument("https://x-my.sharepoint.com/personal/u/Documents");
                Assert.Contains("dialog: {\"filePaths\":[\"" + s.Dir + "/OneDrive/Documents\"]", s.BrowserLog("OneDrive/Documents"));
            }
        }

        [Fact]
        public void OutlookEmailOpensTheDialogWithItsSender()
        {
            using (var s = new Sandbox())
            {
                s.WriteCfg("BelnoLio=" + s.AppDir, "FennotraBrowser=" + s.InstallBrowser());
                var email = s.WriteFile("mail.msg");

                new JDAddinHelper().SendOutLookFileToAddDocument(email,
                    new OutLookEmailInfo { SenderEmailAddress = "ann@example.com", SenderName = "Ann Berg", SentOn = "2026-12-01 10:30" });

                Assert.Contains("dialog: {\"filePaths\":[\"" + email + "\"],\"directoryPaths\":[],"
                    + "\"EmailInfo\":{\"SenderEmailAddress\":\"ann@example.com\",\"SenderName\":\"Ann Berg\",\"SentOn\":\"2026-12-01 10:30\"}}",
                    s.BrowserLog("dialog:"));
            }
        }

        [Fact]
        public void StringReachesTheOpenDialogOverItsPipe()
        {
            using (var s = new Sandbox())
            {
                s.WriteCfg("BelnoLio=" + s.AppDir, "FennotraBrowser=" + s.InstallBrowser());
                var helper = new JDAddinHelper();
                helper.SendFileToAddDocument(s.WriteFile("a.docx"));
                s.BrowserLog("pipe:");

                helper.SendStringToPipe("uploaded: a.docx");

                Assert.Contains("message: uploaded: a.docx", s.BrowserLog("message:"));
            }
        }

        [Fact]
        public void VariablesWinOverApplicationsCfgAndAMissingBrowserIsReported()
        {
            using (var s = new Sandbox())
            {
                s.WriteCfg("BelnoLio=/opt/cfg/BelnoLio", "FennotraBrowser=/opt/cfg/browser");
                using (new Variables("BelnoLioPath", "\"" + Path.Combine(s.AppDir, "BelnoLio.FennotraApp") + "\""))
                using (new Variables("FennotraBrowserPath", Path.Combine(s.BrowserDir, "FennotraBrowser.exe")))
                {
                    Assert.Equal(s.AppDir, JDAddinHelper.GetBelnoLioApplicationPath());
                    Assert.Equal(Path.Combine(s.AppDir, "AddDocumentDialog", "index.html"), JDAddinHelper.GetFennotraAddDocumentApplicationPath());
                    Assert.Equal(Path.Combine(s.BrowserDir, "FennotraBrowser.exe"), JDAddinHelper.GetFennotraBrowserPath());
                }

                s.WriteCfg("BelnoLio=" + s.AppDir);
                Assert.False(JDAddinHelper.IsFennotraBrowserInstalled());
                var error = Assert.Throws<ApplicationException>(() => new JDAddinHelper().SendFileToAddDocument(s.WriteFile("a.docx")));
                Assert.Equal("Fennotra Browser is not installed", error.Message);

                File.Delete(Sandbox.AppCfg);
                Assert.False(JDAddinHelper.IsFennotraBrowserInstalled());
                error = Assert.Throws<ApplicationException>(() => new JDAddinHelper().SendFileToAddDocument(s.WriteFile("a.docx")));
                Assert.Equal("Fennotra Documents is not installed", error.Message);
            }
        }

        /// <summary>Sets an environment variable of this process until disposed.</summary>
        sealed class Variables : IDisposable
        {
            readonly string _name, _saved;

            public Variables(string name, string value)
            {
                _name = name;
                _saved = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, value);
            }

            public void Dispose() => Environment.SetEnvironmentVariable(_name, _saved);
        }
    }
}
