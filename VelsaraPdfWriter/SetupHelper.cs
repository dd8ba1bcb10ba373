/*
 * Queries and changes Windows printers and printer drivers through WMI for COM callers. Each
 * method connects to the default WMI namespace and runs a WQL SELECT on Win32_Printer or
 * Win32_PrinterDriver. It then deletes, renames, counts or lists the matching objects. Names go
 * into the queries only after WmiSafeString quotes and escapes them. No state is kept between
 * calls.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace Velsara.PdfWriter
{
    [ProgId("Velsara.PdfWriter.SetupHelper")]
    [ComVisible(true)]
    [Guid("3506EE77-71EC-4A15-8C26-901E83DC0B32")]
    public class SetupHelper
    {
        /// <summary>
        /// Deletes every printer whose Name equals sPrinterName. If none match, nothing happens and
        /// no error is raised.
        /// </summary>
        public void DeletePrinter(string sPrinterName)
        {
            ManagementScope oMs = null;

            // WMI namespaces: http://msdn.microsoft.com/en-us/library/aa393741(VS.85).aspx

            oMs = new ManagementScope(System.Management.ManagementPath.DefaultPath);
            oMs.Connect();

            SelectQuery oQuery = new SelectQuery();
            oQuery.QueryString = "SELECT * FROM Win32_Printer WHERE Name=" + WmiSafeString(sPrinterName);

            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
            ManagementObjectCollection oReturnCollection = oSearcher.Get();

            if (oReturnCollection.Count != 0)  // still some printer exists...
            {
                foreach (ManagementObject oReturn in oReturnCollection)
                {
                    oReturn.Delete();
                }
            }
        }
        /// <summary>
        /// Calls the WMI RenamePrinter method on the first match only, then returns. With no match
        /// the call does nothing.
        /// </summary>
        public void RenamePrinter(string sPrinterName, string newName)
        {
            ManagementScope oMs = null;

            // WMI namespaces: http://msdn.microsoft.com/en-us/library/aa393741(VS.85).aspx

            oMs = new ManagementScope(System.Management.ManagementPath.DefaultPath);
            oMs.Connect();

            SelectQuery oQuery = new SelectQuery();
            oQuery.QueryString = "SELECT * FROM Win32_Printer WHERE Name=" + WmiSafeString(sPrinterName);

            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
            ManagementObjectCollection oReturnCollection = oSearcher.Get();

            if (oReturnCollection.Count != 0)  // still some printer exists...
            {
                foreach (ManagementObject oReturn in oReturnCollection)
                {
                    oReturn.InvokeMethod("RenamePrinter", new object[] { newName });
                    return;
                }
            }
        }
        /// <summary>
        /// True when at least one printer has exactly this name.
        /// </summary>
        public bool IsPrinterInstalled(string sPrinterName)
        {
            ManagementScope oMs = null;

            // WMI namespaces: http://msdn.microsoft.com/en-us/library/aa393741(VS.85).aspx

            oMs = new ManagementScope(System.Management.ManagementPath.DefaultPath);
            oMs.Connect();

            SelectQuery oQuery = new SelectQuery();
            // Name is unique; no comma-isssue
            oQuery.QueryString = "SELECT * FROM Win32_Printer WHERE Name=" + WmiSafeString(sPrinterName);

            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
            ManagementObjectCollection oReturnCollection = oSearcher.Get();

            return (oReturnCollection.Count > 0);
        }
        /// <summary>
        /// Matches driver names as a prefix followed by a comma. For example, "Sample" becomes the
        /// pattern 'Sample,%', which matches a Name starting "Sample," but not one starting "Sample
        /// Plus,".
        /// </summary>
        public bool IsPrinterDriverInstalled(string sDriverName)
        {
            ManagementScope oMs = null;

            // WMI namespaces: http://msdn.microsoft.com/en-us/library/aa393741(VS.85).aspx

            oMs = new ManagementScope(System.Management.ManagementPath.DefaultPath);
            oMs.Connect();

            SelectQuery oQuery = new SelectQuery();
            oQuery.QueryString = "SELECT * FROM Win32_PrinterDriver WHERE Name LIKE " + WmiSafeString(sDriverName + ",%");

            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
            ManagementObjectCollection oReturnCollection = oSearcher.Get();

            return (oReturnCollection.Count > 0);
        }
        /// <summary>
        /// The array is sized from Count and filled in enumeration order with each driver's full
        /// Name value.
        /// </summary>
        public string[] GetInstalledPrinterDrivers()
        {
            ManagementScope oMs = null;

            // WMI namespaces: http://msdn.microsoft.com/en-us/library/aa393741(VS.85).aspx

            oMs = new ManagementScope(System.Management.ManagementPath.DefaultPath);
            oMs.Connect();

            SelectQuery oQuery = new SelectQuery();
            oQuery.QueryString = "SELECT * FROM Win32_PrinterDriver";

            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
            ManagementObjectCollection oReturnCollection = oSearcher.Get();

            string[] names = new string[oReturnCollection.Count];
            int i = 0;

            foreach (ManagementObject moDriver in oReturnCollection)
            {
                names[i++] = moDriver.GetPropertyValue("Name").ToString();
            }

            return names;
        }

        /// <summary>
        /// Wraps input in single quotes for a WQL literal, doubling backslashes before escaping
        /// quotes. In the other order, the backslash added before each quote would be doubled as
        /// well. For example, A'B\C becomes 'A\'B\\C'.
        /// </summary>
        private string WmiSafeString(string input)
        {
            return '\'' + input.Replace(@"\", @"\\").Replace("'", @"\'") + '\'';
        }
    }
}
