using System;
using System.Diagnostics;
using System.IO;
using Velsara.PrinterStandIn;

namespace Velsara.Tests
{
    /// <summary>
    /// The stand-in printer in the run's own registry (MONO_REGISTRY_PATH), and the programs the
    /// tests make and read their PDFs with.
    /// </summary>
    public static class Printer
    {
        public const string Name = "VELSARA PDF Printer";
        public static readonly string Folder = NewFolder();

        static Printer()
        {
            if (Type.GetType("Mono.Runtime") != null && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
            {
                throw new InvalidOperationException("Run the tests with MONO_REGISTRY_PATH set to a folder of the run's own (README).");
            }
            PrinterInstallation.Install(Path.Combine(Folder, "app"), Name);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "velsara-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A PDF with one page for each text, drawn by Ghostscript.</summary>
        public static string MakePdf(string fileName, params string[] pageTexts)
        {
            string ps = "/Helvetica findfont 24 scalefont setfont\n";
            foreach (string text in pageTexts)
            {
                ps += "72 720 moveto (" + text + ") show showpage\n";
            }
            File.WriteAllText(fileName + ".ps", ps);
            Run("gs", "-q -dNOPAUSE -dBATCH -dSAFER -sPAPERSIZE=letter -sDEVICE=pdfwrite -sOutputFile=\"" + fileName + "\" \"" + fileName + ".ps\"");
            return fileName;
        }

        /// <summary>The text of one page (or all pages when page is 0) by poppler's pdftotext.</summary>
        public static string PdfText(string fileName, int page = 0)
        {
            string range = page > 0 ? "-f " + page + " -l " + page + " " : "";
            return Run("pdftotext", range + "\"" + fileName + "\" -");
        }

        public static string Run(string program, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
