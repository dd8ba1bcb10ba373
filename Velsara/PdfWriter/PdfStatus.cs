/*
 * Reads an INI-style status file into counts, a message and a list of file names. Load detects the
 * file's encoding, reads the Status keys with defaults of zero or empty text, then collects File1,
 * File2 and so on from the Files section. Init must run before Load, since Load adds to the list
 * that Init creates.
 */
using System.Text;

namespace Velsara.PdfWriter {
    [System.Runtime.InteropServices.ComVisible(false)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class PdfStatus {
        private int _Errors;
        private int _PageCount;
        private int _FileCount;
        private int _MessageCode;
        private string _MessageText;

        private FileList _Files;

        public PdfStatus() {
            Init();
        }

        public PdfStatus(string fileName) {
            Init();
            Load(fileName);
        }

        /// <summary>
        /// Resets every value and replaces the file list, so a later Load starts from an empty list
        /// rather than appending.
        /// </summary>
        public void Init() {
            _Errors = 0;
            _PageCount = 0;
            _FileCount = 0;
            _MessageCode = 0;
            _MessageText = "";

            _Files = new FileList();
        }

        public void Load(string fileName) {
            Encoding encoding = PdfInternal.Configuration.DetectIniEncoding(fileName);
            Velsara.Configuration.ConfigurationFile statusFile = new Velsara.Configuration.ConfigurationFile();
            statusFile.FileName = fileName;
            statusFile.Encoding = encoding;
            statusFile.Load();

            // A missing key yields the given default, so an absent Errors reads as 0.
            Errors = statusFile.ReadSetting("Status", "Errors", 0);
            FileCount = statusFile.ReadSetting("Status", "FileCount", 0);
            PageCount = statusFile.ReadSetting("Status", "PageCount", 0);
            MessageCode = statusFile.ReadSetting("Status", "MessageCode", 0);
            MessageText = statusFile.ReadSetting("Status", "MessageText", "");

            string s;
            int i = 0;
            // Keys start at File1 because i is incremented before use. The loop stops at the first
            // empty or missing value: with File1 and File2 set and File3 absent, two names are
            // added, and any later keys after the gap are ignored.
            while ((s = statusFile.ReadSetting("Files", string.Format(System.Globalization.CultureInfo.InvariantCulture, "File{0}", ++i), "")) != "") {
                _Files.Add(s);
            }

        }

        public int Errors {
            get { return _Errors; }
            set { _Errors = value; }
        }

        public int FileCount {
            get { return _FileCount; }
            set { _FileCount = value; }
        }

        public int PageCount {
            get { return _PageCount; }
            set { _PageCount = value; }
        }

        public int MessageCode {
            get { return _MessageCode; }
            set { _MessageCode = value; }
        }

        public string MessageText {
            get { return _MessageText; }
            set { _MessageText = value; }
        }

        public FileList Files {
            get { return _Files; }
        }


    }

}
