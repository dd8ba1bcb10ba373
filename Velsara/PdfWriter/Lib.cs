/*
 * Wraps file, dialog, environment and path operations in one COM-registered class that keeps no
 * fields, so each call stands alone. Most methods pass straight to System.IO, Environment or
 * Windows Forms calls. A few add their own steps: Wipe overwrites a file in three passes, checks
 * the result, then truncates and deletes it. ReadAllBytes retries when the file is busy,
 * ConcatFiles appends files to a destination, and ShortPathName calls the Win32 GetShortPathName,
 * growing its buffer if needed.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Microsoft.Win32;

namespace Velsara.PdfWriter
{
    [GuidAttribute("2D11098F-47BA-479D-9D6A-1996FD2B60D7")]
    [ProgId("Velsara.PdfWriter.Lib")]
    [ComVisible(true)]
    internal class Lib
        
    {

        /// <summary>
        /// Win32 call. When the buffer is too small it returns the size needed, including the
        /// terminator; otherwise it returns the characters copied, and 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        static extern UInt32 GetShortPathName(
             [MarshalAs(UnmanagedType.LPTStr)]
             string lpszLongPath,
             [MarshalAs(UnmanagedType.LPTStr)]
             StringBuilder lpszShortPath,
             UInt32 cchBuffer);


        /// <summary>
        /// A missing file is ignored. With "3pass" the file is overwritten and checked before
        /// removal. With any other method it is only truncated and deleted.
        /// </summary>
        public void Wipe(string fileName, string wipeMethod)
        {
            // Only bother if the file is there
            if (File.Exists(fileName))
            {
                // Standard 3-pass wipe
                if (wipeMethod == "3pass")
                {
                    // Clears attributes such as read-only so the open for writing below can
                    // succeed.
                    File.SetAttributes(fileName, FileAttributes.Normal);
                    DateTime now = DateTime.Now;
                    Random rand = new Random((int)now.Ticks);
                    FileStream fs =
                        File.Open(fileName, FileMode.Open, FileAccess.Write);
                    int fLen = (int)fs.Length;

                    int i = 0;
                    // Holds the three pass patterns: random bytes (refilled per block), all 0xFF,
                    // and all 0x00. New arrays are already zeroed, so the 0x00 assignment only
                    // makes the pattern explicit.
                    byte[][] clean = new byte[3][];
                    clean[0] = new byte[100];
                    clean[1] = new byte[100];
                    clean[2] = new byte[100];
                    for (int j = 0; j < 100; j++)
                    {
                        clean[1][j] = 0xFF;
                        clean[2][j] = 0x00;
                    }

                    // Each 100-byte block gets all three passes before the next block starts.
                    // Every write is flushed so it reaches the file before the next pass
                    // overwrites it. For fLen 250, the loop handles offsets 0 and 100, and the
                    // tail write below covers 200 to 249.
                    while (i < (fLen - 100))
                    {
                        rand.NextBytes(clean[0]);
                        for (int k = 0; k < clean.Length; k++)
                        {
                            fs.Seek(i, System.IO.SeekOrigin.Begin);
                            fs.Write(clean[k], 0, 100);
                            fs.Flush();
                        }
                        i += 100;
                    }

                    // Writes the remaining 1 to 100 bytes from offset i. For a file of 100 bytes
                    // or fewer the loop is skipped, and this writes all fLen bytes from offset 0.
                    rand.NextBytes(clean[0]);
                    for (int k = 0; k < clean.Length; k++)
                    {
                        fs.Seek(i, System.IO.SeekOrigin.Begin);
                        fs.Write(clean[k], 0, fLen - i);
                        fs.Flush();
                    }
                    fs.Close();

                    // Only check against the last pass
                    byte[] compareClean = new byte[100];
                    // Only the final pattern, all zeros, has to be on disk.
                    int lastPass = clean.Length - 1;

                    // Verify the written data
                    fs =
                        File.Open(fileName, FileMode.Open, FileAccess.Read);
                    int BytesWiped = 0, BytesTotal = 0;
                    // Reads in 100-byte chunks until Read returns 0. Only the BytesWiped bytes
                    // actually read are compared, so the 0xFF prefill from the clone never affects
                    // the check. Any byte that is not zero throws.
                    do
                    {
                        compareClean = (byte[])clean[1].Clone();
                        BytesWiped = fs.Read(compareClean, 0, 100);
                        for (int j = 0; j < BytesWiped; j++)
                        {
                            if (compareClean[j] != clean[lastPass][j])
                            {
                                throw new Exception(string.Format("Verify during wipe operation of '{0}' failed.", fileName));
                            }
                        }
                        BytesTotal += BytesWiped;
                    } while (BytesWiped > 0);
                    fs.Close();

                    // The total read must match the original length, or part of the file went
                    // unchecked.
                    if (fLen != BytesTotal)
                    {
                        throw new Exception(string.Format("Error in wipe operation of file '{0}'. Only {1} of {2} bytes were verified.", fileName, BytesTotal, fLen));
                    }
                }

                // Remove the empty file which is now just taking up space
                FileStream fsStub =
                    File.Open(fileName, FileMode.Truncate, FileAccess.Write);
                fsStub.Flush();
                fsStub.Close();

                // Remove the file - final step
                File.Delete(fileName);
            }
        }


        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 hex characters. "x2" already yields lowercase,
        /// so ToLower changes nothing.
        /// </summary>
        public string CalculateMd5Hash(string input)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            bytes = md5.ComputeHash(bytes);
            StringBuilder hashHex = new StringBuilder();
            foreach (byte b in bytes)
            {
                hashHex.Append(b.ToString("x2").ToLower());
            }

            return hashHex.ToString();
        }

        /// <summary>
        /// Bit 0x1000 of flags makes the dialog require an existing file. Bit 0x04 hides the
        /// read-only box. For example, flags 0x1004 does both. Cancelling returns "".
        /// </summary>
        public string BrowseFile(
            string dialogTitle,
            string fileFilter,
            string initalFileName,
            int flags)
        {
            string fileOut = "";

            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = dialogTitle;
            openFileDialog1.Filter = fileFilter;
            openFileDialog1.FileName = initalFileName;
            openFileDialog1.CheckFileExists = ((flags & 0x1000) != 0);
            openFileDialog1.ShowReadOnly = ((flags & 0x04) == 0);
            DialogResult result = openFileDialog1.ShowDialog();
            if (result == DialogResult.OK)
            {
                fileOut = openFileDialog1.FileName;
            }
            return fileOut;

        }

        /// <summary>
        /// filterIndex is read in to preselect a filter and written back only on OK. On cancel the
        /// method returns "" and filterIndex keeps its value. Bit 0x0100 of flags turns off name
        /// validation.
        /// </summary>
        public string FileSaveAs(string dialogTitle, string initialDirectory, string initialFileName, bool confirmOverwrite, string fileFilter, ref int filterIndex, int flags)
        {
            string fileOut = "";
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = dialogTitle;
            saveFileDialog.Filter = fileFilter;
            saveFileDialog.FilterIndex = filterIndex;
            saveFileDialog.FileName = initialFileName;
            saveFileDialog.InitialDirectory = initialDirectory;
            saveFileDialog.OverwritePrompt = confirmOverwrite;
            saveFileDialog.ValidateNames = ((flags & 0x0100) == 0);
            DialogResult result = saveFileDialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                fileOut = saveFileDialog.FileName;
                filterIndex = saveFileDialog.FilterIndex;
            }
            return fileOut;
        }

        public void MkDirRecurse(string path)
        {
            Directory.CreateDirectory(path);
        }

        public bool FolderExists(string path)
        {
            return Directory.Exists(path);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Directory.GetFiles returns full paths, so each entry is cut down to the bare name.
        /// </summary>
        public string[] GetFiles(string path, string searchPattern)
        {
            // No sub directories; return the file names without the path
            string[] fileList = Directory.GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
            for (int idx = 0; idx < fileList.Length; idx++)
                fileList[idx] = Path.GetFileName(fileList[idx]);

            return fileList;
        }

        /// <summary>
        /// Same as GetFiles, but for subfolder names.
        /// </summary>
        public string[] GetDirectories(string path, string searchPattern)
        {
            // No sub directories; return the directory names without the path
            string[] fileList = Directory.GetDirectories(path, searchPattern, SearchOption.TopDirectoryOnly);
            for (int idx = 0; idx < fileList.Length; idx++)
                fileList[idx] = Path.GetFileName(fileList[idx]);

            return fileList;
        }

        public void WriteAllBytes(string path, byte[] content)
        {
            File.WriteAllBytes(path, content);
        }

        /// <summary>
        /// Only IOException is retried; this includes FileNotFoundException, which derives from it.
        /// The failure seen with retries at 101 is rethrown. That gives 102 attempts with 10 ms
        /// sleeps between them, about one second. Other exceptions pass through at once.
        /// </summary>
        public byte[] ReadAllBytes(string path)
        {
            byte[] bytes = new byte[0];
            bool retryNeeded = false;
            int retries = 0;
            do
            {
                try
                {
                    bytes = File.ReadAllBytes(path);
                    retryNeeded = false;
                }
                catch(System.IO.IOException)
                {
                    if (retries > 100)
                    {
                        throw;
                    }
                    retries++;
                    retryNeeded = true;
                    System.Threading.Thread.Sleep(10);
                }
            } while (retryNeeded);
            return bytes;
        }

        public long FileLen(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            return fileInfo.Length;
        }

        public DateTime LastWriteTime(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            return fileInfo.LastWriteTime;
        }

        public void RemoveEmptyDirectory(string path)
        {
            Directory.Delete(path);
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public void MoveFile(string sourceFileName, string destFileName)
        {
            File.Move(sourceFileName, destFileName);
        }

        public void CopyFile(string sourceFileName, string destFileName, bool overWrite)
        {
            File.Copy(sourceFileName, destFileName, overWrite);
        }

        public string CommandLine()
        {
            return Environment.CommandLine;
        }

        /// <summary>
        /// Creates the file when it is absent, otherwise appends the text to the end.
        /// </summary>
        public void AppendTextFile(string path, string text)
        {
            if (!File.Exists(path))
            {
                using (StreamWriter sw = File.CreateText(path))
                {
                    sw.Write(text);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(path))
                {
                    sw.Write(text);
                }
            }
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0. Neither stream is closed here; the
        /// caller owns both.
        /// </summary>
        private void CopyStream(Stream destination, Stream source)
        {
            byte[] buffer = new byte[4096];
            int bytesRead;
            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                destination.Write(buffer, 0, bytesRead);
        }

        /// <summary>
        /// OpenWrite neither truncates an existing file nor positions at its end. The seek
        /// therefore puts the sources after the current content. A missing destination is created.
        /// Sources are copied in array order, each closed before the next opens.
        /// </summary>
        public void ConcatFiles(string destFileName, string[] srcFileNames)
        {
            using (Stream s = System.IO.File.OpenWrite(destFileName))
            {
                s.Seek(0, SeekOrigin.End);
                foreach (string src in srcFileNames)
                    using (Stream d = System.IO.File.OpenRead(src))
                        CopyStream(s, d);
            }
        }

        public string Environ(string varName)
        {
            return Environment.GetEnvironmentVariable(varName);
        }

        /// <summary>
        /// The name is matched case-insensitively. "mydocuments" and "personal" return the same
        /// folder, and any other name throws.
        /// </summary>
        public string GetSpecialFolder(string name)
        {
            switch (name.ToLower())
            {
                case "desktop":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                case "desktopdirectory":
                    return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                case "mydocuments":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                case "personal":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                default:
                    throw new Exception(string.Format("Unknown folder name '{0}' in call to GetSpecialFolder.", name));
            }
        }

        public string GetSecurityUser()
        {
            return WindowsIdentity.GetCurrent().Name;
        }

        /// <summary>
        /// Converts a long file name to a short one.
        /// </summary>
        public string ShortPathName(string longName)
        {
            // The first call uses a 256-character buffer. If the short form needs more, say 300
            // characters, the call returns the size required, and the second call repeats with a
            // buffer of that size. A failure returns 0, leaving the buffer empty, so the result is
            // "".
            uint bufSize = 256;
            StringBuilder shortNameBuffer = new StringBuilder((int)bufSize);
            uint needed = Lib.GetShortPathName(longName, shortNameBuffer, bufSize);
            if (needed > bufSize)
            {
                shortNameBuffer = new StringBuilder((int)needed);
                Lib.GetShortPathName(longName, shortNameBuffer, needed);
            }

            return shortNameBuffer.ToString();
        }
    }
}
