/*
 * Keeps one ConfigurationFile of printer settings in memory and maps a printer name and a settings
 * file type to the .ini path it is loaded from, saved to or deleted at. LoadSettingsFile swaps in
 * a new ConfigurationFile. GetValue and SetValue always act on whichever ConfigurationFile is
 * current, and WriteSettingsFile saves that same object under the name it is given. PrinterName
 * picks the folder under PDF Writer, so it must be set before any path is built.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Velsara.Configuration;

namespace Velsara.PdfWriter {
    /// <summary>
    /// Reads and writes a printer's settings files. The values live in the section [PDF Printer].
    /// </summary>
    [ComVisible(true)]
    [ProgId("Velsara.PdfWriter.PdfSettings")]
    [Guid("CF98A479-5B13-4849-B85D-DA48CABF376D")]
    [ClassInterface(ClassInterfaceType.None)]
    public class PdfSettings : IPdfSettings {
        private const string SECTION = "PDF Printer";

        /// <summary>
        /// Starts as a new, unloaded ConfigurationFile, so GetValue and SetValue can be called
        /// before any load.
        /// </summary>
        private ConfigurationFile _Config = new ConfigurationFile();
        private string _PrinterName = Custom.PRINTERNAME;

        public string Version {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public string PrinterVersion {
            get { return PdfUtil.GetPrinterVersion(_PrinterName); }
        }

        public string PrinterName {
            get { return _PrinterName; }
            set { _PrinterName = value; }
        }

        public void Init() {
            // Discards every value read or set so far, so the next write saves only what is set
            // after this call.
            _Config = new ConfigurationFile();
        }

        public string GetValue(string configName) {
            // The default "" and the ?? together mean a caller never gets null, even for a missing
            // key.
            return _Config.ReadSetting(SECTION, configName, "") ?? "";
        }

        public void SetValue(string configName, string configValue) {
            _Config.WriteSetting(SECTION, configName, configValue);
        }

        public void LoadSettingsFile(string fileName) {
            // A fresh object on every load, so values from a file loaded earlier never carry over
            // into this one.
            _Config = new ConfigurationFile();
            _Config.FileName = fileName;
            _Config.Encoding = PdfInternal.Configuration.DetectIniEncoding(fileName);
            _Config.Load();
        }

        public void WriteSettingsFile(string fileName) {
            // GetFullPath comes first because a bare name such as "x.ini" gives an empty directory
            // name, which CreateDirectory rejects. CreateDirectory does nothing when the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            _Config.FileName = fileName;
            _Config.Encoding = null;
            _Config.Save();
        }

        public void RemoveSettingsFile(string fileName) {
            // A file that does not exist is not an error.
            if (File.Exists(fileName)) {
                File.Delete(fileName);
            }
        }

        public void LoadSettings(bool isRunOnce) {
            LoadSettingsFile(GetSettingsFilePath(isRunOnce));
        }

        public void WriteSettings(bool isRunOnce) {
            WriteSettingsFile(GetSettingsFilePath(isRunOnce));
        }

        public void RemoveSettings(bool isRunOnce) {
            RemoveSettingsFile(GetSettingsFilePath(isRunOnce));
        }

        public string GetSettingsFilePath(bool isRunOnce) {
            return GetSettingsFilePathEx(isRunOnce ? "RunOnce" : "Settings");
        }

        public string GetSettingsFilePathEx(string settingsFileType) {
            return GetSettingsFilePathEx2(settingsFileType, "");
        }

        /// <summary>
        /// Settings, User and RunOnce are the user's, Global and Defaults are the machine's. A
        /// document name gives the file of that document, as &lt;type&gt;_&lt;document name&gt;.ini.
        /// </summary>
        public string GetSettingsFilePathEx2(string settingsFileType, string documentName) {
            PdfSettingsFileType fileType = ParseFileType(settingsFileType);
            Environment.SpecialFolder root = fileType == PdfSettingsFileType.Global || fileType == PdfSettingsFileType.Defaults
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.ApplicationData;
            // The name comes from the enum, not from the caller's spelling. For example,
            // ("GLOBAL", "a/b") gives <CommonApplicationData>\PDF Writer\<printer>\global_a_b.ini,
            // because '/' is an invalid file name character.
            string fileName = fileType.ToString().ToLowerInvariant();
            if (!string.IsNullOrEmpty(documentName)) {
                // Each character the platform forbids in file names becomes '_', so a document
                // title cannot add folders to the path.
                foreach (char c in Path.GetInvalidFileNameChars()) {
                    documentName = documentName.Replace(c, '_');
                }
                fileName += "_" + documentName;
            }
            return Path.Combine(Environment.GetFolderPath(root), "PDF Writer", _PrinterName, fileName + ".ini");
        }

        /// <summary>
        /// The PdfSettingsFileType of that name, case ignored.
        /// </summary>
        private static PdfSettingsFileType ParseFileType(string settingsFileType) {
            foreach (PdfSettingsFileType fileType in Enum.GetValues(typeof(PdfSettingsFileType))) {
                if (string.Equals(fileType.ToString(), settingsFileType, StringComparison.OrdinalIgnoreCase)) {
                    return fileType;
                }
            }
            // Also reached for null or empty input, since no enum name equals either.
            throw new ArgumentException(string.Format("Unknown settings file type '{0}'.", settingsFileType));
        }
    }
}
