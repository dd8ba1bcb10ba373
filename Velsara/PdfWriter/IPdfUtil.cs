/*
 * Declares the dual COM interface for printing, merging, signing and converting PDF files, finding
 * printers and protecting setting strings, with printer names passed as plain strings.
 */
using System;
using System.Runtime.InteropServices;

namespace Velsara.PdfWriter {

    [ComVisible(true), Guid("B73C19A3-BEF3-43DD-A4F1-E433EAC0D83B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IPdfUtil {

        [DispId(1)]
        bool PrintFile(string fileName, string printerName);

        [DispId(2)]
        bool WaitForFile(string path, int timeoutMilliseconds);

        [DispId(3)]
		string GetPrinterAppFolder(string printerName);

        [DispId(4)]
		string GetPrinterVersion(string printerName);

        [DispId(5)]
        string DefaultPrinterName { get; }

        [DispId(8)]
        void Merge(string[] inputFileNames, string outputFileName, string printerName, int timeoutMilliseconds);

        /// <summary>
        /// An object array crosses COM as a variant array, which script callers can enumerate.
        /// </summary>
        [DispId(9)]
        object[] GetCompatiblePrinters();

        /// <summary>
        /// The signature box is given by its lower-left and right-upper corners as floats and is
        /// placed on page signPage.
        /// </summary>
        [DispId(10)]
        void SignPdf(string printerName, string inputFileName, string outputFileName, string certificateFileName, 
                string certificatePassword, string signReason, string signContact, string signLocation, bool displaySignature,
                float signLLX, float signLLY, float signRUX, float signRUY, int signPage);

        /// <summary>
        /// EncryptSetting and DecryptSetting form a string-to-string pair.
        /// </summary>
        [DispId(11)]
        string EncryptSetting(string input);

        [DispId(12)]
        string DecryptSetting(string input);

        [DispId(13)]
        void PrintPdf(string pdfFileName, string printerSelection, string printToPrinterName, string pdfPrinterName,
                bool showProgress, int bitsPerPixel, string documentName, int maxResolution, int firstPage, int lastPage,
                int timeoutMilliseconds);

    }
}
