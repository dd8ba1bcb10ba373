/*
 * Declares a dual COM interface, callable through its vtable and through IDispatch, for internal
 * PDF helper operations. Each member carries a fixed DispId that late-bound callers use, so ids
 * must not be reused or renumbered once clients depend on them.
 */
using System;
using System.Runtime.InteropServices;

namespace Velsara.PdfWriter {

    /// <summary>
    /// The Guid is the interface's identity in COM, and changing it leaves already registered
    /// clients unable to find this interface.
    /// </summary>
    [ComVisible(true), Guid("A923BF83-4ADD-4021-8EA0-E9B567A542F8")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IPdfInternal {
        /// <summary>
        /// Reports success as a bool and returns the path and the major and minor version numbers
        /// through out parameters.
        /// </summary>
        [DispId(6)]
        bool GetGhostscriptExecutable(string printerApplicationFolder, out string executablePath, out int majorVersion, out int minorVersion);

        [DispId(7)]
        void Superimpose(string inputFileName, string outputFileName, 
            string superimposeFileName, string layer, string printerName,
            string sessionId, string workPath, int timeoutMilliseconds);

        [DispId(11)]
        string SuperimposeSLang(string superimposeFileName, string layer, int pageCount);

        [DispId(12)]
        string DetectConverter(string printerName);

        /// <summary>
        /// Takes styling inputs as plain values, with the color as an HTML color string, and
        /// returns the resulting width and height through out parameters.
        /// </summary>
        [DispId(13)]
        void CreateWatermark(string watermarkText, string fontName, 
            float fontSize, string fontHtmlColor, float outlineWidth, 
            string outputFileName, string printerName, string tempPath, out double width, out double height);

        [DispId(14)]
        string WatermarkSLang(string watermarkFileName, string layer,
            double watermarkAngle, string angleType, double stampWidth,
            double stampHeight, string horizontalPosition,
            string verticalPosition, double horizontalAdjustment, double verticalAdjustment);

        [DispId(15)]
        string GetPStillExecutable(string printerName);

        [DispId(16)]
        void PostscriptToText(string printerName, string tempFolder, string input, string output);

        [DispId(17)]
        void PdfToImages(string printerName, string inputFileName, string outputFileName,
                string imageFormat, int dpi, bool antialias);

        [DispId(18)]
        bool HasPStill(string printerName);

        [DispId(19)]
        bool HasNormalizer(string printerName);

        [DispId(20)]
        string UtcTimestamp { get; }

        [DispId(21)]
        string GetUserTempFolder(string printerName);

        [DispId(22)]
        string NowMacro(string macro);

        [DispId(23)]
        string TicksMacro(string macro);

        [DispId(24)]
        string CounterMacro(string macro, string printerName);

        /// <summary>
        /// Window style and priority class arrive as strings rather than enum values, so late-bound
        /// callers need no enum types.
        /// </summary>
        [DispId(25)]
        int Execute(string fileName, string arguments, bool useShellExecute, bool createNoWindow,
            string workingDirectory, string windowStyle, bool waitForExit, string priorityClass);

        [DispId(27)]
        bool GetPdfToPsExecutable(string printerApplicationFolder, out string executablePath, out int majorVersion, out int minorVersion);
    }
}
