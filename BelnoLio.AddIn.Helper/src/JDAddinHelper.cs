/*
 * Finds the installed dialog and Fennotra browser, turns paths (including OneDrive or SharePoint
 * web URLs) into an AddDocumentInfo JSON payload, and opens the dialog in the browser with that
 * payload in the URL fragment. Install folders come from an environment variable first, then from
 * the lines of Applications.cfg in the common application data folder. Each Send method builds a
 * new AddDocumentInfo, serializes it, percent-encodes it with EncodeforJavaScript and passes it to
 * OpenAddDocumentDialog. OpenAddDocumentDialog throws ApplicationException when the dialog or
 * browser can't be found or started. SendStringToPipe instead writes a string to the matching
 * browser pipes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BelnoLio.AddIn.Helper
{
    public class JDAddinHelper
    {
        #region  Public Method
        #region "Instalation"
        /// <summary>
        /// Takes the first cfg line that starts with appName and returns the trimmed text after its
        /// first '='. For example, "BelnoLio = C:\Apps\BelnoLio" gives C:\Apps\BelnoLio. Matching
        /// is by prefix, so a line for a longer name with the same start can be picked. Returns
        /// null for a missing file, no matching line, no '=' or an empty value.
        /// </summary>
        protected static string GetInstalledDirectory(string appName)
        {
            IList<string> appsInfo = GetFennotraApplicationsPathInfo();
            if (appsInfo != null && appsInfo.Count > 0)
            {
                var line = appsInfo.FirstOrDefault(x => x.StartsWith(appName));
                if (!string.IsNullOrEmpty(line))
                {
                    var valueIndex = line.IndexOf('=');
                    if (valueIndex > 0)
                    {
                        var installedDirectory = line.Substring(valueIndex + 1).Trim();
                        if (!string.IsNullOrEmpty(installedDirectory))
                        {
                            return installedDirectory;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The environment variable wins over the cfg entry. The exe path is built but not checked
        /// on disk, so IsFennotraBrowserInstalled only tells that a folder was found.
        /// </summary>
        public static string GetFennotraBrowserPath()
        {
            var fennotraBrowserDir = GetFennotraBrowserEnvironmentPath();
            if (string.IsNullOrEmpty(fennotraBrowserDir))
            {
                fennotraBrowserDir = GetInstalledDirectory(TxtConstant.FennotraBrowserAppName);
            }
            if (!string.IsNullOrEmpty(fennotraBrowserDir))
            {
                return Path.Combine(fennotraBrowserDir, "FennotraBrowser.exe");
            }
            return null;
        }
        /// <summary>
        /// The variable is read as a full path to a file, possibly wrapped in quotes. The quotes
        /// are stripped and only the folder is kept, so "C:\FB\FennotraBrowser.exe" gives C:\FB. An
        /// unset or empty variable is returned as is, and callers treat it as missing.
        /// </summary>
        private static string GetFennotraEnvironmentVariablePath(string fennotraEnvironmentVariable)
        {
            var path = Environment.GetEnvironmentVariable(fennotraEnvironmentVariable);
            if (!string.IsNullOrEmpty(path))
            {
                return Path.GetDirectoryName( path.Trim('"'));
            }
            return path;
        }
        private static string GetBelnoLioEnvironmentPath()
        {
            return GetFennotraEnvironmentVariablePath(TxtConstant.BelnoLioEnvironmenPath);

        }
        private static string GetFennotraBrowserEnvironmentPath()
        {
            return GetFennotraEnvironmentVariablePath(TxtConstant.FennotraBrowserEnvironmenPath);
        }

        /// <summary>
        /// Returns null when neither the variable nor the cfg gives a folder.
        /// </summary>
        public static string GetBelnoLioApplicationPath()
        {
            var belnoLioDir = GetBelnoLioEnvironmentPath();
            if (string.IsNullOrEmpty(belnoLioDir))
            {
                belnoLioDir = GetInstalledDirectory(TxtConstant.BelnoLioAppName);
            }
            return belnoLioDir;
        }
        public static string GetFennotraAddDocumentApplicationPath()
        {
            var belnoLioDir = GetBelnoLioApplicationPath();
            if (!string.IsNullOrEmpty(belnoLioDir))
            {
                // The folder name is the part of AddDocumentAppName before the first '_', so
                // "AddDocumentDialog_BelnoLio" gives "AddDocumentDialog". The constant must
                // contain '_', otherwise IndexOf returns -1 and Substring throws.
                var appDirName = TxtConstant.AddDocumentAppName.Substring(0, TxtConstant.AddDocumentAppName.IndexOf('_'));
                // Gives a path like <BelnoLio folder>\AddDocumentDialog\index.html, which is not
                // checked on disk here.
                return Path.Combine(belnoLioDir, appDirName ,"index.html");
            }
            return null;
        }

        public static bool IsFennotraBrowserInstalled()
        {
            return !string.IsNullOrEmpty(GetFennotraBrowserPath());
        }

        /// <summary>
        /// Starts the browser with the URL as --url plus fixed window size and app arguments.
        /// Returns true only if a process object came back and was still running when checked, so a
        /// browser that exits at once counts as failure. Disposing the Process releases only the
        /// handle, and the browser keeps running.
        /// </summary>
        public static bool DisplayUrlInFennotraBrowser(string fennotraBrowserPath, string appUrl)
        {
            using (var process = Process.Start(fennotraBrowserPath, $" --url={appUrl}" + " --width 600 --height 640  --app=BelnoLio"))
            {
                if (process != null && !process.HasExited)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A missing file or folder is returned as null, which callers take as not installed; any
        /// other read failure propagates to the caller.
        /// </summary>
        private static IList<string> GetFennotraApplicationsPathInfo()
        {
            //get the data from Applications.cfg in the common application data folder
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Fennotra Software\Applications.cfg");
            List<string> lines = null;
            try
            {
                lines = File.ReadAllLines(path).ToList();
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (Exception)
            {
                throw;
            }
            return lines;
        }
        #endregion

        #region "NamedPipe"
        /// <summary>
        /// Lists the local named-pipe namespace for pipes named
        /// FennotraBrowser_&lt;AddDocumentAppName&gt;_&lt;anything&gt; and writes the string to
        /// each in turn as UTF-16. Connect waits up to 1024 ms per pipe and throws TimeoutException
        /// if no server accepts, which stops the remaining pipes.
        /// </summary>
        public void SendStringToPipe(string str)
        {
            string pipePath = @"//./pipe/";
            var files = Directory.GetFiles(pipePath, string.Format("FennotraBrowser_{0}_*", TxtConstant.AddDocumentAppName));
            foreach (var file in files)
            {
                // Listed entries carry the //./pipe/ prefix. Removing it leaves the bare name that
                // NamedPipeClientStream expects.
                string pipeName = file.Substring(pipePath.Length);
                using (var pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                using (var sw = new StreamWriter(pipeClient, Encoding.Unicode))
                {
                    pipeClient.Connect(1024);
                    sw.AutoFlush = true;
                    sw.Write(str);
                }
            }
        }
        /// <summary>
        /// FileShare.ReadWrite allows reading a file that another process has open for writing. The
        /// whole file is buffered in memory, and Base64 turns every 3 bytes into 4 characters.
        /// </summary>
        public static string GetBase64StringFileContent(string filePath)
        {
            //return base64 string of the file content
            byte[] fileContent;
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var ms = new MemoryStream())
                {
                    fs.CopyTo(ms);
                    fileContent = ms.ToArray();
                }
            }

            return Convert.ToBase64String(fileContent);
        }

        public static string EncodeDefaultStringToUnicode(string str)
        {
            return EncodeString(str, Encoding.Default, Encoding.Unicode);
        }

        /// <summary>
        /// Goes string to source bytes to destination bytes to string. A character the source
        /// encoding can't represent is replaced by that encoding's fallback, so the round trip is
        /// lossy only for such characters.
        /// </summary>
        public static string EncodeString(string str, Encoding source, Encoding destination)
        {
            byte[] sourceBytes = source.GetBytes(str);
            byte[] convertedBytes = Encoding.Convert(source, destination, sourceBytes);
            string resultStr = destination.GetString(convertedBytes);

            return resultStr;
        }

        /// <summary>
        /// Treats fileContent as Base64 text, narrows it to the default encoding, decodes it and
        /// writes the bytes to a new temp file whose path is printed to the console.
        /// </summary>
        private void SaveFileContent(string fileContent)
        {
            var convertedContent = EncodeString(fileContent, Encoding.Unicode, Encoding.Default);

            var tmpFilePath = Path.GetTempFileName();
            Console.WriteLine(tmpFilePath);

            using (var fs = new FileStream(tmpFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                var bytes = Convert.FromBase64String(convertedContent); // decode
                fs.Write(bytes, 0, bytes.Length);
            };
        }

        #endregion

        #region "Helper's function"

        public void SendFileToAddDocument(string filePath)
        {
            try
            {
                // A path starting with "http" in any case is taken as a OneDrive or SharePoint web
                // URL and mapped under the folder named by the OneDrive or OneDriveCommercial
                // variable. Other paths pass through unchanged.
                if (filePath.ToLower().StartsWith("http"))
                {
                    var oneDrivePath = Environment.GetEnvironmentVariable("OneDrive") ?? Environment.GetEnvironmentVariable("OneDriveCommercial");
                    Uri uri;
                    if (Uri.TryCreate(filePath, UriKind.Absolute, out uri))
                    {
                        // Segments keep their trailing '/' and percent-encoding. Trimming and
                        // dropping empties turns /sites/Team/Shared%20Documents/Plans/x.docx into
                        // sites, Team, Shared%20Documents, Plans, x.docx.
                        var segments = uri.Segments.Select(s => s.Trim('/')).Where(s => !string.IsNullOrEmpty(s)).ToArray();

                        // Known library names (common in OneDrive, SharePoint sync)
                        var knownLibraries = new[] { "Documents", "Shared Documents", "SiteAssets" };

                        // Each segment is unescaped only for this comparison, so
                        // Shared%20Documents matches "Shared Documents".
                        int rootIndex = Array.FindIndex(segments, s => knownLibraries.Contains(Uri.UnescapeDataString(s), StringComparer.OrdinalIgnoreCase));

                        string relativePath = "";

                        // In the example the library is at index 2, so Plans\x.docx is kept. A
                        // library name as the last segment falls through to the else branch.
                        if (rootIndex >= 0 && rootIndex < segments.Length - 1)
                        {
                            relativePath = string.Join(@"\", segments.Skip(rootIndex + 1));
                        }
                        else
                        {
                            // Skip "personal/<username>" or "sites/<sitename>" if not matched
                            int skip = (segments[0].Equals("personal", StringComparison.OrdinalIgnoreCase) ||
                                        segments[0].Equals("sites", StringComparison.OrdinalIgnoreCase)) ? 2 : 1;

                            // With no library match, sites/Team/Notes/x.docx keeps Notes\x.docx
                            // and a/x.docx keeps x.docx.
                            relativePath = string.Join(@"\", segments.Skip(skip));
                        }

                        var decodedRelativePath = Uri.UnescapeDataString(relativePath);
                        // The joined path uses '\' separators, which AddFilePath later turns into
                        // '/'.
                        filePath = Path.Combine(oneDrivePath, decodedRelativePath);
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }

            var docInfo = new AddDocumentInfo();
            docInfo.AddFilePath(filePath);

            // The JSON has filePaths, directoryPaths and EmailInfo keys. Here EmailInfo holds the
            // default empty object, whose fields serialize as null.
            var jsonString = new JavaScriptSerializer().Serialize(docInfo);

            var param = EncodeforJavaScript(jsonString);

            OpenAddDocumentDialog(param);
        }

        /// <summary>
        /// Builds the same payload, but the path is used as given with no URL mapping, and the
        /// given email details replace the default.
        /// </summary>
        public void SendOutLookFileToAddDocument(string filePath, OutLookEmailInfo emailInfo)
        {
            var docInfo = new AddDocumentInfo();
            docInfo.AddFilePath(filePath);
            docInfo.EmailInfo = emailInfo;

            var jsonString = new JavaScriptSerializer().Serialize(docInfo);

            var param = EncodeforJavaScript(jsonString);

            OpenAddDocumentDialog(param);
        }

        /// <summary>
        /// AddPath throws on the first empty or non-existent path, so a list with any bad entry
        /// opens no dialog.
        /// </summary>
        public void SendPathsToAddDocument(IEnumerable<string> paths)
        {
            var docInfo = new AddDocumentInfo();
            foreach (var path in paths)
            {
                docInfo.AddPath(path);
            }

            var jsonString = new JavaScriptSerializer().Serialize(docInfo);
            var param = EncodeforJavaScript(jsonString);

            OpenAddDocumentDialog(param);
        }

        /// <summary>
        /// Uri.EscapeDataString can leave some of these characters as they are. The loop
        /// percent-encodes each one present, for example '.' to %2E and '_' to %5F, so none stays
        /// literal in the URL fragment.
        /// </summary>
        private string EncodeforJavaScript(string jsonString)
        {
            var str = Uri.EscapeDataString(jsonString);
            const string specialCharacters = @"()~!*._";
            foreach (var c in specialCharacters)
            {
                if (str.Contains(c))
                {
                    var ascChar = string.Format("%{0:X2}", (int)c);
                    str = str.Replace(c.ToString(), ascChar);
                }
            }
            return str;
        }
        private void OpenAddDocumentDialog(string paramString)
        {
            var uiAppPath = GetFennotraAddDocumentApplicationPath();
            if (!string.IsNullOrEmpty(uiAppPath))
            {
                //workaround for some invalid chars
                uiAppPath = uiAppPath.Replace('\\', '/');
                uiAppPath = Uri.EscapeUriString(uiAppPath);
                uiAppPath = $"file:///{uiAppPath}";
                var url = $"{uiAppPath}#/add-document-dialog/{paramString}";

                var browserPath = GetFennotraBrowserPath();
                if (!string.IsNullOrEmpty(browserPath))
                {
                    if (!DisplayUrlInFennotraBrowser(browserPath, url))
                    {
                        throw new ApplicationException("There is an error while executing FennotraBrowser");
                    }
                }
                else
                {
                    throw new ApplicationException("Fennotra Browser is not installed");
                }
            }
            else
            {
                throw new ApplicationException("Fennotra Documents is not installed");
            }
        }

        #endregion


        /// <summary>
        /// Trims, removes every run of characters outside A-Z, a-z, 0-9, '_', '.' and space, then
        /// turns spaces into '_'. For example, " Re: Q3 plan.msg " gives Re_Q3_plan.msg. A name
        /// made only of other characters gives an empty string.
        /// </summary>
        public static string GetValidFileName(string fileName) => Regex.Replace(fileName.Trim(), @"[^A-Za-z0-9_. ]+", "").Replace(" ", "_");

        #endregion

    }
}
