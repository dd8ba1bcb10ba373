using System;
using System.IO;
using Velsara.PdfWriter;
using Xunit;

namespace Velsara.Tests
{
    public class PdfUtilTests
    {
        [Fact]
        public void MergeKeepsThePagesOfBothInOrder()
        {
            string folder = Printer.NewFolder();
            string first = Printer.MakePdf(Path.Combine(folder, "a.pdf"), "Alpha one", "Alpha two");
            string second = Printer.MakePdf(Path.Combine(folder, "b.pdf"), "Beta one");
            string output = Path.Combine(folder, "merged.pdf");

            PdfUtil.Merge(new[] { first, second }, output, Printer.Name, 60000);

            Assert.Contains("Alpha one", Printer.PdfText(output, 1));
            Assert.Contains("Alpha two", Printer.PdfText(output, 2));
            Assert.Contains("Beta one", Printer.PdfText(output, 3));
        }
    }
}
