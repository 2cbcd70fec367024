using System;
using System.IO;
using Xunit;

namespace BelnoLio.Tests
{
    public class AddInRegistryTests
    {
        const string AppPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths\";
        const string Office = @"Software\Microsoft\Office\";

        static string AddInKey(string app) => Office + app + @"\Addins\BelnoLio." + app + ".AddIn";

        [Fact]
        public void InstallRegistersTheAddInsOfInstalledOfficeAppsAndTheSendToShortcut_UninstallRemovesThem()
        {
            using (var s = new Sandbox())
            {
                var contextMenu = s.WriteFile(Path.Combine(s.AppDir, "AddIns", "Window", "BelnoLio.Window.ContextMenu.exe"));
                s.WriteCfg("BelnoLio=" + s.AppDir);
                s.SetValue(true, AppPaths + "winword.exe", "", @"C:\Office\WINWORD.EXE");
                s.SetValue(false, AppPaths + "excel.exe", "", @"C:\Office\EXCEL.EXE");
                var shortcut = Path.Combine(s.Dir, "Fennotra Documents.lnk");

                s.Run("BelnoLio.AddInRegistry.exe", "-i");

                foreach (var app in new[] { "Word", "Excel" })
                {
                    Assert.Equal("BelnoLio." + app + ".AddIn", s.GetValue(false, AddInKey(app), "Description"));
                    Assert.Equal("BelnoLio." + app + ".AddIn", s.GetValue(false, AddInKey(app), "FriendlyName"));
                    Assert.Equal("3", s.GetValue(false, AddInKey(app), "LoadBehavior"));
                    Assert.Equal(Path.Combine(s.AppDir, "AddIns", app) + @"\BelnoLio." + app + ".AddIn.vsto|vstolocal",
                        s.GetValue(false, AddInKey(app), "Manifest"));
                }
                Assert.False(s.KeyExists(false, Office + "Outlook"));
                Assert.Contains("TargetPath=" + contextMenu, File.ReadAllLines(shortcut));
                Assert.Contains("WorkingDirectory=" + Path.GetDirectoryName(contextMenu), File.ReadAllLines(shortcut));
                // Mono has no Send To folder: the marker holds its empty path.
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), File.ReadAllText(Sandbox.SendToMarker).Trim());

                s.Run("BelnoLio.AddInRegistry.exe", "-u");

                Assert.False(s.KeyExists(false, AddInKey("Word")));
                Assert.False(s.KeyExists(false, AddInKey("Excel")));
                Assert.False(File.Exists(shortcut));
                Assert.False(File.Exists(Sandbox.SendToMarker));
            }
        }

        [Fact]
        public void BadArgumentPrintsTheUsageAndInstallNeedsTheProduct()
        {
            using (var s = new Sandbox())
            {
                s.WriteCfg("FennotraBrowser=/opt/fennotra");

                Assert.Contains("-i: Add registry entries.", s.Run("BelnoLio.AddInRegistry.exe", "-x"));
                Assert.Contains("Fennotra Documents is not installed", s.Run("BelnoLio.AddInRegistry.exe", "-i"));
                Assert.False(s.KeyExists(false, Office));
            }
        }

        /// <summary>Update's helper, run in this process: the machine's add-in keys and the product's shortcuts.</summary>
        [Fact]
        public void UpdateRegistersTheAddInsForTheMachineAndMakesTheShortcuts()
        {
            var directory = Environment.CurrentDirectory;
            var registryPath = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            using (var s = new Sandbox())
            {
                try
                {
                    // Mono reads the machine registry's folder when it first opens it: only this test does here.
                    Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", s.MachineRegistry);
                    Environment.CurrentDirectory = s.Dir;
                    s.WriteCfg("BelnoLio=" + s.AppDir);
                    s.SetValue(true, AppPaths + "outlook.exe", "", @"C:\Office\OUTLOOK.EXE");
                    var oldShortcut = s.WriteFile(Path.Combine(s.AppDir, "Fennotra Document.lnk"));

                    var helper = new Update.JDAddonInstallHelper(new Update.LoggerUtility(s.AppDir, "update"));
                    helper.AddRegistryEntries();
                    helper.CreatingShortcuts(s.AppDir);

                    Assert.Equal(Path.Combine(s.AppDir, "AddIns", "Outlook") + @"\BelnoLio.Outlook.AddIn.vsto|vstolocal",
                        s.GetValue(true, AddInKey("Outlook"), "Manifest"));
                    Assert.False(s.KeyExists(true, Office + "Word"));
                    Assert.False(File.Exists(oldShortcut));

                    // The version is recorded under the product's own Add/Remove-Programs entry.
                    new Update.UpdateUninstall("Fennotra Documents", s.AppDir).UpdateVersion("2.1");
                    Assert.Equal("2.1", s.GetValue(true, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Fennotra Documents", "DisplayVersion"));
                    // The Start Menu and common Desktop folders are empty paths under Mono.
                    foreach (var folder in new[] { s.AppDir, Path.Combine(s.Dir, "Fennotra Software"), s.Dir })
                    {
                        Assert.Contains("TargetPath=" + Path.Combine(s.AppDir, "BelnoLio.FennotraApp"),
                            File.ReadAllLines(Path.Combine(folder, "Fennotra Documents.lnk")));
                    }
                }
                finally
                {
                    Environment.CurrentDirectory = directory;
                    Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registryPath);
                }
            }
        }
    }
}
