/*
 * Drives PdfInternal through its IPdfInternal interface against a real Ghostscript. Every input
 * PDF is built with gs, and results are checked by extracted page text, by one rendered pixel, or
 * by the files left in the folder. xUnit creates a new instance of the class for each test, so
 * each test gets its own folder from Printer.NewFolder. The printer named Printer.Name, with its
 * Ghostscript, must already be installed.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Velsara.PdfWriter;
using Velsara.PrinterStandIn;
using Xunit;

namespace Velsara.Tests
{
    public class PdfInternalTests
    {
        private readonly IPdfInternal _pdf = new PdfInternal();
        private readonly string _folder = Printer.NewFolder();

        /// <summary>A one-page PDF filled with one colour (r g b, 0 to 1), with a text.</summary>
        private string MakeFilledPdf(string name, string rgb, string text, int y)
        {
            string ps = Path.Combine(_folder, name + ".ps");
            // Fills the square from (200, 300) to (400, 500) points and writes the text at (72,
            // y). An overlay and a body drawn at different y therefore never overlap in text, and
            // the square's centre shows only the upper layer.
            File.WriteAllText(ps, rgb + " setrgbcolor 200 300 200 200 rectfill 0 setgray /Helvetica findfont 20 scalefont setfont 72 " + y + " moveto (" + text + ") show showpage\n");
            string pdf = Path.Combine(_folder, name);
            Printer.Run("gs", "-q -dNOPAUSE -dBATCH -sPAPERSIZE=letter -sDEVICE=pdfwrite -sOutputFile=\"" + pdf + "\" \"" + ps + "\"");
            return pdf;
        }

        /// <summary>The colour at (300, 400) points of page 1, rendered at 72 dpi, as "r g b" bytes.</summary>
        private string ColourInTheMiddle(string pdf)
        {
            string ppm = pdf + ".ppm";
            Printer.Run("gs", "-q -dNOPAUSE -dBATCH -dFirstPage=1 -dLastPage=1 -sDEVICE=ppmraw -r72 -sOutputFile=\"" + ppm + "\" \"" + pdf + "\"");
            byte[] image = File.ReadAllBytes(ppm);
            // The ppm header comes before the pixels, so its length is the file length minus 612 ×
            // 792 × 3 bytes, the size of a letter page at 72 dpi. Rows run from the top, so 400
            // points up is row 392, and the pixel lies (392 × 612 + 300) × 3 = 720612 bytes past
            // the header.
            int pixel = image.Length - 612 * 792 * 3 + ((792 - 400) * 612 + 300) * 3;
            return image[pixel] + " " + image[pixel + 1] + " " + image[pixel + 2];
        }

        [Theory]
        [InlineData("top", "255 0 0")]
        [InlineData("bottom", "0 0 255")]
        public void SuperimposePutsPageNOnPageNAndRepeatsTheLast(string layer, string colourSeen)
        {
            string overlay = Path.Combine(_folder, "overlay.pdf");
            // Two red overlay pages over three blue body pages: page 3 of the result must carry
            // overlay page 2 as well as its own body text.
            Printer.Run("gs", "-q -dNOPAUSE -dBATCH -sDEVICE=pdfwrite -sOutputFile=\"" + overlay + "\" \"" + MakeFilledPdf("o1.pdf", "1 0 0", "Overlay one", 720) + "\" \"" + MakeFilledPdf("o2.pdf", "1 0 0", "Overlay two", 720) + "\"");
            string input = Path.Combine(_folder, "input.pdf");
            Printer.Run("gs", "-q -dNOPAUSE -dBATCH -sDEVICE=pdfwrite -sOutputFile=\"" + input + "\" \"" + MakeFilledPdf("b1.pdf", "0 0 1", "Body one", 600) + "\" \"" + MakeFilledPdf("b2.pdf", "0 0 1", "Body two", 600) + "\" \"" + MakeFilledPdf("b3.pdf", "0 0 1", "Body three", 600) + "\"");
            string output = Path.Combine(_folder, "output.pdf");

            _pdf.Superimpose(input, output, overlay, layer, Printer.Name, "session", _folder, 60000);

            Assert.Contains("Overlay one", Printer.PdfText(output, 1));
            Assert.Contains("Overlay two", Printer.PdfText(output, 2));
            Assert.Contains("Overlay two", Printer.PdfText(output, 3));
            Assert.Contains("Body three", Printer.PdfText(output, 3));
            // With the overlay on top the centre is red; with the overlay underneath, the body's
            // blue square covers it.
            Assert.Equal(colourSeen, ColourInTheMiddle(output));
        }

        [Fact]
        public void WatermarkIsMeasuredAndDrawnOnEveryPage()
        {
            string eps = Path.Combine(_folder, "mark.eps");
            double width, height, longerWidth, longerHeight;
            // The first watermark is a 48-point line and must measure between 30 and 48 high. The
            // second, longer text must come out more than 48 points wider.
            _pdf.CreateWatermark("Draft", "Helvetica", 48, "#FF0000", 0, eps, Printer.Name, _folder, out width, out height);
            _pdf.CreateWatermark("Draft copy", "Helvetica", 48, "#FF0000", 2, Path.Combine(_folder, "long.eps"), Printer.Name, _folder, out longerWidth, out longerHeight);
            Assert.InRange(height, 30, 48);
            Assert.True(longerWidth > width + 48);

            string slang = Path.Combine(_folder, "mark.ps");
            File.WriteAllText(slang, _pdf.WatermarkSLang(eps, "top", 0, "c2c", width, height, "center", "center", 0, 0));
            string input = Printer.MakePdf(Path.Combine(_folder, "in.pdf"), "Page one", "Page two");
            string output = Path.Combine(_folder, "out.pdf");
            // The generated PostScript runs ahead of the input PDF in one gs call, so it draws on
            // every page. -dNOSAFER lifts Ghostscript's file-access limits for that program, which
            // was given the EPS path.
            Printer.Run("gs", "-q -dNOPAUSE -dBATCH -dNOSAFER -sDEVICE=pdfwrite -sOutputFile=\"" + output + "\" \"" + slang + "\" \"" + input + "\"");

            Assert.Contains("Draft", Regex.Replace(Printer.PdfText(output, 2), "\\s", ""));
            Assert.Contains("Page two", Printer.PdfText(output, 2));
        }

        [Fact]
        public void PdfToImagesWritesOnePngAPageAtTheResolution()
        {
            string input = Printer.MakePdf(Path.Combine(_folder, "in.pdf"), "One", "Two");

            _pdf.PdfToImages(Printer.Name, input, Path.Combine(_folder, "page%d.png"), "png", 36, true);

            Assert.Equal(2, Directory.GetFiles(_folder, "page*.png").Length);
            byte[] png = File.ReadAllBytes(Path.Combine(_folder, "page2.png"));
            // A PNG stores its width big-endian in bytes 16 to 19, after the signature and the
            // IHDR header, and the low two bytes are enough here. At 36 dpi a 612-point-wide page
            // is 612 × 36 / 72 = 306 pixels.
            Assert.Equal(612 / 2, (png[18] << 8) | png[19]);
            // Assert.Throws requires exactly Exception, not a subclass, for the unsupported gif
            // format.
            Assert.Throws<Exception>(() => _pdf.PdfToImages(Printer.Name, input, "x.gif", "gif", 72, false));
        }

        [Fact]
        public void PostscriptToTextGivesTheText()
        {
            string ps = Path.Combine(_folder, "in.ps");
            File.WriteAllText(ps, "/Helvetica findfont 20 scalefont setfont 72 720 moveto (Hello text) show showpage\n");
            string output = Path.Combine(_folder, "out.txt");

            _pdf.PostscriptToText(Printer.Name, _folder, ps, output);

            Assert.Contains("Hello text", File.ReadAllText(output));
            // Only the input and the output remain, so any work files PostscriptToText made in
            // that folder are gone.
            Assert.Equal(2, Directory.GetFiles(_folder).Length);
        }

        [Fact]
        public void PostScriptStringsEscapeTheirBytes()
        {
            // UTF-8 bytes outside printable ASCII become three-digit octal escapes: ü is C3 BC,
            // giving \303\274, and the newline gives \012. Parentheses and the backslash are
            // backslash-escaped. The hex form writes the same bytes in hex between angle brackets.
            Assert.Equal("(a\\(b\\)\\\\ \\303\\274\\012)", PdfInternal.PostScript.EncodePostscript("a(b)\\ \u00FC\n", false));
            Assert.Equal("<41C3BC29>", PdfInternal.PostScript.EncodePostscript("A\u00FC)", true));
        }

        [Fact]
        public void MacrosAndTheCounterOfAPrinter()
        {
            // A new printer name on each run, so its counter is unused and the first call gives 1,
            // padded to the four digits of the format.
            string printer = "Counter " + Guid.NewGuid().ToString("N");
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", _pdf.UtcTimestamp);
            Assert.Equal(DateTime.Now.Year.ToString(), _pdf.NowMacro("yyyy"));
            Assert.True(long.Parse(_pdf.TicksMacro("0")) > DateTime.Today.Ticks);
            Assert.Equal("0001", _pdf.CounterMacro("0000", printer));
            Assert.Equal("0002", _pdf.CounterMacro("0000", printer));
            Assert.True(Directory.Exists(_pdf.GetUserTempFolder(printer)));
        }

        [Fact]
        public void ExecuteReturnsTheExitCodeOrTheProcessId()
        {
            Assert.Equal(3, _pdf.Execute("sh", "-c \"sleep 1; exit 3\"", false, true, _folder, "Hidden", true, "BelowNormal"));
            // With true as the seventh argument, the call returns the exit code, 3. The second
            // call, with false there and empty strings, returns a process id above 0.
            Assert.True(_pdf.Execute("sh", "-c \"exit 0\"", false, true, "", "", false, "") > 0);
        }

        [Fact]
        public void ConverterLookUpsWithAndWithoutTheFiles()
        {
            string gsExe, pdfToPs;
            int major, minor;
            string appFolder = PdfUtil.GetPrinterAppFolder(Printer.Name);
            Assert.True(_pdf.GetGhostscriptExecutable(appFolder, out gsExe, out major, out minor));
            Assert.True(major >= 9);
            Assert.True(_pdf.GetPdfToPsExecutable(appFolder, out pdfToPs, out major, out minor));
            Assert.Equal("ghostscript", _pdf.DetectConverter(Printer.Name));
            // The shared printer's app folder holds Ghostscript 9 or later and a PDF-to-PS tool,
            // but no PStill.
            Assert.False(_pdf.HasPStill(Printer.Name));

            string bare = "Bare " + Guid.NewGuid().ToString("N");
            PrinterInstallation.Install(Path.Combine(_folder, "bare"), bare, "VELSARA", false);
            Assert.False(_pdf.GetPdfToPsExecutable(Path.Combine(_folder, "bare"), out pdfToPs, out major, out minor));
            Assert.Equal("", _pdf.DetectConverter(bare));
            Directory.CreateDirectory(Path.Combine(_folder, "bare", "pstill"));
            // Empty files are enough for both tools to be detected, and pstill is then the
            // converter reported.
            File.WriteAllText(Path.Combine(_folder, "bare", "pstill", "pstill.exe"), "");
            Directory.CreateDirectory(Path.Combine(_folder, "bare", "normalizer"));
            File.WriteAllText(Path.Combine(_folder, "bare", "normalizer", "normalizer.exe"), "");
            Assert.Equal("pstill", _pdf.DetectConverter(bare));
            Assert.Equal(Path.Combine(_folder, "bare", "pstill", "pstill.exe"), _pdf.GetPStillExecutable(bare));
            Assert.True(_pdf.HasNormalizer(bare));
            // gsExe is an existing file, so the failure must come from the bare printer's missing
            // Ghostscript and not from the input.
            Exception noGhostscript = Assert.Throws<Exception>(() => _pdf.PostscriptToText(bare, _folder, gsExe, "out.txt"));
            Assert.StartsWith("Unable to locate Ghostscript", noGhostscript.Message);
        }

        [Fact]
        public void FailuresReportAsMergeDoes()
        {
            string ps = Path.Combine(_folder, "bad.ps");
            File.WriteAllText(ps, "velsara_undefined_operator\n");
            // A missing input throws FileNotFoundException. A Ghostscript error throws a plain
            // Exception whose message carries Ghostscript's output naming the undefined operator.
            Assert.Throws<FileNotFoundException>(() => _pdf.PostscriptToText(Printer.Name, _folder, "missing.ps", "out.txt"));
            Exception failed = Assert.Throws<Exception>(() => _pdf.PostscriptToText(Printer.Name, _folder, ps, Path.Combine(_folder, "out.txt")));
            Assert.Contains("velsara_undefined_operator", failed.Message);
            string input = Printer.MakePdf(Path.Combine(_folder, "in.pdf"), "Slow");
            // A last argument of 1 leaves no time for the run, so Superimpose must throw
            // TimeoutException.
            Assert.Throws<TimeoutException>(() => _pdf.Superimpose(input, Path.Combine(_folder, "out.pdf"), input, "top", Printer.Name, "s", _folder, 1));
        }
    }
}
