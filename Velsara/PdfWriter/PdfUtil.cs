/*
 * Prints, merges, linearizes and signs PDF files using an external Ghostscript executable and the
 * iTextSharp and BouncyCastle libraries, and reads printer settings from the local machine's
 * printer registry keys. The three Ghostscript operations follow one pattern. Each finds the
 * executable next to this assembly or in the printer's AppFolder, writes its switches to a
 * temporary argument file passed as @file, and runs the process hidden under a timeout. On a
 * nonzero exit it reads the redirected stdout file, and in finally it deletes its temporary files.
 * Settings can be stored as DPAPI-protected strings marked by a prefix, so DecryptSetting can
 * return unmarked plain values unchanged. The explicit IPdfUtil members expose the static methods
 * to COM callers, converting argument and result types where COM needs it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Pkcs;

namespace Velsara.PdfWriter
{
    // This class contains miscellaneous Pdf utilities.
    [ComVisible(false)]
    public class PdfUtil : IPdfUtil
    {
        /// <summary>
        /// Asks the shell to print the file with whatever application is registered for the file
        /// type's printto verb, passing the printer name as the argument. Returns true only when
        /// that process exits with code 0.
        /// </summary>
        public static bool PrintFile(string fileName, string printerName)
        {
            // Prepare process object
            using Process p = new Process();
            
            // Setup for PrintTo verb
            p.StartInfo.FileName = fileName;
            // The quotes keep a printer name that contains spaces together as one argument for the
            // handler.
            p.StartInfo.Arguments = "\"" + printerName + "\"";
            // Start is called outside the try below, so a failure to start the handler propagates
            // as an exception instead of returning false.
            p.StartInfo.Verb = "printto"; // http://www.codeproject.com/KB/recipes/PrintPDFNET.aspx

            // Print
            p.Start();
            
            // Check the exit code
            try
            {
                // There is no time limit here; a handler that never exits keeps the caller
                // blocked.
                p.WaitForExit();

                return p.ExitCode == 0;
            }
            catch (Exception)
            {
                // Any exception while waiting or reading the exit code is reported as false
                // instead of being thrown.
                return false;
            }
        }

        /// <summary>
        /// Chooses what PrintPdf writes into the mswinpr2 device settings: Ask adds no selection
        /// entry, UseDefault adds /QueryUser 3, and Specific sets /OutputFile to the named printer.
        /// </summary>
        public enum PrinterSelection
        {
            /// <summary>
            /// Ask the user to select a target printer.
            /// </summary>
            Ask,

            /// <summary>
            /// Print the PDF without explicitly selecting the target printer.
            /// </summary>
            UseDefault,

            /// <summary>
            /// Print the PDF to a specific target printer, given by parameter printToPrinterName.
            /// </summary>
            Specific
        }

        /// <summary>
        /// Prints the specified PDF in-place using Ghostscript.
        /// The PDF printer itself is NOT used for this.
        /// </summary>
        public static void PrintPdf(
            string pdfFileName,
            PrinterSelection printerSelection,
            string printToPrinterName,
            string pdfPrinterName,
            bool showProgress,
            int bitsPerPixel,
            string documentName,
            int maxResolution,
            int firstPage,
            int lastPage,
            int timeoutMilliseconds)
        {
            // Setup file names
            string communicationFileName = null;
            // The temp names start as null so the finally block can skip files that were never
            // created when an early check throws.
            string printerCommandsFileName = null;
            string gsArgFileName = null;
            try
            {
                // This check and the ones below are inside the try, so even a missing file ends up
                // rewrapped by the catch at the end.
                if (!File.Exists(pdfFileName))
                {
                    throw new FileNotFoundException(string.Format("Error in print PDF operation. The input file '{0}' was not found.", pdfFileName));
                }

                // Only these four depths pass; for example, 16 throws here and reaches the caller
                // as "Print PDF operation failed." followed by this message.
                if (bitsPerPixel != 1 && bitsPerPixel != 4 && bitsPerPixel != 8 && bitsPerPixel != 24)
                {
                    throw new Exception(string.Format("The printer cannot use {0} bits per pixel. Valid values are 1, 4, 8, and 24.", bitsPerPixel));
                }

                string gsPath;
                // With no PDF printer name, Ghostscript is searched for in the folder of this
                // assembly's first module; otherwise it is searched for in the printer's
                // registered AppFolder.
                if (string.IsNullOrEmpty(pdfPrinterName))
                {
                    // Find Ghostscript relative to the current assembly
                    string pdfDll = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
                    gsPath = Path.GetDirectoryName(pdfDll);
                }
                else
                {
                    // Find Ghostscript relative to the driver
                    gsPath = GetPrinterAppFolder(pdfPrinterName);
                }

                string gsExe;
                int gsMajor, gsMinor;
                // Returns false when no executable is found under gsPath. On success, gsExe is the
                // program started below.
                if(!PdfInternal.Ghostscript.GetGhostscriptExecutable(gsPath, out gsExe, out gsMajor, out gsMinor))
                {
                    throw new Exception("Unable to locate Ghostscript. Reinstalling the PDF Printer may resolve this problem.");
                }

                // Each GetTempFileName call creates an empty file on disk. All three files are
                // deleted in the finally block, whether the run succeeds or fails.
                communicationFileName = Path.GetTempFileName();
                printerCommandsFileName = Path.GetTempFileName();
                gsArgFileName = Path.GetTempFileName();

                // Create the device settings for the GS printer
                StringBuilder printerCommandsBuilder = new StringBuilder();
                // The lines form a PostScript program: mark starts a list of name/value pairs,
                // finddevice pushes the mswinpr2 device, putdeviceprops applies the pairs down to
                // the mark, and setdevice makes that device current so the PDF named after this
                // file renders to it.
                printerCommandsBuilder.AppendLine("mark");
                switch (printerSelection)
                {
                    case PrinterSelection.UseDefault:
                        // Selects the default Windows printer without showing a printer dialog.
                        printerCommandsBuilder.AppendLine("  /QueryUser 3");
                        break;
                    case PrinterSelection.Specific:
                        // Direct the output to the specific printer
                        printerCommandsBuilder.AppendLine("  /OutputFile " + PdfInternal.PostScript.EncodePostscript("%printer%" + printToPrinterName, false));
                        break;
                    case PrinterSelection.Ask:
                        // Ask writes no selection entry, so the device falls back to its own
                        // printer query.
                        break;
                }
                // Show canceling progress dialog?
                if (showProgress)
                {
                    // NoCancel false lets the device show its progress dialog with a cancel
                    // button; true suppresses it.
                    printerCommandsBuilder.AppendLine("  /NoCancel false");
                }
                else
                {
                    printerCommandsBuilder.AppendLine("  /NoCancel true");
                }
                // Set bit depth to something GDI printers usually can handle.
                printerCommandsBuilder.AppendLine("  /BitsPerPixel " + bitsPerPixel.ToString(CultureInfo.InvariantCulture));
                // Set a userfriendly document name shown in spooler
                // http://pages.cs.wisc.edu/~ghost/doc/AFPL/8.71/Devices.htm
                printerCommandsBuilder.AppendLine("  /UserSettings << /DocumentName  " + PdfInternal.PostScript.EncodePostscript(documentName, false) + " /MaxResolution " + maxResolution.ToString(CultureInfo.InvariantCulture) + " >>");
                // mswinpr2 is Ghostscript's device that prints through the Windows printer driver.
                printerCommandsBuilder.AppendLine("  (mswinpr2) finddevice");
                printerCommandsBuilder.AppendLine("  putdeviceprops");
                printerCommandsBuilder.AppendLine("setdevice");
                // Written before the argument file is built, because that file names this file as
                // an input.
                System.IO.File.WriteAllText(printerCommandsFileName, printerCommandsBuilder.ToString());

                // http://pages.cs.wisc.edu/~ghost/doc/AFPL/8.54/Use.htm

                // Build arg file
                StringBuilder argsBuilder = new StringBuilder();
                // -q suppresses the startup banner, -dNOPAUSE skips the prompt after each page,
                // and -dBATCH makes Ghostscript exit once all inputs are processed.
                argsBuilder.AppendLine("-q");
                argsBuilder.AppendLine("-dNOPAUSE");
                argsBuilder.AppendLine("-dBATCH");
                // Values below 1 are clamped to the first page; for example, 0 or -5 both become
                // 1.
                if (firstPage < 1)
                {
                    firstPage = 1;
                }
                // In -d and -s switches, Ghostscript accepts # in place of =.
                argsBuilder.AppendLine("-dFirstPage#" + firstPage.ToString(CultureInfo.InvariantCulture));
                // A lastPage of 0 or less writes no LastPage switch, so printing continues to the
                // end of the document; for example, firstPage 3 with lastPage 0 prints page 3
                // onward.
                if (lastPage > 0)
                {
                    argsBuilder.AppendLine("-dLastPage#" + lastPage.ToString(CultureInfo.InvariantCulture));
                }
                // Ghostscript's own messages are collected here and added to the exception text
                // when the exit code is nonzero.
                argsBuilder.AppendLine("-sstdout=\"" + PdfInternal.WindowsApi.GetShortPath(communicationFileName) + "\""); // Redirect Ghostscript output to the communication file
                argsBuilder.AppendLine("\"" + PdfInternal.WindowsApi.GetShortPath(printerCommandsFileName) + "\""); // apply printer commands...
                // Order matters: the command file must come before the PDF so the device is
                // configured before any page is rendered.
                argsBuilder.AppendLine("\"" + PdfInternal.WindowsApi.GetShortPath(pdfFileName) + "\""); // ...to this PDF file

                System.IO.File.WriteAllText(gsArgFileName, argsBuilder.ToString());
                
                // Setup Ghostscript process
                ProcessStartInfo RunGSPS = new ProcessStartInfo(
                    gsExe, "@\"" + PdfInternal.WindowsApi.GetShortPath(gsArgFileName) + "\"");
                // The window is still created but started hidden, so no console appears while
                // Ghostscript runs.
                RunGSPS.CreateNoWindow = false;
                RunGSPS.WindowStyle = ProcessWindowStyle.Hidden;
                RunGSPS.WorkingDirectory = Path.GetDirectoryName(gsExe);

                // Execute
                using Process process = Process.Start(RunGSPS);
                // On timeout the process is killed and waited for, so it has ended before finally
                // tries to delete the temp files it may hold open.
                if (!process.WaitForExit(timeoutMilliseconds))
                {
                    process.Kill();
                    process.WaitForExit();
                    throw new TimeoutException(string.Format("Print PDF operation timed out after {0} milliseconds.", timeoutMilliseconds));
                }
                // Check for abnormal termination
                if (process.ExitCode != 0)
                {
                    string errorDesc = "An error occured while running Ghostscript.";
                    // The communication file always exists unless deleted externally, since
                    // GetTempFileName created it; if Ghostscript wrote nothing, the details are
                    // empty.
                    if (File.Exists(communicationFileName))
                    {
                        string gsOut = File.ReadAllText(communicationFileName);
                        errorDesc += " Details: " + gsOut;
                    }
                    throw new Exception(errorDesc);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the FileNotFoundException and TimeoutException above,
                // is rethrown as a plain Exception carrying only the message text. Callers cannot
                // catch by the original type, and the original is not attached as InnerException.
                throw new Exception("Print PDF operation failed." + Environment.NewLine + ex.Message);
            }
            finally
            {
                // Clean up temporary files
                if (!string.IsNullOrEmpty(communicationFileName) && File.Exists(communicationFileName))
                {
                    File.Delete(communicationFileName);
                }
                if (!string.IsNullOrEmpty(printerCommandsFileName) && File.Exists(printerCommandsFileName))
                {
                    File.Delete(printerCommandsFileName);
                }
                if (!string.IsNullOrEmpty(gsArgFileName) && File.Exists(gsArgFileName))
                {
                    File.Delete(gsArgFileName);
                }
            }
        }

        /// <summary>
        /// Waits for the file to appear and to be released by its writer.
        /// </summary>
        public static bool WaitForFile(string path, int timeoutMilliseconds)
        {
            // Wait for output file creation...
            DateTime startDateTime = DateTime.Now;
            // Phase one polls every 100 ms until the file exists or the timeout elapses, measured
            // from startDateTime.
            while(DateTime.Now - startDateTime < new TimeSpan(0, 0, 0, 0, timeoutMilliseconds)
                && !File.Exists(path))
            {
                // Give the thread some time
                Thread.Sleep(100);
            }
            // Wait for output file release (==complete)...
            bool inUse = false;
            // Phase two shares the same start time, so both phases together stay within the
            // timeout. For example, with 5000 ms and a file that appears after 3000 ms, about 2000
            // ms remain for the release check.
            if (File.Exists(path))
            {
                do
                {
                    inUse = false;
                    try
                    {
                        // Opening for write with FileShare.None succeeds only when no other handle
                        // is open on the file, which is taken as a sign that the writer has
                        // finished.
                        FileStream test = File.Open(path, FileMode.Open, FileAccess.Write, FileShare.None);
                        test.Close();
                    }
                    catch
                    {
                        // Any failure counts as still in use, including access denied or a file
                        // deleted between checks; the loop then retries after 100 ms.
                        inUse = true;
                        // Give the thread some time
                        Thread.Sleep(100);
                    }
                } while (inUse && (DateTime.Now - startDateTime < new TimeSpan(0, 0, 0, 0, timeoutMilliseconds) && File.Exists(path)));
            }

            // True only when the file still exists and the last exclusive open succeeded. A
            // timeout during either phase, or a file that disappears, yields false.
            return File.Exists(path) && !inUse;
        }

        /// <summary>
        /// Returns the printer application folder from registry.
        /// </summary>
        public static string GetPrinterAppFolder(string printerName)
        {
            // Reads the AppFolder value from the printer's registry key; an unknown printer or a
            // missing value gives an empty string.
            return GetRegistrySetting("AppFolder", printerName);
        }

        /// <summary>
        /// Returns the 'settingName' from the PDF Printer's registry entry.
        /// </summary>
        public static string GetRegistrySetting(string settingName, string printerName)
        {
            string printerSetting = "";
            // OpenSubKey returns null when no printer key has this name, and the method then
            // returns the empty default.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printerName);
            if (rk != null)
            {
                // A value that is absent returns the supplied default, so the result is "" rather
                // than null.
                printerSetting = rk.GetValue(settingName, "").ToString();
                rk.Close();
            }
            return printerSetting;
        }

        /// <summary>
        /// Returns the version info of the printer. Use this function
        /// and check the File Version property to get the printer version.
        /// </summary>
        public static FileVersionInfo GetPrinterVersionInfo(string printerName)
        {
            // An empty result means the printer key or its AppFolder value is missing, and this is
            // treated as an error.
            string appFolderPath = GetPrinterAppFolder(printerName);

            if (string.IsNullOrEmpty(appFolderPath))
            {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, "Unable to determine the application folder of the printer '{0}'. Reinstalling the printer using the setup program may fix the problem.", printerName));
            }

            // The trim prevents a doubled separator; for example, "C:\App\" and "C:\App" both
            // become "C:\App\gui.exe".
            appFolderPath = appFolderPath.TrimEnd('\\');
            appFolderPath += "\\gui.exe";

            FileVersionInfo fileVersion = null;
            if (File.Exists(appFolderPath))
            {
                // The version information of gui.exe in the app folder stands for the printer
                // version.
                fileVersion = FileVersionInfo.GetVersionInfo(appFolderPath);
            }
            else
            {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, "Unable to determine the application folder. The file '{0}' was not found. Reinstalling the printer using the setup program may fix the problem.", appFolderPath));
            }

            return fileVersion;
        }

        /// <summary>
        /// Returns the printer version or an empty string if the version cannot be determined.
        /// </summary>
        public static string GetPrinterVersion(string printerName)
        {
            // GetPrinterVersionInfo throws when the folder or gui.exe cannot be found, so those
            // failures propagate to the caller instead of giving "".
            FileVersionInfo fileVersionInfo = GetPrinterVersionInfo(printerName);
            if (fileVersionInfo == null)
            {
                return "";
            }
            // FileVersion can be null when gui.exe has no version resource.
            return fileVersionInfo.FileVersion;
        }

        public static string DefaultPrinterName
        {
            get
            {
                // Returns the Custom.PRINTERNAME constant; no registry or printer lookup is made.
                return Custom.PRINTERNAME;
            }
        }

        /// <summary>
        /// Merges the specified input files into an output file appended in order. The operation is done using the printer 'printerName'. If the printer name is empty Ghostscript is located relative to the current assembly.
        /// </summary>
        public static void Merge(string[] inputFileNames, string outputFileName, string printerName, int timeoutMilliseconds)
        {
            // First of all, validate the file names to error early.
            foreach (string inputFileName in inputFileNames)
            {
                // These checks run before the try, so a missing input throws FileNotFoundException
                // directly, without the "Merge operation failed." wrapper.
                if (!File.Exists(inputFileName))
                {
                    throw new FileNotFoundException(string.Format("Error in merge operation. The input file '{0}' was not found.", inputFileName));
                }
            }

            string gsPath;
            if (string.IsNullOrEmpty(printerName))
            {
                // Find Ghostscript relative to the current assembly
                string pdfDll = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
                gsPath = Path.GetDirectoryName(pdfDll);
            }
            else
            {
                // Find Ghostscript relative to the driver
                gsPath = GetPrinterAppFolder(printerName);
            }

            string gsExe;
            int gsMajor, gsMinor;
            if (!PdfInternal.Ghostscript.GetGhostscriptExecutable(gsPath, out gsExe, out gsMajor, out gsMinor))
            {
                throw new Exception("Unable to locate Ghostscript. Reinstalling the PDF Printer may resolve this problem.");
            }

            // Setup file names
            string communicationFileName = Path.GetTempFileName();
            string gsArgFileName = Path.GetTempFileName();
            // Ghostscript writes to this temp file, and the result is copied to outputFileName
            // only after a successful exit, so a failed or timed-out run never overwrites the
            // destination.
            string gsOutputFileName = Path.GetTempFileName();
            try
            {
                // Build arg file
                StringBuilder argsBuilder = new StringBuilder();
                argsBuilder.AppendLine("-q");
                argsBuilder.AppendLine("-dNOPAUSE");
                argsBuilder.AppendLine("-dBATCH");
                argsBuilder.AppendLine("-sstdout=\"" + PdfInternal.WindowsApi.GetShortPath(communicationFileName) + "\""); // Redirect Ghostscript output to the communication file
                // The pdfwrite device writes one PDF containing the pages of every input, in the
                // order the inputs appear in the argument file.
                argsBuilder.AppendLine("-sDEVICE#pdfwrite");
                argsBuilder.AppendLine("-sOutputFile=\"" + PdfInternal.WindowsApi.GetShortPath(gsOutputFileName) + "\"");
                argsBuilder.AppendLine("-q");
                foreach(string inputFileName in inputFileNames)
                {
                    // Inputs are written in array order, which sets the page order of the merged
                    // output; an empty array gives Ghostscript no input files.
                    argsBuilder.AppendLine("\"" + PdfInternal.WindowsApi.GetShortPath(inputFileName) + "\"");
                }

                File.WriteAllText(gsArgFileName, argsBuilder.ToString());

                // Setup Ghostscript process
                ProcessStartInfo RunGSPS = new ProcessStartInfo(
                    gsExe, "@\"" + gsArgFileName + "\"");
                RunGSPS.CreateNoWindow = false;
                RunGSPS.WindowStyle = ProcessWindowStyle.Hidden;
                RunGSPS.WorkingDirectory = Path.GetDirectoryName(gsExe);

                // Execute
                using Process process = Process.Start(RunGSPS);
                // On timeout, Kill and WaitForExit make sure Ghostscript has released the temp
                // files before finally deletes them.
                if (!process.WaitForExit(timeoutMilliseconds))
                {
                    process.Kill();
                    process.WaitForExit();
                    throw new TimeoutException(string.Format("Merge operation timed out after {0} milliseconds.", timeoutMilliseconds));
                }
                if (process.ExitCode != 0)
                {
                    throw new Exception("An error occured while running Ghostscript. Details: " + File.ReadAllText(communicationFileName));
                }
                // Overwrite is true, so an existing output file is replaced.
                File.Copy(gsOutputFileName, outputFileName, true);
            }
            catch (Exception ex)
            {
                // Unlike PrintPdf, the original exception is kept as InnerException.
                throw new Exception("Merge operation failed.", ex);
            }
            finally
            {
                // All three temp files are removed after both success and failure.
                if (File.Exists(communicationFileName))
                {
                    File.Delete(communicationFileName);
                }

                if (File.Exists(gsArgFileName))
                {
                    File.Delete(gsArgFileName);
                }

                if (File.Exists(gsOutputFileName))
                {
                    File.Delete(gsOutputFileName);
                }
            }
        }
        /// <summary>
        /// Passes int.MaxValue milliseconds (about 24.8 days) as the timeout, so in practice it
        /// waits until Ghostscript exits.
        /// </summary>
        public static void Linearize(string inputFileName, string outputFileName, string printerName)
        {
            Linearize(inputFileName, outputFileName, printerName, int.MaxValue);
        }
        public static void Linearize(string inputFileName, string outputFileName, string printerName, int timeoutMilliseconds)
        {
            // First of all, validate the file names to error early.
            if (!File.Exists(inputFileName))
            {
                // Checked before the try, so this exception reaches the caller unwrapped.
                throw new FileNotFoundException(string.Format("Error in linearize operation. The input file '{0}' was not found.", inputFileName));
            }

            string gsPath;
            if (string.IsNullOrEmpty(printerName))
            {
                // Find Ghostscript relative to the current assembly
                string pdfDll = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
                gsPath = Path.GetDirectoryName(pdfDll);
            }
            else
            {
                // Find Ghostscript relative to the driver
                gsPath = GetPrinterAppFolder(printerName);
            }

            string gsExe;
            int gsMajor, gsMinor;
            if (!PdfInternal.Ghostscript.GetGhostscriptExecutable(gsPath, out gsExe, out gsMajor, out gsMinor))
            {
                throw new Exception("Unable to locate Ghostscript. Reinstalling the PDF Printer may resolve this problem.");
            }

            // Setup file names
            string communicationFileName = Path.GetTempFileName();
            // Only two temp files are made; Ghostscript writes directly to outputFileName.
            string cmdFileName = Path.GetTempFileName();
            try
            {
                // Build arg file
                StringBuilder argsBuilder = new StringBuilder();
                argsBuilder.AppendLine("-q");
                argsBuilder.AppendLine("-dNOPAUSE");

                // Will exit the process after the optimization.
                argsBuilder.AppendLine("-dBATCH");

                // -dSAFER restricts the file operations the PostScript code may perform while the
                // input is processed.
                argsBuilder.AppendLine("-dSAFER");
                argsBuilder.AppendLine("-dDELAYSAFER");
                // Paths here are not passed through GetShortPath, so the surrounding quotes are
                // what keep paths with spaces together.
                argsBuilder.AppendLine("-sstdout=\"" + communicationFileName + "\""); // Redirect Ghostscript output to the communication file

                // pdfwrite writes a linearized copy of the input.
                argsBuilder.AppendLine("-sDEVICE=pdfwrite");
                // -dFastWebView asks pdfwrite to write a linearized file, so the first page can be
                // shown before the whole file is read.
                argsBuilder.AppendLine("-dFastWebView");
                argsBuilder.AppendLine("-sOutputFile=\"" + outputFileName + "\"");
                argsBuilder.AppendLine("-q");
                argsBuilder.AppendLine("\"" + inputFileName + "\"");

                // Write args file
                TextWriter tw = new StreamWriter(cmdFileName);
                tw.Write(argsBuilder.ToString());
                // The writer must be closed before Ghostscript starts, so the argument file is
                // completely flushed when Ghostscript reads it.
                tw.Close();

                // Setup Ghostscript process
                ProcessStartInfo RunGSPS = new ProcessStartInfo(
                    gsExe, "@\"" + cmdFileName + "\"");
                // Configure process
                RunGSPS.CreateNoWindow = false;
                RunGSPS.WindowStyle = ProcessWindowStyle.Hidden;
                RunGSPS.WorkingDirectory = Path.GetDirectoryName(gsExe);

                using Process process = Process.Start(RunGSPS);
                // Kill plus WaitForExit ensure the process has ended before the finally block
                // tries to delete the temp files.
                if (!process.WaitForExit(timeoutMilliseconds))
                {
                    process.Kill();
                    process.WaitForExit();
                    throw new TimeoutException(string.Format("Linearize operation timed out after {0} milliseconds.", timeoutMilliseconds));
                }
                if (process.ExitCode != 0)
                {
                    throw new Exception("An error occured while running Ghostscript. Details: " + File.ReadAllText(communicationFileName));
                }
            }
            catch (Exception ex)
            {
                // Wraps the failure with the original as InnerException, including the timeout and
                // nonzero-exit cases.
                throw new Exception("Linearize operation failed.", ex);
            }
            finally
            {
                // Failures to delete are swallowed, so a cleanup problem never replaces the
                // operation's own result or exception.
                try
                {
                    File.Delete(communicationFileName);
                    File.Delete(cmdFileName);
                }
                catch (IOException)
                {
                    // Ghostscript may still hold the files
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Returns an array of all installed compatible PDF printers.
        /// </summary>
        public static string[] GetCompatiblePrinters()
        {
            // A printer counts as compatible when its registry Port value equals Custom.PORT
            // exactly, with case-sensitive comparison.
            List<string> availablePrinters = new List<string>();

            RegistryKey rk = Registry.LocalMachine;
            rk = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
            // Each subkey name under the Printers key is an installed printer name.
            string[] subKeys = rk.GetSubKeyNames(); // gets all printers

            foreach (string printerName in subKeys)
            {
                RegistryKey rk2 = Registry.LocalMachine;
                rk2 = rk2.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printerName);
                string portValue = "";
                try
                {
                    // GetValue returns null when Port is missing, so ToString throws
                    // NullReferenceException; the catch leaves portValue as "", and the printer is
                    // skipped.
                    portValue = rk2.GetValue("Port").ToString();
                }
                catch (NullReferenceException) { } // thrown if the port value is not present in registry
                if (rk2 != null)
                {
                    rk2.Close();
                }
                if (portValue == Custom.PORT)
                {
                    availablePrinters.Add(printerName);
                }
            }

            rk.Close();
            return availablePrinters.ToArray();
        }

        /// <summary>
        /// Signs the input PDF into the output PDF with the certificate and private key of the
        /// .pfx file. With displaySignature the signature shows in the rectangle (signLLX, signLLY)
        /// to (signRUX, signRUY), in points, on page signPage; else it is invisible.
        /// </summary>
        public static void SignPdf(string printerName, string inputFileName, string outputFileName, string certificateFileName,
                string certificatePassword, string signReason, string signContact, string signLocation, bool displaySignature,
                float signLLX, float signLLY, float signRUX, float signRUY, int signPage)
        {
            // The store is built empty and then filled from the .pfx file. A wrong password makes
            // Load throw before the PDF is opened.
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            using (FileStream certificateStream = File.OpenRead(certificateFileName))
            {
                store.Load(certificateStream, certificatePassword.ToCharArray());
            }
            string alias = null;
            foreach (string name in store.Aliases)
            {
                // The first alias that holds a private key is used, and later key entries are
                // ignored.
                if (alias == null && store.IsKeyEntry(name))
                {
                    alias = name;
                }
            }
            // The BouncyCastle chain entries are unwrapped into plain certificates, because
            // SetCrypto takes a certificate array.
            X509CertificateEntry[] chainEntries = store.GetCertificateChain(alias);
            Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[chainEntries.Length];
            for (int i = 0; i < chain.Length; i++)
            {
                chain[i] = chainEntries[i].Certificate;
            }

            PdfReader reader = new PdfReader(inputFileName);
            try
            {
                using (FileStream outputStream = File.Create(outputFileName))
                {
                    // Passing '\0' as the version keeps the input PDF's version in the output.
                    PdfStamper stamper = PdfStamper.CreateSignature(reader, outputStream, '\0');
                    PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                    // Signs with the private key of the chosen alias and the full chain, using the
                    // WincerSigned filter; null means no CRLs are embedded.
                    appearance.SetCrypto(store.GetKey(alias).Key, chain, null, PdfSignatureAppearance.WincerSigned);
                    appearance.Reason = signReason;
                    appearance.Contact = signContact;
                    appearance.Location = signLocation;
                    if (displaySignature)
                    {
                        // The rectangle runs from lower-left to upper-right in points. For
                        // example, (36, 36, 236, 96) is a box 200 points wide and 60 points high,
                        // near the bottom-left corner of signPage.
                        appearance.SetVisibleSignature(new iTextSharp.text.Rectangle(signLLX, signLLY, signRUX, signRUY), signPage, null);
                    }
                    // Closing the stamper computes the signature and writes the signed PDF, so it
                    // must happen while outputStream is still open.
                    stamper.Close();
                }
            }
            finally
            {
                // The reader is closed even when signing throws; the output file may already have
                // been created at that point.
                reader.Close();
            }
        }

        // Placeholder: set the application's own entropy bytes. Changing them makes existing encrypted settings unreadable.
        private static readonly byte[] ADITIONALENTROPY = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Marks values produced by EncryptSetting, so DecryptSetting can tell protected values
        /// from plain text that is stored unencrypted.
        /// </summary>
        private const string ENCRYPTED_PREFIX = "ENCRYPTED=";

        /// <summary>
        /// Encrypts the specified input using DPAPI (see http://msdn.microsoft.com/en-us/library/ms995355.aspx on how the Win32 DPAPI works).
        /// </summary>
        public static string EncryptSetting(string input)
        {
            // Null and empty input both give "" without a prefix, and DecryptSetting maps that
            // back to "".
            if (string.IsNullOrEmpty(input))
            {
                return "";
            }

            // UTF-16 (Encoding.Unicode) is used here and in DecryptSetting; both sides must use
            // the same encoding for the round trip.
            byte[] clearBytes = Encoding.Unicode.GetBytes(input);
            // CurrentUser scope means only the same Windows user can unprotect the result, and the
            // same ADITIONALENTROPY bytes must be supplied on both sides.
            byte[] encryptedBytes = ProtectedData.Protect(clearBytes, ADITIONALENTROPY, DataProtectionScope.CurrentUser);
            // The output is the prefix followed by Base64 text, for example
            // "ENCRYPTED=AQAAANCM...".
            return ENCRYPTED_PREFIX + Convert.ToBase64String(encryptedBytes);
        }

        /// <summary>
        /// Decrypts the specified input.
        /// </summary>
        public static string DecryptSetting(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return "";
            }

            // The prefix check is case-sensitive, so "encrypted=..." is returned unchanged as
            // plain text.
            if (!input.StartsWith(ENCRYPTED_PREFIX))
            {
                // Not encrypted = raw plain text.
                return input;
            }

            // Skip the prefix
            input = input.Substring(ENCRYPTED_PREFIX.Length);

            // A bare "ENCRYPTED=" with nothing after it decrypts to "".
            if (string.IsNullOrEmpty(input))
            {
                return "";
            }

            // Invalid Base64 throws FormatException. Data protected by another user, or with other
            // entropy bytes, makes Unprotect throw CryptographicException.
            byte[] encryptedBytes = Convert.FromBase64String(input);
            byte[] clearBytes = ProtectedData.Unprotect(encryptedBytes, ADITIONALENTROPY, DataProtectionScope.CurrentUser);
            return Encoding.Unicode.GetString(clearBytes);
        }

        // IPdfUtil, the COM surface: each member hands on to the static method of its name.
        bool IPdfUtil.PrintFile(string fileName, string printerName)
        {
            return PrintFile(fileName, printerName);
        }

        bool IPdfUtil.WaitForFile(string path, int timeoutMilliseconds)
        {
            return WaitForFile(path, timeoutMilliseconds);
        }

        string IPdfUtil.GetPrinterAppFolder(string printerName)
        {
            return GetPrinterAppFolder(printerName);
        }

        string IPdfUtil.GetPrinterVersion(string printerName)
        {
            return GetPrinterVersion(printerName);
        }

        string IPdfUtil.DefaultPrinterName
        {
            get { return DefaultPrinterName; }
        }

        void IPdfUtil.Merge(string[] inputFileNames, string outputFileName, string printerName, int timeoutMilliseconds)
        {
            Merge(inputFileNames, outputFileName, printerName, timeoutMilliseconds);
        }

        object[] IPdfUtil.GetCompatiblePrinters()
        {
            // Boxes each name into object[], because COM callers receive an array of variants
            // instead of a string array.
            return Array.ConvertAll<string, object>(GetCompatiblePrinters(), printerName => printerName);
        }

        void IPdfUtil.SignPdf(string printerName, string inputFileName, string outputFileName, string certificateFileName,
                string certificatePassword, string signReason, string signContact, string signLocation, bool displaySignature,
                float signLLX, float signLLY, float signRUX, float signRUY, int signPage)
        {
            SignPdf(printerName, inputFileName, outputFileName, certificateFileName, certificatePassword, signReason, signContact,
                signLocation, displaySignature, signLLX, signLLY, signRUX, signRUY, signPage);
        }

        string IPdfUtil.EncryptSetting(string input)
        {
            return EncryptSetting(input);
        }

        string IPdfUtil.DecryptSetting(string input)
        {
            return DecryptSetting(input);
        }

        /// <summary>
        /// printerSelection is a PrinterSelection name, case ignored.
        /// </summary>
        void IPdfUtil.PrintPdf(string pdfFileName, string printerSelection, string printToPrinterName, string pdfPrinterName,
                bool showProgress, int bitsPerPixel, string documentName, int maxResolution, int firstPage, int lastPage,
                int timeoutMilliseconds)
        {
            // Parsing ignores case and also accepts numeric strings; for example, "usedefault"
            // gives UseDefault and "2" gives Specific, while an unknown name throws
            // ArgumentException before any printing starts.
            PrintPdf(pdfFileName, (PrinterSelection)Enum.Parse(typeof(PrinterSelection), printerSelection, true), printToPrinterName,
                pdfPrinterName, showProgress, bitsPerPixel, documentName, maxResolution, firstPage, lastPage, timeoutMilliseconds);
        }
    }
}
