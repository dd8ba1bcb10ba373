/*
 * Declares the dual COM interface for printer settings: loading, writing and removing settings,
 * reading and setting single values as strings, and resolving settings file paths.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Velsara.PdfWriter {

    [ComVisible(true), Guid("E58F00F1-837A-4D64-A0FD-371B3DD7E5F9")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
	internal interface IPdfSettings {
        [DispId(1)]
        string Version { get; }

        [DispId(2)]
        void Init();

        /// <summary>
        /// Load, write and remove each exist twice, once with an isRunOnce flag here and once with
        /// an explicit file name below.
        /// </summary>
        [DispId(10)]
        void LoadSettings(bool isRunOnce);

        [DispId(11)]
        void WriteSettings(bool isRunOnce);

        [DispId(12)]
        void RemoveSettings(bool isRunOnce);

        [DispId(13)]
        void LoadSettingsFile(string fileName);

        [DispId(14)]
        void WriteSettingsFile(string fileName);

        [DispId(15)]
        void RemoveSettingsFile(string fileName);

        [DispId(20)]
        string GetValue(string configName);

        [DispId(21)]
        void SetValue(string configName, string configValue);

        [DispId(30)]
        string PrinterName { get; set; }

        [DispId(40)]
        string GetSettingsFilePath(bool isRunOnce);

        [DispId(41)]
        string GetSettingsFilePathEx(string settingsFileType);

        /// <summary>
        /// Ex2 takes the same settings file type string as GetSettingsFilePathEx plus a document
        /// name.
        /// </summary>
        [DispId(42)]
        string GetSettingsFilePathEx2(string settingsFileType, string documentName);

        [DispId(43)]
        string PrinterVersion { get; }
	}
}
