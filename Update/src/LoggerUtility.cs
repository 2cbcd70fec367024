/*
 * Appends timestamped lines to a per-day log file in the installation folder's Logs subfolder,
 * named from the date and the given file name.
 */
using System;
using System.IO;

namespace Update
{
    public class LoggerUtility
    {
        private string _logFile;

        public LoggerUtility(string installationFolder, string fileName)
        {
            // Without an installation folder there is no Logs folder: Log then writes nothing.
            _logFile = string.IsNullOrEmpty(installationFolder) ? null : Path.Combine(installationFolder, "Logs", DateTime.Now.Date.ToString("yyyyMMdd") + "." + fileName + ".log");
        }

        public void Log(string txt)
        {
            if (!string.IsNullOrWhiteSpace(_logFile))
            {
                string timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The date in the file name is fixed at construction, so entries written after
                // midnight still go to the earlier day's file.
                File.AppendAllText(_logFile, $"{timeStamp} {txt}{Environment.NewLine}");
            }
        }
    }
}
