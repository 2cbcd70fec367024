/*
 * Collects the file and folder paths, plus Outlook email details, that are serialized into one
 * payload for the add-document dialog. Paths are stored with forward slashes and without exact
 * duplicates, and AddPath checks the disk to decide which list a path joins.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelnoLio.AddIn.Helper
{
    public class AddDocumentInfo
    {
        public IList<string> filePaths { get; set; }
        public IList<string> directoryPaths { get; set; }

        public OutLookEmailInfo EmailInfo { get; set; }
        public AddDocumentInfo()
        {
            filePaths = new List<string>();
            directoryPaths = new List<string>();
            EmailInfo = new OutLookEmailInfo();
        }

        public void AddFilePath(string filePath)
        {
            // Normalising to '/' before the Contains check makes C:\a\x.txt and C:/a/x.txt one
            // entry. The comparison is ordinal, so differently cased spellings are both kept.
            var path = filePath.Replace('\\', '/');
            if (!filePaths.Contains(path))
            {
                filePaths.Add(path);
            }
        }
        public void AddDirectoryPath(string directoryPath)
        {
            var path = directoryPath.Replace('\\', '/');
            if (!directoryPaths.Contains(path))
            {
                directoryPaths.Add(path);
            }
        }

        public void AddPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                // An empty string is reported with ArgumentNullException too.
                throw new ArgumentNullException("path");
            }
            // The file check comes first. A path that is neither an existing file nor an existing
            // folder throws.
            if (File.Exists(path))
            {
                AddFilePath(path);
                return;
            }
            if (Directory.Exists(path))
            {
                AddDirectoryPath(path);
                return;
            }
            throw new ArgumentOutOfRangeException("path", "Not a valid file or directory path");
        }

    }
}
