/*
 * Reads a string value from HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER through advapi32 calls,
 * optionally forcing the 32-bit or 64-bit registry view. RegRead maps the enum to a native hive
 * handle and builds the access mask. It then opens the subkey, queries the value into a fixed
 * buffer and closes the key. It returns an empty string whenever the key or value cannot be read.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Velsara.PdfWriter
{
    public static class RegistryUtility
    {
        // registry constants
        public enum RegistryKey
        {
            HKEY_LOCAL_MACHINE,
            HKEY_CURRENT_USER
        }

        /// <summary>
        /// Default uses the view that matches the calling process, while X86 and X64 add
        /// KEY_WOW64_32KEY or KEY_WOW64_64KEY.
        /// </summary>
        public enum RegistryMode
        {
            Default,
            X86,
            X64
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, uint options, int sam, out UIntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName, Int32 lpReserved, out UInt32 lpType, StringBuilder lpData, ref Int32 lpcbData);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// Predefined native hive handles, passed straight to RegOpenKeyEx.
        /// </summary>
        private static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        private static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);

        private static Int32 KEY_QUERY_VALUE = 1;

        private static Int32 KEY_WOW64_64KEY = 0x0100;
        private static Int32 KEY_WOW64_32KEY = 0x0200;

        public static string RegRead(RegistryKey key, string subKey, string valueName, RegistryMode registryMode)
        {
            UIntPtr nativeKey;
            switch (key)
            {
                case RegistryKey.HKEY_LOCAL_MACHINE:
                    nativeKey = HKEY_LOCAL_MACHINE;
                    break;
                case RegistryKey.HKEY_CURRENT_USER:
                    nativeKey = HKEY_CURRENT_USER;
                    break;
                default:
                    throw new Exception("Only LocalMachine and CurrentUser are supported.");
            }

            Int32 samDesired;

            OperatingSystem os = System.Environment.OSVersion;
            // View flags are added only when the major version is above 5, or is 4 with a minor
            // version above 0. Otherwise plain query access is used.
            if ((os.Version.Major > 5) || ((os.Version.Major == 4) && (os.Version.Minor > 0)))
            {
                // Vista or higher
                switch (registryMode)
                {
                    case RegistryMode.X86:
                        samDesired = KEY_QUERY_VALUE | KEY_WOW64_32KEY;
                        break;
                    case RegistryMode.X64:
                        samDesired = KEY_QUERY_VALUE | KEY_WOW64_64KEY;
                        break;
                    default:
                        samDesired = KEY_QUERY_VALUE;
                        break;
                }

            }
            else
            {
                // older systems, no registry view flags
                samDesired = KEY_QUERY_VALUE;
            }

            UIntPtr hKey;
            if (RegOpenKeyEx(nativeKey, subKey, 0, samDesired, out hKey) == 0)
            {
                UInt32 lpType;
                StringBuilder lpData = new StringBuilder(2048);
                // lpcbData counts bytes: 2048 UTF-16 characters take 4096 bytes.
                Int32 lpcbData = lpData.Capacity * 2;

                bool read = RegQueryValueEx(hKey, valueName, 0, out lpType, lpData, ref lpcbData) == 0;
                // The key is closed before the result is checked, so it is released on both
                // success and failure. A value too large for the buffer makes the query return
                // nonzero and so counts as a failure.
                RegCloseKey(hKey);
                if (read)
                {
                    return lpData.ToString();
                }
            }
            return string.Empty;
        }

    }
}
