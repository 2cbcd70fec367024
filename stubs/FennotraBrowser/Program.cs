// Stand-in for FennotraBrowser.exe, the product's browser, which is not part of this repository.
// It shows no page: it appends what it was given to FennotraBrowser.log beside itself, namely its
// arguments, the add-document dialog's parameter decoded back to its JSON, and each message that
// it reads on its named pipe (UTF-16). The pipe is named
// FennotraBrowser_<folder of the page in --url>_<--app>_<process id> and published as an empty
// file under //./pipe/ while it runs. It exits after a message that contains "close", or after
// 30 idle seconds.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace FennotraBrowser
{
    class Program
    {
        const string PipeFolder = @"//./pipe/";
        const string DialogRoute = "#/add-document-dialog/";
        const int IdleMilliseconds = 30 * 1000;

        static readonly int ProcessId = Process.GetCurrentProcess().Id;
        static string _logFile;

        static void Main(string[] args)
        {
            _logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FennotraBrowser.log");
            var url = Option(args, "--url") ?? string.Empty;
            var app = Option(args, "--app") ?? string.Empty;

            var page = url.Split('#')[0].Split('/');
            var pageFolder = page.Length > 1 ? Uri.UnescapeDataString(page[page.Length - 2]) : string.Empty;
            var pipeName = $"FennotraBrowser_{pageFolder}_{app}_{ProcessId}";
            var pipeFile = PipeFolder + pipeName;

            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In))
            {
                Directory.CreateDirectory(PipeFolder);
                File.WriteAllText(pipeFile, string.Empty);
                try
                {
                    Log("args: " + string.Join(" ", args));
                    var route = url.IndexOf(DialogRoute, StringComparison.Ordinal);
                    if (route >= 0)
                    {
                        Log("dialog: " + Uri.UnescapeDataString(url.Substring(route + DialogRoute.Length)));
                    }
                    Log("pipe: " + pipeName);
                    Listen(server);
                }
                finally
                {
                    File.Delete(pipeFile);
                }
            }
        }

        static void Listen(NamedPipeServerStream server)
        {
            while (server.WaitForConnectionAsync().Wait(IdleMilliseconds))
            {
                string message;
                using (var reader = new StreamReader(server, Encoding.Unicode, true, 4096, true))
                {
                    message = reader.ReadToEnd();
                }
                server.Disconnect();
                Log("message: " + message);
                if (message.Contains("close"))
                {
                    return;
                }
            }
            Log("idle: exit");
        }

        /// <summary>The value of "--name=value" or "--name value".</summary>
        static string Option(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith(name + "=", StringComparison.Ordinal))
                {
                    return args[i].Substring(name.Length + 1);
                }
                if (args[i] == name && i + 1 < args.Length)
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        static void Log(string text)
        {
            File.AppendAllText(_logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{ProcessId}] {text}{Environment.NewLine}");
        }
    }
}
