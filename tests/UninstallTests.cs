using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelnoLio.Tests
{
    public class UninstallTests
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        const string WordAddIn = @"Software\Microsoft\Office\Word\Addins\BelnoLio.Word.AddIn";

        [Fact]
        public void UninstallEmptiesTheFolderButLogsAndRemovesTheProductsEntries()
        {
            using (var s = new Sandbox())
            {
                foreach (var file in new[] { "Uninstall.exe", "BelnoLio.FennotraApp", @"AddIns/Word/a.vsto", @"Logs/old.log" })
                {
                    s.WriteFile(Path.Combine(s.AppDir, file));
                }
                s.WriteCfg("BelnoLio=" + s.AppDir, "FennotraBrowser=/opt/fennotra");
                s.SetValue(true, UninstallKey + "{1}", "DisplayName", "Fennotra Document");
                s.SetValue(false, UninstallKey + "{2}", "DisplayName", "Fennotra Documents");
                // Only exact display names match, so this entry stays, as the check on {3} shows.
                s.SetValue(true, UninstallKey + "{3}", "DisplayName", "Fennotra Documents Viewer");
                s.SetValue(true, @"Software\Microsoft\Windows\CurrentVersion\App Paths\winword.exe", "", @"C:\Office\WINWORD.EXE");
                s.SetValue(false, WordAddIn, "LoadBehavior", "3");
                s.SetValue(true, EnvironmentKey, "BelnoLioPath", Path.Combine(s.AppDir, "BelnoLio.FennotraApp"));
                // Only the product's variable goes; the other must keep its value.
                s.SetValue(true, EnvironmentKey, "Path", "/usr/bin");

                Assert.Equal("", s.Run("Uninstall.exe"));

                // Uninstall.exe itself goes too; only the Logs folder survives.
                Assert.Equal(new[] { "Logs" }, Directory.GetFileSystemEntries(s.AppDir).Select(Path.GetFileName));
                Assert.False(s.KeyExists(true, UninstallKey + "{1}"));
                Assert.False(s.KeyExists(false, UninstallKey + "{2}"));
                Assert.True(s.KeyExists(true, UninstallKey + "{3}"));
                Assert.False(s.KeyExists(false, WordAddIn));
                Assert.Null(s.GetValue(true, EnvironmentKey, "BelnoLioPath"));
                Assert.Equal("/usr/bin", s.GetValue(true, EnvironmentKey, "Path"));
                Assert.Equal(new[] { "FennotraBrowser=/opt/fennotra" }, File.ReadAllLines(Sandbox.AppCfg));
                var log = File.ReadAllText(Directory.GetFiles(Path.Combine(s.AppDir, "Logs"), "*.uninstaller.log").Single());
                Assert.Contains("Delete Files in [" + s.AppDir + "]", log);
                Assert.Contains("RemoveRegistryEntries", log);
                // Removing the environment variable is the last step logged.
                Assert.EndsWith("Remove Environment Variable [BelnoLioPath]", log.TrimEnd());

                // Without the BelnoLio line there is no folder to log in: the entries still go.
                s.SetValue(true, UninstallKey + "{1}", "DisplayName", "Fennotra Document");
                Assert.Equal("", s.Run("Uninstall.exe"));
                Assert.False(s.KeyExists(true, UninstallKey + "{1}"));
                Assert.Equal(new[] { "FennotraBrowser=/opt/fennotra" }, File.ReadAllLines(Sandbox.AppCfg));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClearTmpMovesThePackagesInPrunesAndRestartsTheUpdaterForACorePackage(bool restarted)
        {
            using (var s = new Sandbox())
            {
                var tmp = Path.Combine(s.Dir, "~JD~Tmp");
                // This package file makes the package a core one, which is what brings the updater
                // restart.
                s.WriteFile(Path.Combine(tmp, "BelnoLio.Core.jz"));
                s.WriteFile(Path.Combine(tmp, "Packages", "BelnoLio.Core", "new.dll"), "new");
                s.WriteFile(Path.Combine(tmp, "Packages", "BelnoLio.Core", "AddIns", "w.vsto"), "new");
                s.WriteFile(Path.Combine(s.AppDir, "AddIns", "old.vsto"));
                s.WriteFile(Path.Combine(s.AppDir, "stale.dll"));
                s.WriteFile(Path.Combine(s.AppDir, "keep.dll"));
                var shortcuts = new[] { "Fennotra Document.lnk", "Fennotra Documents.lnk" }.Select(n => s.WriteFile(Path.Combine(s.AppDir, n))).ToArray();
                // Update.exe is a shell script that appends its arguments to update.args beside
                // itself, so the test can see how the updater was started.
                var update = s.WriteFile(Path.Combine(s.AppDir, "Update.exe"), "#!/bin/sh\necho \"$@\" >> \"$(dirname \"$0\")/update.args\"\n");
                // The script has to be executable, or it cannot be started as a process.
                System.Diagnostics.Process.Start("chmod", "+x \"" + update + "\"").WaitForExit();
                // Files in the folder but missing from this list are pruned; update.args is listed
                // so the script's own output survives.
                s.WriteFile(Path.Combine(s.AppDir, "_repofiles.list"),
                    string.Join("\n", "Update.exe", "keep.dll", "new.dll", "update.args", Path.Combine("AddIns", "w.vsto")));
                s.WriteFile(Path.Combine(s.AppDir, "Logs", "old.log"));
                s.WriteCfg("BelnoLio=" + s.AppDir);

                s.Run("Uninstall.exe", restarted ? new[] { "/clear_tmp", tmp, "/restart" } : new[] { "/clear_tmp", tmp });
                // The updater runs apart from the uninstaller; the pause gives it time to write
                // update.args.
                System.Threading.Thread.Sleep(500);

                Assert.False(Directory.Exists(tmp));
                Assert.Equal("new", File.ReadAllText(Path.Combine(s.AppDir, "new.dll")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(s.AppDir, "AddIns", "w.vsto")));
                Assert.False(File.Exists(Path.Combine(s.AppDir, "AddIns", "old.vsto")));
                Assert.False(File.Exists(Path.Combine(s.AppDir, "stale.dll")));
                Assert.True(File.Exists(Path.Combine(s.AppDir, "keep.dll")));
                // The shortcuts are not in the list but still survive pruning.
                Assert.All(shortcuts, shortcut => Assert.True(File.Exists(shortcut)));
                var args = Path.Combine(s.AppDir, "update.args");
                // Passing /restart means the updater is not started again, while a plain
                // /clear_tmp starts it with /restart.
                if (restarted)
                {
                    Assert.False(File.Exists(args));
                }
                else
                {
                    Assert.Equal("/restart", File.ReadAllText(args).Trim());
                }
            }
        }
    }
}
