/*
 * Manages local printers and printer drivers through WMI. Each public method opens its own
 * connection to the default management scope, runs one query against Win32_Printer or
 * Win32_PrinterDriver, and acts on the results. No state is kept between calls, so the methods can
 * be called in any order. Every name placed in a query goes through WmiSafeString first, which
 * quotes it as a WQL string literal.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace Velsara.PdfWriter
{
    /// <summary>
    /// Registered for COM under a fixed ProgId and class id, so COM clients can create it by that
    /// name.
    /// </summary>
    [ProgId("Velsara.PdfWriter.SetupHelper")]
    [Guid("3506EE77-71EC-4A15-8C26-901E83DC0B32")]
    [ComVisible(true)]
    class SetupHelper
    {
        /// <summary>
        /// Deletes every printer whose name matches exactly; when none match, nothing happens and
        /// no error is raised.
        /// </summary>
        public void DeletePrinter(string sPrinterName)
        {
            ManagementScope oScope = null;
            oScope = new ManagementScope(ManagementPath.DefaultPath);
            oScope.Connect();
            SelectQuery oPrinterQuery = new SelectQuery();
            oPrinterQuery.QueryString = "SELECT * FROM Win32_Printer WHERE Name=" + WmiSafeString(sPrinterName);
            ManagementObjectSearcher oPrinterSearcher = new ManagementObjectSearcher(oScope, oPrinterQuery);
            ManagementObjectCollection oPrinterCollection = oPrinterSearcher.Get();

            if (oPrinterCollection.Count != 0)
            {
                foreach (ManagementObject oPrinter in oPrinterCollection)
                {
                    oPrinter.Delete();
                }                
            }
            
        }

        /// <summary>
        /// Invokes the WMI RenamePrinter method on the first match only and returns at once; with
        /// no match it returns without doing anything.
        /// </summary>
        public void RenamePrinter(string sPrinterName, string newName)
        {
            ManagementScope oScope = null;
            oScope = new ManagementScope(ManagementPath.DefaultPath);
            oScope.Connect();
            SelectQuery oPrinterQuery = new SelectQuery();
            oPrinterQuery.QueryString = "SELECT * FROM Win32_Printer WHERE Name=" + WmiSafeString(sPrinterName);
            ManagementObjectSearcher oPrinterSearcher = new ManagementObjectSearcher(oScope, oPrinterQuery);
            ManagementObjectCollection oPrinterCollection = oPrinterSearcher.Get();

            if (oPrinterCollection.Count != 0)
            {
                foreach (ManagementObject oPrinter in oPrinterCollection)
                {
                    oPrinter.InvokeMethod("RenamePrinter", new object[] { newName });
                    return;
                }
            }            
        }

        /// <summary>
        /// True when at least one printer has exactly this name.
        /// </summary>
        public bool IsPrinterInstalled(string sPrinterName)
        {
            ManagementScope oScope = null;
            oScope = new ManagementScope(ManagementPath.DefaultPath);
            oScope.Connect();
            SelectQuery oPrinterQuery = new SelectQuery();
            oPrinterQuery.QueryString = "SELECT * FROM Win32_Printer WHERE Name=" + WmiSafeString(sPrinterName);
            ManagementObjectSearcher oPrinterSearcher = new ManagementObjectSearcher(oScope, oPrinterQuery);
            ManagementObjectCollection oPrinterCollection = oPrinterSearcher.Get();

            return oPrinterCollection.Count > 0;
        }

        public bool IsPrinterDriverInstalled(string sDriverName)
        {
            ManagementScope oScope = null;
            oScope = new ManagementScope(ManagementPath.DefaultPath);
            oScope.Connect();
            SelectQuery oPrinterQuery = new SelectQuery();
            // Drivers are matched with LIKE and a trailing ",%", so a name such as PS Driver
            // becomes the pattern 'PS Driver,%' and matches any driver Name that begins with it
            // and a comma.
            oPrinterQuery.QueryString = "SELECT * FROM Win32_PrinterDriver WHERE Name LIKE " + WmiSafeString(sDriverName + ",%");
            ManagementObjectSearcher oPrinterSearcher = new ManagementObjectSearcher(oScope, oPrinterQuery);
            ManagementObjectCollection oPrinterCollection = oPrinterSearcher.Get();
            return oPrinterCollection.Count > 0;
        }

        public string[] GetInstalledPrinterDrivers()
        {
            ManagementScope oScope = null;
            oScope = new ManagementScope(ManagementPath.DefaultPath);
            oScope.Connect();
            SelectQuery oPrinterQuery = new SelectQuery();
            oPrinterQuery.QueryString = "SELECT * FROM Win32_PrinterDriver";
            ManagementObjectSearcher oPrinterSearcher = new ManagementObjectSearcher(oScope, oPrinterQuery);
            ManagementObjectCollection oPrinterCollection = oPrinterSearcher.Get();
            // The array is sized from the collection count and filled in enumeration order, one
            // Name per driver.
            string[] printerDrivers = new string[oPrinterCollection.Count];
            int i = 0;
            foreach (ManagementObject printerDriver in oPrinterCollection)
            {
                printerDrivers[i++] = printerDriver.GetPropertyValue("Name").ToString();
            }
            return printerDrivers;
        }

        /// <summary>
        /// Escapes backslashes before quotes, because doing it the other way round would double the
        /// backslashes just added before quotes. Example: a'b\c becomes a'b\\c, then a\'b\\c, and
        /// is returned as 'a\'b\\c'.
        /// </summary>
        private string WmiSafeString(string input)
        {
            return "'" + input.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }
    }
}
