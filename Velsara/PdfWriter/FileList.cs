using System.Collections.Generic;

namespace Velsara.PdfWriter {
    /// <summary>
    /// The file names of a status file, in the order PdfStatus reads them.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class FileList {
        private List<string> _Files = new List<string>();

        public void Add(string fileName) {
            _Files.Add(fileName);
        }

        public int Count {
            get { return _Files.Count; }
        }

        public string this[int index] {
            get { return _Files[index]; }
        }
    }
}
