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
    /// <summary>Part 002, the public VelsaraPdfWriter.</summary>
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
            _lib.Wipe(path, method);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void Md5OfAString()
        {
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", _lib.CalculateMd5Hash("hello"));
        }

        [Fact]
        public void FileAndFolderHelpers()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "sub"));
            string a = Path.Combine(_folder, "a.txt"), b = Path.Combine(_folder, "b.txt");
            _lib.AppendTextFile(a, "one");
            _lib.AppendTextFile(a, "two");
            File.WriteAllText(b, "three");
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
            Exception unknown = Assert.Throws<Exception>(() => _lib.GetSpecialFolder("Attic"));
            Assert.Contains("Unknown folder name 'Attic'", unknown.Message);
        }

        [Fact]
        public void ShortPathNameOfAnExistingFileInBothCopies()
        {
            string path = Path.Combine(_folder, "a long name.txt");
            File.WriteAllText(path, "x");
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

            Assert.Equal(existing, Answer("Open", () => _lib.BrowseFile("Open a PDF", "PDF|*.pdf|All|*.*", existing, 0x1000)));
            Assert.Equal(target, Answer("Save", () => _lib.FileSaveAs("Save the PDF", _folder, "out.pdf", true, "PDF|*.pdf|All|*.*", ref filterIndex, 0)));
            Assert.Equal(2, filterIndex);
            Assert.Equal("", Answer("Cancel", () => _lib.BrowseFile("Open a PDF", "PDF|*.pdf", existing, 0)));
        }

        /// <summary>Clicks the dialog's button of that name, as a user would, once it shows.</summary>
        private static string Answer(string buttonText, Func<string> showDialog)
        {
            using (Timer timer = new Timer())
            {
                timer.Interval = 300;
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        Button button = FindButton(form, buttonText);
                        if (button != null)
                        {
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
