// Stand-in for the printer's installation, the smallest that lets the library's printer look-ups
// and Ghostscript jobs run under Mono. It registers a printer under
// HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\<printer> (Port, AppFolder) with its driver
// under ...\Print\Environments\Windows x64\Drivers\Version-3, and lays out the application folder:
//   gui.exe                  this program, standing in for the printer's own, with a file version
//   gs\bin\gswin32c.exe      a link to Debian's Ghostscript (gs)
//   pdftops\pdftops.exe      a link to poppler's pdftops
// Use: mono gui.exe install <application folder> [<printer name> [<port>]]
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Velsara.PrinterStandIn
{
    public static class PrinterInstallation
    {
        public const string DriverName = "VELSARA PDF Printer Driver";
        private const string PrintKey = @"SYSTEM\CurrentControlSet\Control\Print";

        public static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "install")
            {
                Install(args[1], args.Length > 2 ? args[2] : "VELSARA PDF Printer", args.Length > 3 ? args[3] : "VELSARA");
                Console.WriteLine("Installed printer '{0}' with its application folder {1}", args.Length > 2 ? args[2] : "VELSARA PDF Printer", args[1]);
                return 0;
            }
            Console.WriteLine("VELSARA PDF Printer stand-in {0}", FileVersionInfo.GetVersionInfo(typeof(PrinterInstallation).Assembly.Location).FileVersion);
            return args.Length == 0 ? 0 : 1;
        }

        /// <summary>
        /// Registers the printer and lays out its application folder. withGhostscript false leaves
        /// Ghostscript and pdftops out, as a printer whose converters are missing.
        /// </summary>
        public static void Install(string applicationFolder, string printerName, string port = "VELSARA", bool withGhostscript = true)
        {
            applicationFolder = Path.GetFullPath(applicationFolder);
            Directory.CreateDirectory(applicationFolder);
            File.Copy(typeof(PrinterInstallation).Assembly.Location, Path.Combine(applicationFolder, "gui.exe"), true);
            if (withGhostscript)
            {
                Link("gs", Path.Combine(applicationFolder, "gs", "bin", "gswin32c.exe"));
                Link("pdftops", Path.Combine(applicationFolder, "pdftops", "pdftops.exe"));
            }
            using (RegistryKey printer = Registry.LocalMachine.CreateSubKey(PrintKey + @"\Printers\" + printerName))
            {
                printer.SetValue("Port", port);
                printer.SetValue("AppFolder", applicationFolder);
                printer.SetValue("Printer Driver", DriverName);
            }
            Registry.LocalMachine.CreateSubKey(PrintKey + @"\Environments\Windows x64\Drivers\Version-3\" + DriverName).Close();
        }

        /// <summary>
        /// A symbolic link at linkPath to the program found on the PATH.
        /// </summary>
        private static void Link(string program, string linkPath)
        {
            string target = null;
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (target == null && File.Exists(Path.Combine(folder, program)))
                {
                    target = Path.Combine(folder, program);
                }
            }
            if (target == null)
            {
                throw new FileNotFoundException(program + " was not found on the PATH.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(linkPath));
            File.Delete(linkPath);
            using (Process ln = Process.Start("ln", "-s \"" + target + "\" \"" + linkPath + "\""))
            {
                ln.WaitForExit();
            }
        }
    }
}
