// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which is not available
// off Windows. It holds only what the JDAddonInstallHelper classes call. A "shortcut" is written as
// plain text, one Name=value line a property, not as a Windows .lnk file.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShell
    {
        object CreateShortcut(string PathLink);
    }

    public interface IWshShortcut
    {
        string IconLocation { get; set; }
        string Description { get; set; }
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        int WindowStyle { get; set; }
        void Save();
    }

    public class WshShell : IWshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string _path;

        public WshShortcut(string path)
        {
            _path = path;
        }

        public string IconLocation { get; set; }
        public string Description { get; set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public int WindowStyle { get; set; }

        public void Save()
        {
            File.WriteAllLines(_path, new[]
            {
                "IconLocation=" + IconLocation,
                "Description=" + Description,
                "TargetPath=" + TargetPath,
                "WorkingDirectory=" + WorkingDirectory,
                "WindowStyle=" + WindowStyle
            });
        }
    }
}
