using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Velsara.PdfWriter
{
    /// <summary>
    /// The conversion work of the printer's own programs, and helpers for the other classes here.
    /// A member that takes a printer name runs the Ghostscript in that printer's application folder.
    /// </summary>
    [ComVisible(true)]
    [ProgId("Velsara.PdfWriter.PdfInternal")]
    [Guid("DB44362C-50AF-4D27-8010-17FCCE469B8D")]
    [ClassInterface(ClassInterfaceType.None)]
    public class PdfInternal : IPdfInternal
    {
        /// <summary>
        /// Draws the EPS file whose name is on the operand stack at the origin of the current user
        /// space, ignoring its showpage.
        /// </summary>
        private const string DRAW_EPS = "save exch userdict begin /showpage {} def run end restore";

        public bool GetGhostscriptExecutable(string printerApplicationFolder, out string executablePath, out int majorVersion, out int minorVersion)
        {
            return Ghostscript.GetGhostscriptExecutable(printerApplicationFolder, out executablePath, out majorVersion, out minorVersion);
        }

        /// <summary>
        /// poppler's pdftops in the printer's application folder, as pdftops\pdftops.exe, with
        /// the version it prints.
        /// </summary>
        public bool GetPdfToPsExecutable(string printerApplicationFolder, out string executablePath, out int majorVersion, out int minorVersion)
        {
            return FindExecutable(Path.Combine(printerApplicationFolder ?? "", "pdftops", "pdftops.exe"), "-v", out executablePath, out majorVersion, out minorVersion);
        }

        public string GetPStillExecutable(string printerName)
        {
            string pstill = Path.Combine(PdfUtil.GetPrinterAppFolder(printerName), "pstill", "pstill.exe");
            return File.Exists(pstill) ? pstill : "";
        }

        public bool HasPStill(string printerName)
        {
            return GetPStillExecutable(printerName) != "";
        }

        public bool HasNormalizer(string printerName)
        {
            return File.Exists(Path.Combine(PdfUtil.GetPrinterAppFolder(printerName), "normalizer", "normalizer.exe"));
        }

        /// <summary>
        /// "ghostscript" or "pstill", the converter found for the printer, or "" when neither is.
        /// </summary>
        public string DetectConverter(string printerName)
        {
            string gsExe;
            if (FindPrinterGhostscript(printerName, out gsExe))
            {
                return "ghostscript";
            }
            return HasPStill(printerName) ? "pstill" : "";
        }

        /// <summary>
        /// PostScript that draws superimpose page n (the EPS file superimposeFileName with n for
        /// %d) on page n of the document that follows it, the last one repeating: over the page's
        /// content (layer "top") or under it ("bottom"). The page counter lives in global VM, where
        /// the interpreter's save and restore around each page leave it alone.
        /// </summary>
        public string SuperimposeSLang(string superimposeFileName, string layer, int pageCount)
        {
            StringBuilder files = new StringBuilder();
            for (int page = 1; page <= pageCount; page++)
            {
                files.Append(PostScript.EncodePostscript(superimposeFileName.Replace("%d", page.ToString(CultureInfo.InvariantCulture)), false)).Append(' ');
            }
            bool top = string.Equals(layer, "top", StringComparison.OrdinalIgnoreCase);
            StringBuilder slang = new StringBuilder();
            slang.AppendLine("currentglobal true setglobal");
            slang.AppendLine("globaldict /VelsaraSuperimposeCount 0 put");
            slang.AppendLine("globaldict /VelsaraSuperimposeFiles [ " + files + "] put");
            slang.AppendLine("globaldict /VelsaraSuperimposeDraw {");
            slang.AppendLine("  globaldict /VelsaraSuperimposeFiles get globaldict /VelsaraSuperimposeCount get");
            slang.AppendLine("  1 index length 1 sub 2 copy gt { exch } if pop get");
            slang.AppendLine("  gsave initgraphics " + DRAW_EPS + " grestore");
            slang.AppendLine("} bind put");
            slang.AppendLine("setglobal");
            slang.AppendLine("<<");
            if (!top)
            {
                slang.AppendLine("  /BeginPage { pop VelsaraSuperimposeDraw } bind");
            }
            slang.AppendLine("  /EndPage { exch pop dup 2 ne {");
            if (top)
            {
                slang.AppendLine("    VelsaraSuperimposeDraw");
            }
            slang.AppendLine("    globaldict /VelsaraSuperimposeCount 2 copy get 1 add put");
            slang.AppendLine("  } if 2 ne } bind");
            slang.AppendLine(">> setpagedevice");
            return slang.ToString();
        }

        /// <summary>
        /// Puts the pages of the superimpose PDF superimposeFileName on the pages of the input:
        /// they become EPS files in workPath, named with sessionId, that SuperimposeSLang draws.
        /// </summary>
        public void Superimpose(string inputFileName, string outputFileName,
            string superimposeFileName, string layer, string printerName,
            string sessionId, string workPath, int timeoutMilliseconds)
        {
            CheckInput("superimpose", inputFileName);
            CheckInput("superimpose", superimposeFileName);
            string epsPattern = Path.Combine(workPath, sessionId + "_superimpose_%d.eps");
            RunGhostscript(printerName, workPath, "Superimpose", timeoutMilliseconds,
                "-sDEVICE=eps2write", "-sOutputFile=\"" + epsPattern + "\"", "\"" + superimposeFileName + "\"");
            int pageCount = Directory.GetFiles(workPath, sessionId + "_superimpose_*.eps").Length;
            string slangFileName = Path.Combine(workPath, sessionId + "_superimpose.ps");
            File.WriteAllText(slangFileName, SuperimposeSLang(epsPattern, layer, pageCount));
            RunGhostscript(printerName, workPath, "Superimpose", timeoutMilliseconds,
                "--permit-file-read=\"" + workPath + Path.DirectorySeparatorChar + "\"",
                "-sDEVICE=pdfwrite", "-sOutputFile=\"" + outputFileName + "\"", "\"" + slangFileName + "\"", "\"" + inputFileName + "\"");
        }

        /// <summary>
        /// Writes outputFileName, an EPS of the text in the font, size and colour (#RRGGBB), filled,
        /// or stroked with outlineWidth above 0. Ghostscript measures the text with the PostScript
        /// that this writes to tempPath; width and height are its size in points.
        /// </summary>
        public void CreateWatermark(string watermarkText, string fontName,
            float fontSize, string fontHtmlColor, float outlineWidth,
            string outputFileName, string printerName, string tempPath, out double width, out double height)
        {
            string setFont = PostScript.EncodePostscript(fontName, false) + " cvn findfont " + Number(fontSize) + " scalefont setfont";
            string text = PostScript.EncodePostscript(watermarkText, false);
            string measureFileName = Path.Combine(tempPath, Guid.NewGuid().ToString("N") + ".ps");
            File.WriteAllText(measureFileName, setFont + " 0 0 moveto " + text
                + " false charpath flattenpath pathbbox 4 array astore { = } forall\n");
            string measured;
            try
            {
                measured = RunGhostscript(printerName, tempPath, "Create watermark", Timeout.Infinite,
                    "-dNODISPLAY", "\"" + measureFileName + "\"");
            }
            finally
            {
                File.Delete(measureFileName);
            }
            string[] box = measured.Split(new char[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            double left = double.Parse(box[0], CultureInfo.InvariantCulture);
            double bottom = double.Parse(box[1], CultureInfo.InvariantCulture);
            width = double.Parse(box[2], CultureInfo.InvariantCulture) - left;
            height = double.Parse(box[3], CultureInfo.InvariantCulture) - bottom;

            string color = fontHtmlColor.TrimStart('#');
            StringBuilder eps = new StringBuilder();
            eps.AppendLine("%!PS-Adobe-3.0 EPSF-3.0");
            eps.AppendLine("%%BoundingBox: 0 0 " + Number(Math.Ceiling(width)) + " " + Number(Math.Ceiling(height)));
            eps.AppendLine("%%EndComments");
            eps.AppendLine(setFont);
            for (int i = 0; i < 6; i += 2)
            {
                eps.Append(Number(Convert.ToInt32(color.Substring(i, 2), 16) / 255.0)).Append(' ');
            }
            eps.AppendLine("setrgbcolor");
            eps.Append(Number(-left) + " " + Number(-bottom) + " moveto " + text);
            eps.AppendLine(outlineWidth > 0 ? " false charpath " + Number(outlineWidth) + " setlinewidth stroke" : " show");
            eps.AppendLine("showpage");
            eps.AppendLine("%%EOF");
            File.WriteAllText(outputFileName, eps.ToString());
        }

        /// <summary>
        /// PostScript that draws the watermark EPS, of stampWidth by stampHeight points, on every
        /// page over (layer "top") or under ("bottom") its content: at the left, center or right
        /// and top, center or bottom of the page, moved by the adjustments and turned about its
        /// centre by watermarkAngle degrees, or with angleType "c2c" along the page's diagonal
        /// from lower left to upper right.
        /// </summary>
        public string WatermarkSLang(string watermarkFileName, string layer,
            double watermarkAngle, string angleType, double stampWidth,
            double stampHeight, string horizontalPosition,
            string verticalPosition, double horizontalAdjustment, double verticalAdjustment)
        {
            double horizontalFactor = PositionFactor(horizontalPosition, "left", "right");
            double verticalFactor = PositionFactor(verticalPosition, "bottom", "top");
            string angle = string.Equals(angleType, "c2c", StringComparison.OrdinalIgnoreCase) ? "H W atan" : Number(watermarkAngle);
            StringBuilder slang = new StringBuilder();
            slang.AppendLine("currentglobal true setglobal");
            slang.AppendLine("globaldict /VelsaraWatermarkDraw {");
            slang.AppendLine("  gsave initgraphics 10 dict begin");
            slang.AppendLine("  currentpagedevice /PageSize get aload pop /H exch def /W exch def");
            slang.AppendLine("  W " + Number(stampWidth) + " sub " + Number(horizontalFactor) + " mul " + Number(horizontalAdjustment + stampWidth / 2) + " add");
            slang.AppendLine("  H " + Number(stampHeight) + " sub " + Number(verticalFactor) + " mul " + Number(verticalAdjustment + stampHeight / 2) + " add translate");
            slang.AppendLine("  " + angle + " rotate " + Number(-stampWidth / 2) + " " + Number(-stampHeight / 2) + " translate");
            slang.AppendLine("  end " + PostScript.EncodePostscript(watermarkFileName, false) + " " + DRAW_EPS + " grestore");
            slang.AppendLine("} bind put");
            slang.AppendLine("setglobal");
            if (string.Equals(layer, "top", StringComparison.OrdinalIgnoreCase))
            {
                slang.AppendLine("<< /EndPage { exch pop dup 2 ne { VelsaraWatermarkDraw } if 2 ne } bind >> setpagedevice");
            }
            else
            {
                slang.AppendLine("<< /BeginPage { pop VelsaraWatermarkDraw } bind >> setpagedevice");
            }
            return slang.ToString();
        }

        /// <summary>
        /// Renders each page of the input into output, "%d" numbering the pages: imageFormat png,
        /// jpeg, tiff or bmp.
        /// </summary>
        public void PdfToImages(string printerName, string inputFileName, string outputFileName,
                string imageFormat, int dpi, bool antialias)
        {
            string device;
            switch ((imageFormat ?? "").ToLowerInvariant())
            {
                case "png":
                    device = "png16m";
                    break;
                case "jpeg":
                    device = "jpeg";
                    break;
                case "tiff":
                    device = "tiff24nc";
                    break;
                case "bmp":
                    device = "bmp16m";
                    break;
                default:
                    throw new Exception(string.Format("Unknown image format '{0}'.", imageFormat));
            }
            CheckInput("PDF to images", inputFileName);
            RunGhostscript(printerName, Path.GetTempPath(), "PDF to images", Timeout.Infinite,
                "-sDEVICE=" + device, "-r" + dpi.ToString(CultureInfo.InvariantCulture),
                antialias ? "-dTextAlphaBits=4" : "", antialias ? "-dGraphicsAlphaBits=4" : "",
                "-sOutputFile=\"" + outputFileName + "\"", "\"" + inputFileName + "\"");
        }

        /// <summary>
        /// The text of a PostScript or PDF file, by Ghostscript's txtwrite device.
        /// </summary>
        public void PostscriptToText(string printerName, string tempFolder, string input, string output)
        {
            CheckInput("PostScript to text", input);
            RunGhostscript(printerName, tempFolder, "PostScript to text", Timeout.Infinite,
                "-sDEVICE=txtwrite", "-sOutputFile=\"" + output + "\"", "\"" + input + "\"");
        }

        public string UtcTimestamp
        {
            get { return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
        }

        public string NowMacro(string macro)
        {
            return DateTime.Now.ToString(macro, CultureInfo.CurrentCulture);
        }

        public string TicksMacro(string macro)
        {
            return DateTime.Now.Ticks.ToString(macro, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The printer's counter, raised by one on each call, kept in counter.ini in the printer's
        /// settings folder.
        /// </summary>
        public string CounterMacro(string macro, string printerName)
        {
            PdfSettings settings = new PdfSettings();
            settings.PrinterName = printerName;
            string folder = Path.GetDirectoryName(settings.GetSettingsFilePath(false));
            Directory.CreateDirectory(folder);
            Velsara.Configuration.ConfigurationFile counterFile = new Velsara.Configuration.ConfigurationFile();
            counterFile.FileName = Path.Combine(folder, "counter.ini");
            if (File.Exists(counterFile.FileName))
            {
                counterFile.Load();
            }
            int counter = counterFile.ReadSetting("Counter", "Value", 0) + 1;
            counterFile.WriteSetting("Counter", "Value", counter);
            counterFile.Save();
            return counter.ToString(macro, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The printer's folder in the user's temp folder, created when missing.
        /// </summary>
        public string GetUserTempFolder(string printerName)
        {
            string folder = Path.Combine(Path.GetTempPath(), "PDF Writer", printerName);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Starts the program; windowStyle and priorityClass are ProcessWindowStyle and
        /// ProcessPriorityClass names, empty for the default. Waiting, it returns the exit code,
        /// else the process id.
        /// </summary>
        public int Execute(string fileName, string arguments, bool useShellExecute, bool createNoWindow,
            string workingDirectory, string windowStyle, bool waitForExit, string priorityClass)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = useShellExecute;
            startInfo.CreateNoWindow = createNoWindow;
            startInfo.WorkingDirectory = workingDirectory;
            if (!string.IsNullOrEmpty(windowStyle))
            {
                startInfo.WindowStyle = (ProcessWindowStyle)Enum.Parse(typeof(ProcessWindowStyle), windowStyle, true);
            }
            using (Process process = Process.Start(startInfo))
            {
                if (!string.IsNullOrEmpty(priorityClass))
                {
                    process.PriorityClass = (ProcessPriorityClass)Enum.Parse(typeof(ProcessPriorityClass), priorityClass, true);
                }
                if (!waitForExit)
                {
                    return process.Id;
                }
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static void CheckInput(string operation, string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(string.Format("Error in {0} operation. The input file '{1}' was not found.", operation, fileName));
            }
        }

        /// <summary>
        /// 0 for the low name (left, bottom), 1 for the high one (right, top), else 0.5: centered.
        /// </summary>
        private static double PositionFactor(string position, string low, string high)
        {
            if (string.Equals(position, low, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            return string.Equals(position, high, StringComparison.OrdinalIgnoreCase) ? 1 : 0.5;
        }

        private static string Number(double value)
        {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The Ghostscript in the printer's application folder, as Merge finds it.
        /// </summary>
        private static bool FindPrinterGhostscript(string printerName, out string gsExe)
        {
            int gsMajor, gsMinor;
            return Ghostscript.GetGhostscriptExecutable(PdfUtil.GetPrinterAppFolder(printerName), out gsExe, out gsMajor, out gsMinor);
        }

        /// <summary>
        /// Runs the Ghostscript of the printer with the arguments in an arg
        /// file in argFolder, and returns what it printed.
        /// </summary>
        private static string RunGhostscript(string printerName, string argFolder, string operation, int timeoutMilliseconds, params string[] arguments)
        {
            string gsExe;
            if (!FindPrinterGhostscript(printerName, out gsExe))
            {
                throw new Exception("Unable to locate Ghostscript. Reinstalling the PDF Printer may resolve this problem.");
            }
            string argFileName = Path.Combine(argFolder, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(argFileName, "-q\n-dNOPAUSE\n-dBATCH\n" + string.Join("\n", arguments) + "\n");
            try
            {
                int exitCode;
                string output = RunProcess(gsExe, "@\"" + argFileName + "\"", timeoutMilliseconds, operation, out exitCode);
                if (exitCode != 0)
                {
                    throw new Exception(string.Format("{0} operation failed. An error occured while running Ghostscript. Details: {1}", operation, output));
                }
                return output;
            }
            finally
            {
                File.Delete(argFileName);
            }
        }

        /// <summary>
        /// Runs a program and returns what it printed, standard output before standard error.
        /// </summary>
        private static string RunProcess(string fileName, string arguments, int timeoutMilliseconds, string operation, out int exitCode)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.WorkingDirectory = Path.GetDirectoryName(fileName);
            using (Process process = Process.Start(startInfo))
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMilliseconds))
                {
                    process.Kill();
                    throw new TimeoutException(string.Format("{0} operation timed out after {1} milliseconds.", operation, timeoutMilliseconds));
                }
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output.Result + error.Result;
            }
        }

        /// <summary>
        /// The program at executablePath, when it is there, with the first "major.minor" that it
        /// prints for versionArgument.
        /// </summary>
        private static bool FindExecutable(string path, string versionArgument, out string executablePath, out int majorVersion, out int minorVersion)
        {
            executablePath = File.Exists(path) ? path : "";
            majorVersion = 0;
            minorVersion = 0;
            if (executablePath == "")
            {
                return false;
            }
            int exitCode;
            string output = RunProcess(path, versionArgument, Timeout.Infinite, "Version", out exitCode);
            Match version = Regex.Match(output, @"(\d+)\.(\d+)");
            if (!version.Success)
            {
                return false;
            }
            majorVersion = int.Parse(version.Groups[1].Value, CultureInfo.InvariantCulture);
            minorVersion = int.Parse(version.Groups[2].Value, CultureInfo.InvariantCulture);
            return true;
        }

        public static class Configuration
        {
            /// <summary>
            /// The encoding of an ini file from its byte order mark; without one, the system's
            /// default code page.
            /// </summary>
            public static Encoding DetectIniEncoding(string fileName)
            {
                byte[] bom = new byte[3];
                int read;
                using (FileStream stream = File.OpenRead(fileName))
                {
                    read = stream.Read(bom, 0, bom.Length);
                }
                if (read >= 2 && bom[0] == 0xFF && bom[1] == 0xFE)
                {
                    return Encoding.Unicode;
                }
                if (read >= 2 && bom[0] == 0xFE && bom[1] == 0xFF)
                {
                    return Encoding.BigEndianUnicode;
                }
                if (read == 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
                {
                    return Encoding.UTF8;
                }
                return Encoding.Default;
            }
        }

        public static class Ghostscript
        {
            /// <summary>
            /// Ghostscript's console program in the printer's application folder, as
            /// gs\bin\gswin64c.exe or gs\bin\gswin32c.exe, with the version it prints.
            /// </summary>
            public static bool GetGhostscriptExecutable(string printerApplicationFolder, out string executablePath, out int majorVersion, out int minorVersion)
            {
                string gsBin = Path.Combine(printerApplicationFolder ?? "", "gs", "bin");
                string gsExe = Path.Combine(gsBin, "gswin64c.exe");
                if (!File.Exists(gsExe))
                {
                    gsExe = Path.Combine(gsBin, "gswin32c.exe");
                }
                return FindExecutable(gsExe, "--version", out executablePath, out majorVersion, out minorVersion);
            }
        }

        public static class PostScript
        {
            /// <summary>
            /// The text as one PostScript string token of its UTF-8 bytes: a literal (...) string,
            /// or a hex string &lt;...&gt;.
            /// </summary>
            public static string EncodePostscript(string text, bool hex)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
                StringBuilder token = new StringBuilder(hex ? "<" : "(");
                foreach (byte b in bytes)
                {
                    if (hex)
                    {
                        token.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                    }
                    else if (b == '\\' || b == '(' || b == ')')
                    {
                        token.Append('\\').Append((char)b);
                    }
                    else if (b >= 32 && b < 127)
                    {
                        token.Append((char)b);
                    }
                    else
                    {
                        token.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
                    }
                }
                return token.Append(hex ? ">" : ")").ToString();
            }
        }

        public static class WindowsApi
        {
            /// <summary>
            /// The short (8.3) form of an existing path.
            /// </summary>
            public static string GetShortPath(string path)
            {
                return new Lib().ShortPathName(path);
            }
        }
    }
}
