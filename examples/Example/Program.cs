using System;
using System.IO;
using System.Linq;
using Velsara.PdfWriter;

namespace Velsara.Example
{
    /// <summary>
    /// What a caller of the library writes: for the printer VELSARA PDF Printer it writes a runonce
    /// settings file, merges the PDFs given on the command line and puts a title into the merged
    /// PDF's XMP metadata.
    /// Use: mono Example.exe &lt;output PDF&gt; &lt;title&gt; &lt;input PDF&gt; &lt;input PDF&gt;...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Use: Example.exe <output PDF> <title> <input PDF> <input PDF>...");
                return 2;
            }
            string output = Path.GetFullPath(args[0]);
            string title = args[1];
            string[] inputs = args.Skip(2).Select(Path.GetFullPath).ToArray();

            PdfSettings settings = new PdfSettings();
            settings.SetValue("Output", output);
            settings.SetValue("Title", title);
            settings.WriteSettings(true);
            Console.WriteLine("Wrote the runonce settings of '{0}': {1}", settings.PrinterName, settings.GetSettingsFilePath(true));

            string merged = Path.GetTempFileName();
            PdfUtil.Merge(inputs, merged, settings.PrinterName, 60000);
            new Xmp().Patch(merged, output, title, "", "", "Velsara example", "", "");
            File.Delete(merged);
            Console.WriteLine("Merged {0} PDFs into {1}, titled '{2}' in its XMP metadata", inputs.Length, output, title);
            return 0;
        }
    }
}
