/*
 * Console entry point that installs or uninstalls the add-in registration and SendTo shortcut,
 * depending on its first argument.
 */
using System;

namespace BelnoLio.AddInRegistry
{
    class Program
    {
        static void Main(string[] args)
        {
            string arg = null;
            // With no arguments the program installs. The argument is lowercased, so "-I" and "-U"
            // also match.
            if (args.Length < 1)
            {
                arg = "-i";
            }
            else 
            {
                arg = args[0].ToLower();
            }

            JDAddonInstallHelper jdAddonInstallHelper = new JDAddonInstallHelper();
            try
            {
                switch (arg)
                {
                    case "-i":
                        jdAddonInstallHelper.AddRegistryEntries();
                        jdAddonInstallHelper.AddSendToShortcut();
                        break;
                    // Uninstall reverses the install order, removing the shortcut before the
                    // registry entries.
                    case "-u":
                        jdAddonInstallHelper.RemoveSendToShortcut();
                        jdAddonInstallHelper.RemoveRegistryEntries();
                        break;
                    default:
                        // Unknown arguments only print usage and leave the exit code at 0.
                        Console.WriteLine($"Please select valid argument {Environment.NewLine}\"-i: Add registry entries.{Environment.NewLine}\"-u: Remove registry entries.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // The message is printed and the process exits with code 1, so a failed run is
                // reported through the exit code.
                log(ex.Message);
                Environment.ExitCode = 1;
            }
        }

        static void log(string txt)
        {
            Console.WriteLine(txt);
        }
    }
}
