/*
 * Tests for the INI readers: PdfStatus for status files, ConfigurationFile for generic sections
 * and keys, and PdfSettings for a printer's settings files. Each test writes a file into its own
 * folder, loads it through the class under test and asserts what comes back, including encodings,
 * repeated sections, malformed tags, run-once files and path rules.
 */
using System;
using System.IO;
using System.Text;
using Velsara.Configuration;
using Velsara.PdfWriter;
using Xunit;

namespace Velsara.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own value of _folder.
        /// </summary>
        private readonly string _folder = Printer.NewFolder();

        /// <summary>
        /// Both encodings are written with a byte order mark, so the non-ASCII text in the message
        /// and file name only reads back correctly if the reader honours the mark.
        /// </summary>
        [Theory]
        [InlineData("utf-16")]
        [InlineData("utf-8")]
        public void PdfStatusReadsAStatusFile(string encoding)
        {
            string path = Path.Combine(_folder, "status.ini");
            File.WriteAllText(path, "[Status]\r\nErrors=1\r\nFileCount=2\r\nPageCount=7\r\nMessageCode=42\r\nMessageText=Fertig übersetzt\r\n[Files]\r\nFile1=C:\\out\\ä.pdf\r\nFile2=C:\\out\\b.pdf\r\n", Encoding.GetEncoding(encoding));

            PdfStatus status = new PdfStatus(path);

            Assert.Equal(new[] { 1, 2, 7, 42 }, new[] { status.Errors, status.FileCount, status.PageCount, status.MessageCode });
            Assert.Equal("Fertig übersetzt", status.MessageText);
            // Files keeps the order of the File1 and File2 keys, so index 0 is File1.
            Assert.Equal(2, status.Files.Count);
            Assert.Equal("C:\\out\\ä.pdf", status.Files[0]);
            Assert.Equal("C:\\out\\b.pdf", status.Files[1]);
        }

        [Fact]
        public void ConfigurationFileMergesRepeatedSectionsAndReadsALineWithoutEqualsAsNull()
        {
            // The later section [a] matches [A] regardless of case, so its keys c and bare join
            // section A.
            ConfigurationFile ini = Load("[A]\na=1\n[B]\nb=2\n[a]\nc=3\nbare\n");
            Assert.Equal("1", ini.ReadSetting("A", "a", ""));
            // The int overload parses the stored "3"; the string overload returns raw text.
            Assert.Equal(3, ini.ReadSetting("A", "c", 0));
            // A line without '=' reads as null rather than the supplied default.
            Assert.Null(ini.ReadSetting("A", "bare", "default"));
            Assert.Equal(2, ini.ReadSetting("B", "b", 0));
        }

        [Fact]
        public void ConfigurationFileRejectsBadSectionTagsAndAMissingFileName()
        {
            // An unclosed bracket and an empty name are both syntax errors, while Load with no
            // FileName set fails before reading.
            Assert.Throws<FileSyntaxException>(() => Load("[Status\nErrors=1\n"));
            Assert.Throws<FileSyntaxException>(() => Load("[]\nErrors=1\n"));
            Assert.Throws<MissingPropertyException>(() => new ConfigurationFile().Load());
        }

        /// <summary>
        /// Writes text to test.ini in this test's folder, points FileName at it and loads it.
        /// </summary>
        private ConfigurationFile Load(string text)
        {
            ConfigurationFile ini = new ConfigurationFile();
            ini.FileName = Path.Combine(_folder, "test.ini");
            File.WriteAllText(ini.FileName, text);
            ini.Load();
            return ini;
        }

        [Fact]
        public void PdfSettingsWritesAndReadsBackTheRunOnceFileOfAPrinter()
        {
            IPdfSettings settings = new PdfSettings();
            // A fresh GUID gives every run its own printer name, so settings files left by earlier
            // runs cannot collide.
            settings.PrinterName = "Settings " + Guid.NewGuid().ToString("N");
            settings.SetValue("Output", "/tmp/out.pdf");
            settings.WriteSettings(true);
            settings.SetValue("Output", "/tmp/document.pdf");
            settings.WriteSettingsFile(settings.GetSettingsFilePathEx2("runonce", "Letter: 1/2"));

            IPdfSettings reader = new PdfSettings();
            reader.PrinterName = settings.PrinterName;
            reader.LoadSettings(true);
            Assert.Equal("/tmp/out.pdf", reader.GetValue("Output"));
            Assert.Equal("", reader.GetValue("Missing"));
            // Only the run-once file was written, so the printer's regular settings file does not
            // exist.
            Assert.False(File.Exists(reader.GetSettingsFilePath(false)));
            // The asserted name shows the prefix lowercased, the '/' turned into '_' and the ':'
            // kept.
            string documentFile = reader.GetSettingsFilePathEx2("RunOnce", "Letter: 1/2");
            Assert.EndsWith(Path.Combine(settings.PrinterName, "runonce_Letter: 1_2.ini"), documentFile);
            reader.LoadSettingsFile(documentFile);
            Assert.Equal("/tmp/document.pdf", reader.GetValue("Output"));

            reader.RemoveSettings(true);
            Assert.False(File.Exists(settings.GetSettingsFilePath(true)));
            // "DEFAULTS" resolves under the machine-wide application data folder, and any other
            // name is an ArgumentException.
            Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), reader.GetSettingsFilePathEx("DEFAULTS"));
            Assert.Throws<ArgumentException>(() => reader.GetSettingsFilePathEx("Other"));
            // Init clears all values, so Output falls back to the empty string for a missing key.
            reader.Init();
            Assert.Equal("", reader.GetValue("Output"));
        }

        [Theory]
        [InlineData("utf-8")]
        [InlineData("utf-16")]
        public void PdfSettingsLoadsAFileInTheEncodingOfItsByteOrderMark(string encoding)
        {
            string path = Path.Combine(_folder, "settings.ini");
            File.WriteAllText(path, "[PDF Printer]\r\nTitle=Grüße\r\n", Encoding.GetEncoding(encoding));
            IPdfSettings settings = new PdfSettings();
            // LoadSettingsFile replaces rather than merges, so the value set beforehand is gone
            // afterwards.
            settings.SetValue("Stale", "x");
            settings.LoadSettingsFile(path);
            Assert.Equal("Grüße", settings.GetValue("Title"));
            Assert.Equal("", settings.GetValue("Stale"));
        }

        [Fact]
        public void PdfSettingsGivesThePrinterVersion()
        {
            IPdfSettings settings = new PdfSettings();
            settings.PrinterName = Printer.Name;
            Assert.Equal("4.2.0.17", settings.PrinterVersion);
            Assert.Equal(typeof(PdfSettings).Assembly.GetName().Version.ToString(), settings.Version);
        }
    }
}
