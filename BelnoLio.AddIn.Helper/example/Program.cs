using System;

namespace BelnoLio.AddIn.Helper.Example
{
    /// <summary>
    /// Example of the library's public calls that the programs here don't make: one verb a call.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var helper = new JDAddinHelper();
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "file" when args.Length == 2:
                    helper.SendFileToAddDocument(args[1]);
                    break;
                case "email" when args.Length == 5:
                    helper.SendOutLookFileToAddDocument(args[1], new OutLookEmailInfo
                    {
                        SenderEmailAddress = args[2],
                        SenderName = args[3],
                        SentOn = args[4]
                    });
                    break;
                case "pipe" when args.Length == 2:
                    helper.SendStringToPipe(args[1]);
                    break;
                case "base64" when args.Length == 2:
                    Console.WriteLine(JDAddinHelper.GetBase64StringFileContent(args[1]));
                    break;
                case "name" when args.Length == 2:
                    Console.WriteLine(JDAddinHelper.GetValidFileName(args[1]));
                    break;
                case "where":
                    Console.WriteLine($"BelnoLio: {JDAddinHelper.GetBelnoLioApplicationPath()}");
                    Console.WriteLine($"FennotraBrowser: {JDAddinHelper.GetFennotraBrowserPath()}");
                    Console.WriteLine($"FennotraBrowser installed: {JDAddinHelper.IsFennotraBrowserInstalled()}");
                    Console.WriteLine($"Add-document dialog: {JDAddinHelper.GetFennotraAddDocumentApplicationPath()}");
                    break;
                default:
                    Console.WriteLine("Usage: BelnoLio.AddIn.Helper.Example.exe");
                    Console.WriteLine("  file PATH-OR-URL                    open the add-document dialog for a file or a OneDrive/SharePoint link");
                    Console.WriteLine("  email FILE ADDRESS NAME SENTON      open it for a saved Outlook email and its sender");
                    Console.WriteLine("  pipe TEXT                           send TEXT to the open add-document dialogs");
                    Console.WriteLine("  base64 FILE                         print the file's content as Base64");
                    Console.WriteLine("  name TEXT                           print TEXT made a valid file name");
                    Console.WriteLine("  where                               print the install folders that the library finds");
                    break;
            }
        }
    }
}
