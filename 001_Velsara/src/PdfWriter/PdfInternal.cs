using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Velsara.PdfWriter
{
    /// <summary>
    /// Helpers for the printer's own programs and for the other classes here.
    /// </summary>
    [ComVisible(true)]
    public class PdfInternal
    {
        /// <summary>
        /// Runs a converter with the arguments that make it print its version, and reads the
        /// first "major.minor" in what it prints.
        /// </summary>
        private static bool GetExecutableVersion(string executablePath, string versionArgument, out int majorVersion, out int minorVersion)
        {
            majorVersion = 0;
            minorVersion = 0;
            ProcessStartInfo startInfo = new ProcessStartInfo(executablePath, versionArgument);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            string output;
            using (Process process = Process.Start(startInfo))
            {
                string error = process.StandardError.ReadToEndAsync().Result;
                output = process.StandardOutput.ReadToEnd() + error;
                process.WaitForExit();
            }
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
                majorVersion = 0;
                minorVersion = 0;
                foreach (string name in new string[] { "gswin64c.exe", "gswin32c.exe" })
                {
                    executablePath = Path.Combine(printerApplicationFolder ?? "", "gs", "bin", name);
                    if (File.Exists(executablePath))
                    {
                        return GetExecutableVersion(executablePath, "--version", out majorVersion, out minorVersion);
                    }
                }
                executablePath = "";
                return false;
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
