/*
 * Tests PdfUtil's static helpers and its IPdfUtil instance interface against the shared test
 * printer. The areas covered are Ghostscript merging and linearizing, registry lookups, printing,
 * waiting for a file, setting encryption and PDF signing. Outputs are checked by extracted text,
 * by the raw bytes of the file, with iTextSharp's PdfReader, or with the pdfsig tool. Failure
 * cases check the exception type and the text it carries, since Ghostscript's output reaches
 * callers through the message or the inner exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using iTextSharp.text.pdf;
using Velsara.PdfWriter;
using Velsara.PrinterStandIn;
using Xunit;

namespace Velsara.Tests
{
    public class PdfUtilTests
    {
        private readonly string _folder = Printer.NewFolder();

        [Fact]
        public void MergeKeepsThePagesOfBothInOrder()
        {
            string first = Printer.MakePdf(Path.Combine(_folder, "a.pdf"), "Alpha one", "Alpha two");
            string second = Printer.MakePdf(Path.Combine(_folder, "b.pdf"), "Beta one");
            string output = Path.Combine(_folder, "merged.pdf");

            // Pages follow the order of the input array: both pages of a.pdf come first, then
            // b.pdf.
            PdfUtil.Merge(new[] { first, second }, output, Printer.Name, 60000);

            Assert.Contains("Alpha one", Printer.PdfText(output, 1));
            Assert.Contains("Alpha two", Printer.PdfText(output, 2));
            Assert.Contains("Beta one", Printer.PdfText(output, 3));
        }

        [Fact]
        public void MergeFailsOnAMissingInputOrGhostscript()
        {
            string first = Printer.MakePdf(Path.Combine(_folder, "a.pdf"), "Alpha");
            Assert.Throws<FileNotFoundException>(() => PdfUtil.Merge(new[] { first, "missing.pdf" }, "out.pdf", Printer.Name, 60000));

            string bare = "Bare " + Guid.NewGuid().ToString("N");
            PrinterInstallation.Install(Path.Combine(_folder, "bare"), bare, "VELSARA", false);
            // A printer installed into a new folder has no Ghostscript there, so the merge fails
            // with this message.
            Exception noGhostscript = Assert.Throws<Exception>(() => PdfUtil.Merge(new[] { first }, "out.pdf", bare, 60000));
            Assert.StartsWith("Unable to locate Ghostscript", noGhostscript.Message);

            string corrupt = Path.Combine(_folder, "corrupt.pdf");
            File.WriteAllText(corrupt, "velsara_not_a_pdf\n");
            string output = Path.Combine(_folder, "merged.pdf");
            Exception failed = Assert.Throws<Exception>(() => PdfUtil.Merge(new[] { first, corrupt }, output, Printer.Name, 60000));
            // Ghostscript's complaint, which quotes the bad content, is in the inner exception,
            // and no partial output is left behind.
            Assert.Contains("velsara_not_a_pdf", failed.InnerException.Message);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void LinearizeWritesALinearizedPdf()
        {
            string input = Printer.MakePdf(Path.Combine(_folder, "in.pdf"), "One", "Two");
            string output = Path.Combine(_folder, "out.pdf");

            PdfUtil.Linearize(input, output, Printer.Name);

            string start = Encoding.ASCII.GetString(File.ReadAllBytes(output).Take(1024).ToArray());
            // A linearized PDF begins with its linearization dictionary, so the key must appear
            // within the first kilobyte.
            Assert.Contains("/Linearized", start);
            Assert.Contains("Two", Printer.PdfText(output, 2));

            string corrupt = Path.Combine(_folder, "corrupt.pdf");
            File.WriteAllText(corrupt, "velsara_not_a_pdf\n");
            Exception failed = Assert.Throws<Exception>(() => PdfUtil.Linearize(corrupt, Path.Combine(_folder, "failed.pdf"), Printer.Name));
            Assert.Contains("velsara_not_a_pdf", failed.InnerException.Message);
        }

        [Fact]
        public void PrinterLookUpsAnswerFromTheRegistry()
        {
            string other = "Other " + Guid.NewGuid().ToString("N");
            // This printer uses port LPT1: instead of VELSARA and must not be listed among the
            // compatible printers.
            PrinterInstallation.Install(Path.Combine(_folder, "other"), other, "LPT1:", false);

            Assert.Equal(Path.Combine(Printer.Folder, "app"), PdfUtil.GetPrinterAppFolder(Printer.Name));
            Assert.Equal("VELSARA", PdfUtil.GetRegistrySetting("Port", Printer.Name));
            // An unknown printer gives "" for a registry setting, but GetPrinterVersion throws,
            // because it needs the printer's app folder.
            Assert.Equal("", PdfUtil.GetRegistrySetting("Port", "No such printer"));
            Assert.Equal("4.2.0.17", PdfUtil.GetPrinterVersion(Printer.Name));
            Assert.Contains("Unable to determine the application folder of the printer", Assert.Throws<Exception>(() => PdfUtil.GetPrinterVersion("No such printer")).Message);
            string[] printers = PdfUtil.GetCompatiblePrinters();
            Assert.Contains(Printer.Name, printers, StringComparer.OrdinalIgnoreCase);
            Assert.DoesNotContain(other, printers, StringComparer.OrdinalIgnoreCase);
            Assert.Equal("VELSARA PDF Printer", PdfUtil.DefaultPrinterName);
        }

        [Fact]
        public void PrintPdfChecksItsInputAndReportsGhostscriptsFailure()
        {
            string pdf = Printer.MakePdf(Path.Combine(_folder, "in.pdf"), "Print me");
            Exception missing = Assert.Throws<Exception>(() => PdfUtil.PrintPdf("missing.pdf", PdfUtil.PrinterSelection.UseDefault, "", Printer.Name, false, 24, "Doc", 300, 1, 0, 60000));
            Assert.Contains("'missing.pdf' was not found", missing.Message);
            // 24 bits per pixel is accepted in the other calls, but 16 is refused with a message
            // naming the value.
            Exception bits = Assert.Throws<Exception>(() => PdfUtil.PrintPdf(pdf, PdfUtil.PrinterSelection.UseDefault, "", Printer.Name, false, 16, "Doc", 300, 1, 0, 60000));
            Assert.Contains("cannot use 16 bits per pixel", bits.Message);

            // A snapshot of the temp folder, so the test can show that a failed print leaves no
            // temporary files there.
            string[] tempFiles = Directory.GetFiles(Path.GetTempPath());
            // Debian's Ghostscript has no mswinpr2 (Windows printing) device.
            Exception failed = Assert.Throws<Exception>(() => PdfUtil.PrintPdf(pdf, PdfUtil.PrinterSelection.Specific, "Office", Printer.Name, false, 24, "Doc", 300, 1, 0, 60000));
            Assert.Contains("An error occured while running Ghostscript. Details:", failed.Message);
            Assert.Contains("mswinpr2", failed.Message);
            Assert.Equal(tempFiles, Directory.GetFiles(Path.GetTempPath()));
        }

        [Fact]
        public void PrintFileFailsOnAMissingFile()
        {
            Assert.Throws<Win32Exception>(() => PdfUtil.PrintFile(Path.Combine(_folder, "missing.pdf"), Printer.Name));
        }

        [Fact]
        public void WaitForFileSeesAFileWrittenInTimeAndGivesUpOnAMissingOne()
        {
            string path = Path.Combine(_folder, "late.txt");
            // The file appears 300 ms after the wait starts, well inside the 10000 limit.
            Thread writer = new Thread(() => { Thread.Sleep(300); File.WriteAllText(path, "done"); });
            writer.Start();
            Assert.True(PdfUtil.WaitForFile(path, 10000));
            writer.Join();
            DateTime start = DateTime.Now;
            Assert.False(PdfUtil.WaitForFile(Path.Combine(_folder, "never.txt"), 500));
            // A file that never appears makes WaitForFile return false only after the full 500 has
            // passed.
            Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(500));
        }

        [Fact]
        public void SettingsEncryptAndDecryptAndPlainTextPasses()
        {
            string encrypted = PdfUtil.EncryptSetting("secret password");
            Assert.StartsWith("ENCRYPTED=", encrypted);
            Assert.DoesNotContain("secret", encrypted);
            Assert.Equal("secret password", PdfUtil.DecryptSetting(encrypted));
            // Text without the ENCRYPTED= prefix comes back unchanged, so plain settings still
            // read correctly.
            Assert.Equal("plain text", PdfUtil.DecryptSetting("plain text"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignPdfThroughIPdfUtilSignsWithTheCertificate(bool visible)
        {
            IPdfUtil util = new PdfUtil();
            string input = Printer.MakePdf(Path.Combine(_folder, "in.pdf"), "One", "Two");
            string pfx = MakeCertificate("secret");
            string output = Path.Combine(_folder, "signed.pdf");

            // Asks for a visible signature in the rectangle (100, 100)-(300, 150) on page 2 when
            // visible is true.
            util.SignPdf(Printer.Name, input, output, pfx, "secret", "Approval", "office@example.org", "Berlin", visible, 100, 100, 300, 150, 2);

            // pdfsig checks the signature itself. iTextSharp then reads back the reason, contact
            // and location from the single signature.
            Assert.Contains("Signature is Valid", Printer.Run("pdfsig", "\"" + output + "\""));
            PdfReader reader = new PdfReader(output);
            string name = reader.AcroFields.GetSignatureNames().Single();
            PdfDictionary signature = reader.AcroFields.GetSignatureDictionary(name);
            Assert.Equal("Approval", signature.GetAsString(PdfName.Reason).ToUnicodeString());
            Assert.Equal("office@example.org", signature.GetAsString(PdfName.Contactinfo).ToUnicodeString());
            Assert.Equal("Berlin", signature.GetAsString(PdfName.Location).ToUnicodeString());
            float[] position = reader.AcroFields.GetFieldPositions(name);
            // GetFieldPositions gives page, llx, lly, urx and ury for each widget. The visible
            // case must keep page 2 and the rectangle, while the invisible one sits on page 1 with
            // an empty rectangle.
            Assert.Equal(visible ? new float[] { 2, 100, 100, 300, 150 } : new float[] { 1, 0, 0, 0, 0 }, position);
            reader.Close();
        }

        [Fact]
        public void SignPdfRefusesAWrongPassword()
        {
            string input = Printer.MakePdf(Path.Combine(_folder, "in.pdf"), "One");
            // An empty printer name is enough here, and the wrong pfx password must make signing
            // throw, with any exception type.
            Assert.ThrowsAny<Exception>(() => PdfUtil.SignPdf("", input, Path.Combine(_folder, "out.pdf"), MakeCertificate("secret"), "wrong", "", "", "", false, 0, 0, 0, 0, 1));
        }

        [Fact]
        public void IPdfUtilGivesPrintersAsObjectsAndParsesThePrinterSelection()
        {
            IPdfUtil util = new PdfUtil();
            // The interface gives the printer names as objects, hence the Cast to string.
            Assert.Contains(Printer.Name, util.GetCompatiblePrinters().Cast<string>(), StringComparer.OrdinalIgnoreCase);
            // The selection "usedefault" is accepted in lower case, so the failure comes from the
            // 2 bits per pixel.
            Exception bits = Assert.Throws<Exception>(() => util.PrintPdf(Printer.MakePdf(Path.Combine(_folder, "in.pdf"), "One"), "usedefault", "", Printer.Name, false, 2, "Doc", 300, 1, 0, 60000));
            Assert.Contains("bits per pixel", bits.Message);
            // An unknown selection name throws ArgumentException.
            Assert.Throws<ArgumentException>(() => util.PrintPdf("in.pdf", "Nobody", "", Printer.Name, false, 24, "Doc", 300, 1, 0, 60000));
        }

        /// <summary>A self-signed certificate with its key in a .pfx, made by openssl.</summary>
        private string MakeCertificate(string password)
        {
            string key = Path.Combine(_folder, "key.pem"), certificate = Path.Combine(_folder, "cert.pem"), pfx = Path.Combine(_folder, "cert.pfx");
            // -nodes leaves the PEM key unencrypted so the export can read it. The certificate is
            // self-signed and valid for two days.
            Printer.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=Velsara-Test -days 2 -keyout \"" + key + "\" -out \"" + certificate + "\"");
            // Only the pfx is protected with the password, which SignPdf must then be given.
            Printer.Run("openssl", "pkcs12 -export -inkey \"" + key + "\" -in \"" + certificate + "\" -passout pass:" + password + " -out \"" + pfx + "\"");
            return pfx;
        }
    }
}
