/*
 * Exposes file, folder, dialog, environment and hashing helpers to COM clients through the Lib
 * class. Most of them are thin wrappers over System.IO, System.Environment and Windows Forms
 * dialogs. The class has no fields, so calls share no state and can come in any order. With
 * "3pass", Wipe overwrites a file block by block with random, 0xFF and 0x00 patterns, reads it
 * back expecting zeros, then empties and deletes it. ReadAllBytes retries on I/O errors, and
 * ShortPathName calls GetShortPathName in kernel32, growing its buffer once if the first call
 * reports it too small.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Velsara.PdfWriter
{
    /// <summary>
    /// Registered for COM under this ProgId and GUID. COM clients create it through its implicit
    /// public parameterless constructor.
    /// </summary>
    [ProgId("Velsara.PdfWriter.Lib")]
    [Guid("2D11098F-47BA-479D-9D6A-1996FD2B60D7")]
    [ComVisible(true)]
    public class Lib
    {
        //kernel32.dll
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern uint GetShortPathName(
           [MarshalAs(UnmanagedType.LPTStr)]
           String lpszLongPath,
           [MarshalAs(UnmanagedType.LPTStr)]
           StringBuilder lpszShortPath,
           uint cchBuffer
        );

        /// <summary>
        /// A path that does not exist is ignored without error. Any wipeMethod other than "3pass"
        /// skips the overwrite and only truncates and deletes the file.
        /// </summary>
        public void Wipe(string fileName, string wipeMethod)
        {
            if (File.Exists(fileName))
            {
                if (wipeMethod == "3pass")
                {
                    // Clears attributes such as read-only, since opening the file for writing
                    // would otherwise fail on a read-only file.
                    File.SetAttributes(fileName, FileAttributes.Normal);

                    // Seeded from the tick count cast to int. Slot 0 is refilled before each
                    // block, so blocks get different random bytes.
                    Random rnd = new Random((int)DateTime.Now.Ticks);

                    FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Write);

                    int fileLen = (int)fs.Length;
                    int offset = 0;

                    // Slot 0 holds random bytes, slot 1 all 0xFF and slot 2 all 0x00. Zeros are
                    // written last, and the verify pass expects them.
                    Byte[][] WriteData =
                    {
                        (new Byte[100]),
                        (new Byte[100]),
                        (new Byte[100])
                    };

                    int j;
                    for (j = 0; j < 100; j++)
                    {
                        WriteData[1][j] = 0xFF;
                        WriteData[2][j] = 0x00;
                    }
                    int b;
                    // Each block gets all three patterns at the same offset before the loop moves
                    // on, flushing after every pattern. For a 250-byte file, the loop covers
                    // offsets 0 and 100, because it stops once offset is no longer below 150.
                    while (offset < (fileLen - 100))
                    {
                        rnd.NextBytes(WriteData[0]);
                        for (b = 0; b < WriteData.Length; b++)
                        {
                            fs.Seek(offset, SeekOrigin.Begin);
                            fs.Write(WriteData[b], 0, 100);
                            // Flush(true) pushes each pattern through to disk before the next
                            // pattern overwrites the same bytes.
                            fs.Flush(true);
                        }
                        offset += 100;
                    }

                    // Tail pass over the last 1 to 100 bytes (none for an empty file), writing
                    // only fileLen - offset bytes of each pattern. For 250 bytes the loop stopped
                    // at offset 200, so 50 bytes are written here. For a file of 100 bytes or less
                    // the loop never ran, and this pass covers the whole file.
                    rnd.NextBytes(WriteData[0]);
                    for (b = 0; b < WriteData.Length; b++)
                    {
                        fs.Seek(offset, SeekOrigin.Begin);
                        fs.Write(WriteData[b], 0, fileLen - offset);
                        fs.Flush(true);
                    }
                    fs.Close();

                    byte[] fileContent = new Byte[100];
                    // k is 2, the 0x00 pattern, because that pattern was the last one written to
                    // every position.
                    int k = WriteData.Length - 1;
                    fs = File.Open(fileName, FileMode.Open, FileAccess.Read);
                    int bytesRead = 0;
                    int totalBytes = 0;
                    do
                    {
                        // Only the first bytesRead bytes are compared, so a short final read
                        // checks just what it returned.
                        fileContent = (byte[])WriteData[1].Clone();
                        bytesRead = fs.Read(fileContent, 0, 100);
                        for (int i = 0; i < bytesRead; i++)
                        {
                            if (fileContent[i] != WriteData[k][i])
                            {
                                throw new Exception(String.Format("Verify during wipe operation of '{0}' failed.", fileName));
                            }
                        }
                        totalBytes += bytesRead;
                    } while (bytesRead > 0);
                    fs.Close();

                    // The byte count read back must equal the length measured before overwriting.
                    if (fileLen != totalBytes)
                    {
                        throw new Exception(String.Format("Error in wipe operation of file '{0}'. Only {1} of {2} bytes were verified.", fileName, totalBytes, fileLen));
                    }
                }

                // finally truncate it fully and delete that file
                FileStream emptyFs = File.Open(fileName, FileMode.Truncate, FileAccess.Write);
                emptyFs.Flush();
                emptyFs.Close();
                File.Delete(fileName);
            }
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of input with MD5 and returns 32 lowercase hex characters, two
        /// per hash byte. For example, a byte of 10 becomes "0a".
        /// </summary>
        public string CalculateMd5Hash(string input)
        {
            // Create a new instance of the MD5CryptoServiceProvider object.
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();

            // Convert the input string to a byte array and compute the hash.
            Byte[] result = System.Text.Encoding.UTF8.GetBytes(input);
            result = md5Hasher.ComputeHash(result);

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            foreach (byte b in result)
            {
                sBuilder.Append(b.ToString("x2").ToLower());
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// Returns the chosen path, or an empty string on cancel. Bit 4096 of flags turns on
        /// CheckFileExists, and bit 4 hides the read-only box. So flags 4100 requires an existing
        /// file and hides the box, while 0 does neither.
        /// </summary>
        public string BrowseFile(string dialogTitle, string fileFilter, string initalFileName, int flags)
        {
            string sFile = "";

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = dialogTitle;
            dlg.Filter = fileFilter;
            dlg.FileName = initalFileName;
            dlg.CheckFileExists = ((flags & 4096) != 0);
            dlg.ShowReadOnly = ((flags & (4 /* OFN_HIDEREADONLY */)) == 0);
            DialogResult dlgResult = dlg.ShowDialog();
            if (dlgResult == DialogResult.OK)
            {
                sFile = dlg.FileName;
            }

            return sFile;
        }
        /// <summary>
        /// Returns the chosen path, or an empty string on cancel. filterIndex is 1-based and is
        /// written back only when the user clicks OK. Bit 256 of flags turns off file-name
        /// validation, and other bits are ignored.
        /// </summary>
        public string FileSaveAs(string dialogTitle
                                , string initialDirectory
                                , string initialFileName
                                , bool confirmOverwrite
                                , string fileFilter, ref int filterIndex
                                , int flags)
        {
            string sFile = "";
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Title = dialogTitle;
            dlg.Filter = fileFilter;
            dlg.FilterIndex = filterIndex;
            dlg.FileName = initialFileName;
            dlg.InitialDirectory = initialDirectory;
            dlg.OverwritePrompt = confirmOverwrite;
            dlg.ValidateNames = ((flags & (256 /* OFN_NOVALIDATE */)) == 0);

            DialogResult dlgResult = dlg.ShowDialog();
            if (dlgResult == DialogResult.OK)
            {
                sFile = dlg.FileName;
                filterIndex = dlg.FilterIndex;
            }

            return sFile;
        }

        /// <summary>
        /// Creates every missing parent folder and does nothing if the folder already exists.
        /// </summary>
        public void MkDirRecurse(string path)
        {
            System.IO.Directory.CreateDirectory(path);
        }
        public bool FolderExists(string path)
        {
            return System.IO.Directory.Exists(path);
        }
        public bool FileExists(string path)
        {
            return System.IO.File.Exists(path);
        }

        /// <summary>
        /// Lists only files directly inside path, and strips each entry to its bare name, so
        /// C:\in\a.pdf comes back as a.pdf.
        /// </summary>
        public string[] GetFiles(string path, string searchPattern)
        {
            string[] fileList = System.IO.Directory.GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);

            // return only the file names
            for (int i = 0; i < fileList.Length; i++)
            {
                fileList[i] = System.IO.Path.GetFileName(fileList[i]);
            }
            return fileList;
        }
        public string[] GetDirectories(string path, string searchPattern)
        {
            string[] fileList =
                System.IO.Directory.GetDirectories(path, searchPattern, SearchOption.TopDirectoryOnly);

            // return only the file names
            for (int i = 0; i < fileList.Length; i++)
            {
                fileList[i] = System.IO.Path.GetFileName(fileList[i]);
            }
            return fileList;
        }

        public void WriteAllBytes(string path, byte[] content)
        {
            System.IO.File.WriteAllBytes(path, content);
        }
        /// <summary>
        /// Retries every 10 ms on IOException. The check runs before the count rises, so failures 1
        /// through 101 each retry and the 102nd rethrows, about one second of waiting in all.
        /// FileNotFoundException derives from IOException, so a missing file is retried too. Other
        /// exception types propagate at once.
        /// </summary>
        public byte[] ReadAllBytes(string path)
        {
            byte[] result = new byte[0];
            bool retry = false;
            int retryCount = 0;
            do
            {
                try
                {
                    result = System.IO.File.ReadAllBytes(path);
                    retry = false;
                }
                catch (System.IO.IOException)
                {
                    if (retryCount > 100) throw;
                    retryCount++;
                    retry = true;
                    System.Threading.Thread.Sleep(10);
                }
            } while (retry == true);
            return result;
        }
        public long FileLen(string path)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(path);
            return fi.Length;
        }
        public DateTime LastWriteTime(string path)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(path);
            return fi.LastWriteTime;
        }

        /// <summary>
        /// Without the recursive flag, Directory.Delete throws if the folder still holds anything.
        /// </summary>
        public void RemoveEmptyDirectory(string path)
        {
            System.IO.Directory.Delete(path);
        }
        public void DeleteFile(string path)
        {
            System.IO.File.Delete(path);
        }
        public void MoveFile(string sourceFileName, string destFileName)
        {
            System.IO.File.Move(sourceFileName, destFileName);
        }
        public void CopyFile(string sourceFileName, string destFileName, bool overWrite)
        {
            System.IO.File.Copy(sourceFileName, destFileName, overWrite);
        }
        public string CommandLine()
        {
            return System.Environment.CommandLine;
        }

        /// <summary>
        /// Creates the file when it is missing and otherwise appends. Both writers use UTF-8 and
        /// add no line break.
        /// </summary>
        public void AppendTextFile(string path, string text)
        {
            if (!System.IO.File.Exists(path))
            {
                // Create a file to write to.
                using (System.IO.StreamWriter sw = System.IO.File.CreateText(path))
                {
                    sw.Write(text);
                }
            }
            else
            {
                using (System.IO.StreamWriter sw = System.IO.File.AppendText(path))
                {
                    sw.Write(text);
                }
            }
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0. Neither stream is closed here, because
        /// the caller owns both.
        /// </summary>
        private void CopyStream(Stream destination, Stream source)
        {
            int bytesRead;
            byte[] buffer = new byte[0x1000];
            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                destination.Write(buffer, 0, bytesRead);
        }
        /// <summary>
        /// Appends the sources in array order, creating destFileName if needed. OpenWrite does not
        /// truncate, so the Seek to the end keeps existing content instead of overwriting it from
        /// the start. If a source fails to open, the sources before it are already appended.
        /// </summary>
        public void ConcatFiles(string destFileName, string[] srcFileNames)
        {
            // Get output stream
            using (Stream destination = File.OpenWrite(destFileName))
            {
                destination.Seek(0, SeekOrigin.End);
                foreach (string infile in srcFileNames)
                {
                    // Get input stream
                    using (Stream source = File.OpenRead(infile))
                    {
                        CopyStream(destination, source);
                    }
                }
            }
        }

        public string Environ(string varName)
        {
            return System.Environment.GetEnvironmentVariable(varName);
        }

        /// <summary>
        /// Matching is case-insensitive. "mydocuments" and "personal" give the same folder, and any
        /// other name throws.
        /// </summary>
        public string GetSpecialFolder(string name)
        {
            switch (name.ToLower())
            {
                case "desktop":
                    return System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                case "desktopdirectory":
                    return System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                case "mydocuments":
                case "personal":
                    return System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                default:
                    throw new Exception(String.Format("Unknown folder name '{0}' in call to GetSpecialFolder.", name));
            }
        }
        public string GetSecurityUser()
        {
            WindowsIdentity identity;

            identity = WindowsIdentity.GetCurrent();
            return identity.Name;
        }
        /// <summary>
        /// GetShortPathName returns the copied length when 256 characters suffice. Otherwise it
        /// returns the size needed, including the terminator, and the call is repeated with that
        /// size. A return of 0 on failure leaves the builder empty, so an empty string comes back.
        /// </summary>
        public string ShortPathName(string longName)
        {
            uint bufferSize = 256;
            StringBuilder shortPath = new StringBuilder((int)bufferSize);

            uint needed = GetShortPathName(longName, shortPath, bufferSize);
            if (needed > bufferSize)
            {
                shortPath = new StringBuilder((int)needed);
                GetShortPathName(longName, shortPath, needed);
            }
            return shortPath.ToString();
        }
    }
}
