/*
 * Tests the classes reached through the PdfWriter extern alias: Lib's file, hash, environment and
 * dialog helpers, Xmp's metadata patch, SetupHelper's printer and driver management, and
 * RegistryUtility. Where a test also calls the unaliased Velsara.PdfWriter class of the same name,
 * it requires the same result from both. SetupHelper answers through System.Management, which
 * reads the same registry keys PdfUtil does, so a rename is seen by both. Dialogs are answered by
 * a WinForms timer that clicks a button by its caption while the modal dialog runs.
 */
extern alias PdfWriter;

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Lib = PdfWriter::Velsara.PdfWriter.Lib;
using RegistryUtility = PdfWriter::Velsara.PdfWriter.RegistryUtility;
using SetupHelper = PdfWriter::Velsara.PdfWriter.SetupHelper;
using Xmp = PdfWriter::Velsara.PdfWriter.Xmp;
using Velsara.PrinterStandIn;
using Xunit;

namespace Velsara.Tests
{
    /// <summary>The public VelsaraPdfWriter.</summary>
    public class PdfWriterTests
    {
        private readonly Lib _lib = new Lib();
        private readonly string _folder = Printer.NewFolder();

        [Theory]
        [InlineData("3pass")]
        [InlineData("fast")]
        public void WipeRemovesTheFile(string method)
        {
            string path = Path.Combine(_folder, "secret.txt");
            File.WriteAllText(path, new string('x', 1234));
            // Both wipe methods must leave no file behind.
            _lib.Wipe(path, method);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void Md5OfAString()
        {
            // The well-known MD5 of "hello", as lowercase hex.
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", _lib.CalculateMd5Hash("hello"));
        }

        [Fact]
        public void FileAndFolderHelpers()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "sub"));
            string a = Path.Combine(_folder, "a.txt"), b = Path.Combine(_folder, "b.txt");
            // Appends add no separator. After ConcatFiles copies b twice onto a, the file reads
            // onetwothreethree, 3 + 3 + 5 + 5 = 16 bytes.
            _lib.AppendTextFile(a, "one");
            _lib.AppendTextFile(a, "two");
            File.WriteAllText(b, "three");
            // GetFiles returns bare names, not paths, and the directory's order is not fixed,
            // hence the sort.
            Assert.Equal(new[] { "a.txt", "b.txt" }, _lib.GetFiles(_folder, "*.txt").OrderBy(n => n));
            Assert.Equal(new[] { "sub" }, _lib.GetDirectories(_folder, "*"));
            _lib.ConcatFiles(a, new[] { b, b });
            Assert.Equal("onetwothreethree", Encoding.UTF8.GetString(_lib.ReadAllBytes(a)));
            Assert.Equal(16, _lib.FileLen(a));
        }

        [Fact]
        public void EnvironmentHelpers()
        {
            Assert.Equal(Environment.GetEnvironmentVariable("HOME"), _lib.Environ("HOME"));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), _lib.GetSpecialFolder("MyDocuments"));
            // An unknown folder name throws a plain Exception that names it.
            Exception unknown = Assert.Throws<Exception>(() => _lib.GetSpecialFolder("Attic"));
            Assert.Contains("Unknown folder name 'Attic'", unknown.Message);
        }

        [Fact]
        public void ShortPathNameOfAnExistingFileInBothCopies()
        {
            string path = Path.Combine(_folder, "a long name.txt");
            File.WriteAllText(path, "x");
            // For an existing file the test expects the path back unchanged from both Lib classes
            // and from WindowsApi.GetShortPath. For a missing file it expects "".
            Assert.Equal(path, _lib.ShortPathName(path));
            Assert.Equal(path, new Velsara.PdfWriter.Lib().ShortPathName(path));
            Assert.Equal(path, Velsara.PdfWriter.PdfInternal.WindowsApi.GetShortPath(path));
            Assert.Equal("", _lib.ShortPathName(Path.Combine(_folder, "missing.txt")));
        }

        [Fact]
        public void OpenAndSaveDialogsGiveTheChosenFile()
        {
            string existing = Path.Combine(_folder, "in.pdf");
            File.WriteAllText(existing, "x");
            string target = Path.Combine(_folder, "out.pdf");
            int filterIndex = 2;

            // Each call blocks until Answer's timer clicks the dialog's button. Open and Save
            // return the chosen full path, and Cancel returns "".
            Assert.Equal(existing, Answer("Open", () => _lib.BrowseFile("Open a PDF", "PDF|*.pdf|All|*.*", existing, 0x1000)));
            Assert.Equal(target, Answer("Save", () => _lib.FileSaveAs("Save the PDF", _folder, "out.pdf", true, "PDF|*.pdf|All|*.*", ref filterIndex, 0)));
            // The filter index passed by ref comes back as 2 when the user keeps the second
            // filter.
            Assert.Equal(2, filterIndex);
            Assert.Equal("", Answer("Cancel", () => _lib.BrowseFile("Open a PDF", "PDF|*.pdf", existing, 0)));
        }

        [Theory]
        [InlineData("A much longer new title", "Author Name Longer", "key, words, more", "Tool 2.0 long", "A longer subject", "Producer 10 long")]
        [InlineData("T", "A", "k", "t", "s", "p")]
        public void XmpPatchReplacesTheValuesAndKeepsTheLength(string title, string author, string keywords, string tool, string subject, string producer)
        {
            string source = Path.Combine(_folder, "in.pdf"), patched = Path.Combine(_folder, "out.pdf");
            // A minimal PDF whose XMP packet ends in 200 spaces of padding before the end marker.
            // The patched file must keep exactly the same length, whether the new values are
            // longer or shorter than the old ones.
            File.WriteAllText(source, "%PDF-1.4\n1 0 obj\n<</Type/Metadata/Subtype/XML>>stream\n<?xpacket begin='' id='W5M0MpCehiHzreSzNTczkc9d'?>\n"
                + "<x:xmpmeta xmlns:x='adobe:ns:meta/'><rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#'>"
                + "<rdf:Description rdf:about='' xmlns:pdf='http://ns.adobe.com/pdf/1.3/' pdf:Producer='Old producer'/>"
                + "<rdf:Description rdf:about='' xmlns:pdf='http://ns.adobe.com/pdf/1.3/'><pdf:Keywords>old keys</pdf:Keywords></rdf:Description>"
                + "<rdf:Description rdf:about='' xmlns:xmp='http://ns.adobe.com/xap/1.0/'><xmp:CreatorTool>Old tool</xmp:CreatorTool></rdf:Description>"
                + "<rdf:Description rdf:about='' xmlns:dc='http://purl.org/dc/elements/1.1/'><dc:title><rdf:Alt><rdf:li xml:lang='x-default'>Old title</rdf:li></rdf:Alt></dc:title>"
                + "<dc:creator><rdf:Seq><rdf:li>Old author</rdf:li></rdf:Seq></dc:creator><dc:description><rdf:Seq><rdf:li>Old subject</rdf:li></rdf:Seq></dc:description></rdf:Description>"
                + "</rdf:RDF></x:xmpmeta>\n" + new string(' ', 200) + "<?xpacket end='w'?>\nendstream\nendobj\n%%EOF\n");

            new Xmp().Patch(source, patched, title, author, keywords, tool, subject, producer);

            string xmp = File.ReadAllText(patched);
            Assert.Equal(new FileInfo(source).Length, new FileInfo(patched).Length);
            Assert.Contains("pdf:Producer='" + producer + "'/>", xmp);
            Assert.Contains("<pdf:Keywords>" + keywords + "</pdf:Keywords>", xmp);
            Assert.Contains("<xmp:CreatorTool>" + tool + "</xmp:CreatorTool>", xmp);
            Assert.Contains("<rdf:li xml:lang='x-default'>" + title + "</rdf:li>", xmp);
            Assert.Contains("<dc:creator><rdf:Seq><rdf:li>" + author + "</rdf:li>", xmp);
            Assert.Contains("<dc:description><rdf:Seq><rdf:li>" + subject + "</rdf:li>", xmp);
            // Everything after the packet must be unchanged.
            Assert.EndsWith("<?xpacket end='w'?>\nendstream\nendobj\n%%EOF\n", xmp);
            string internalCopy = Path.Combine(_folder, "out001.pdf");
            new Velsara.PdfWriter.Xmp().Patch(source, internalCopy, title, author, keywords, tool, subject, producer);
            // Both Xmp classes must produce byte-identical output.
            Assert.Equal(File.ReadAllBytes(patched), File.ReadAllBytes(internalCopy));
        }

        [Fact]
        public void SetupHelperFindsDeletesAndRenamesPrinters()
        {
            SetupHelper setup = new SetupHelper();
            string name = "Setup " + Guid.NewGuid().ToString("N");
            // A Guid in the name keeps the installed printer apart from any other run's printer
            // and from the shared one.
            PrinterInstallation.Install(Path.Combine(_folder, "app"), name, "VELSARA", false);
            Assert.True(setup.IsPrinterInstalled(name));

            // The rename moves the printer's registry key with its values, so PdfUtil sees the new
            // name with the same AppFolder.
            setup.RenamePrinter(name, name + " renamed");
            Assert.False(setup.IsPrinterInstalled(name));
            Assert.True(setup.IsPrinterInstalled(name + " renamed"));
            Assert.Contains(name + " renamed", Velsara.PdfWriter.PdfUtil.GetCompatiblePrinters(), StringComparer.OrdinalIgnoreCase);
            Assert.Equal(Path.Combine(_folder, "app"), Velsara.PdfWriter.PdfUtil.GetPrinterAppFolder(name + " renamed"));

            setup.DeletePrinter(name + " renamed");
            Assert.False(setup.IsPrinterInstalled(name + " renamed"));
        }

        [Fact]
        public void SetupHelperQuotesApostrophesAndBackslashes()
        {
            SetupHelper setup = new SetupHelper();
            // The apostrophe must be escaped in the WQL string literal, since an unescaped one
            // ends the literal and the query no longer parses.
            string name = "O'Brien " + Guid.NewGuid().ToString("N");
            PrinterInstallation.Install(Path.Combine(_folder, "app"), name, "VELSARA", false);
            Assert.True(setup.IsPrinterInstalled(name));
            // A name with a backslash, or with the LIKE wildcard %, must not match the installed
            // printer.
            Assert.False(setup.IsPrinterInstalled(name + "\\x"));
            Assert.False(setup.IsPrinterInstalled("O%"));
            setup.DeletePrinter(name);
            Assert.False(setup.IsPrinterInstalled(name));
        }

        [Fact]
        public void SetupHelperListsPrinterDrivers()
        {
            SetupHelper setup = new SetupHelper();
            PrinterInstallation.Install(Path.Combine(_folder, "app"), "Driver " + Guid.NewGuid().ToString("N"), "VELSARA", false);
            // Installing a printer makes its driver show up, and only the exact driver name is
            // found.
            Assert.True(setup.IsPrinterDriverInstalled(PrinterInstallation.DriverName));
            Assert.False(setup.IsPrinterDriverInstalled("VELSARA PDF"));
            // Driver entries are named <driver>,3,<environment>, as Win32_PrinterDriver names
            // them.
            Assert.Contains(PrinterInstallation.DriverName + ",3,Windows x64", setup.GetInstalledPrinterDrivers(), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void RegistryUtilityReadsTheRegistry()
        {
            string key = @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + Printer.Name;
            Assert.Equal(Path.Combine(Printer.Folder, "app"), RegistryUtility.RegRead(RegistryUtility.RegistryKey.HKEY_LOCAL_MACHINE, key, "AppFolder", RegistryUtility.RegistryMode.X64));
            // A missing value and a missing key both give "", not an exception.
            Assert.Equal("", RegistryUtility.RegRead(RegistryUtility.RegistryKey.HKEY_LOCAL_MACHINE, key, "Missing", RegistryUtility.RegistryMode.Default));
            Assert.Equal("", RegistryUtility.RegRead(RegistryUtility.RegistryKey.HKEY_LOCAL_MACHINE, key + " missing", "AppFolder", RegistryUtility.RegistryMode.Default));
        }

        /// <summary>Clicks the dialog's button of that name, as a user would, once it shows.</summary>
        private static string Answer(string buttonText, Func<string> showDialog)
        {
            // A WinForms timer ticks on the thread's message loop, which the modal dialog keeps
            // running, so the Tick handler reaches the dialog while showDialog blocks.
            using (Timer timer = new Timer())
            {
                timer.Interval = 300;
                timer.Tick += (sender, e) =>
                {
                    // ToArray copies the open forms first, because a click can close a form and
                    // change Application.OpenForms during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        Button button = FindButton(form, buttonText);
                        if (button != null)
                        {
                            // The timer stops before the click, so a later tick cannot click a
                            // following dialog as well.
                            timer.Stop();
                            button.PerformClick();
                        }
                    }
                };
                timer.Start();
                return showDialog();
            }
        }

        private static Button FindButton(Control parent, string text)
        {
            foreach (Control control in parent.Controls)
            {
                // Searches child controls depth-first. '&' is removed from captions because it
                // only marks a mnemonic key.
                Button found = control is Button && control.Text.Replace("&", "") == text ? (Button)control : FindButton(control, text);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
