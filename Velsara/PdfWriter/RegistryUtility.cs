using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Velsara.PdfWriter
{
    // This class should fix some of the bugs in the native .NET Framework registry classes
    static class RegistryUtility
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegOpenKeyEx(nuint hKey, string subKey, uint options, int sam, out nuint phkResult);

        // http://msdn.microsoft.com/en-us/library/ms724911(VS.85).aspx
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegQueryValueEx(nuint hKey, string lpValueName, int lpReserved, out uint lpType, StringBuilder lpData, ref int lpcbData);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(nuint hKey);

        private static nuint HKEY_CURRENT_USER = unchecked((nuint)0x80000001);
        private static nuint HKEY_LOCAL_MACHINE = unchecked((nuint)0x80000002);

        private static int KEY_QUERY_VALUE = 1;
        private static int KEY_WOW64_64KEY = 0x0100;
        private static int KEY_WOW64_32KEY = 0x0200;

        // http://msdn.microsoft.com/en-us/library/ms971362.aspx

        /// <summary>
        /// Read values straight from the registry, not from the maybe corrputed .NET Framework cache 
        /// </summary>
        /// <param name="key">CurrentUser or LocalMachine</param>
        /// <param name="subKey">Full path below CurrentUser or LocalMachine</param>
        /// <param name="valueName">Key of the key/value pair to look up</param>
        /// <param name="registryMode">Registry mode to avoid redirection to the 32bit subtree on 64bit</param>
        /// <returns>the value of the key/value pair found</returns>
        public static string RegRead(RegistryKey key, string subKey, string valueName, RegistryMode registryMode)
        {
            nuint regRootKey;
            switch (key)
            {
                case RegistryKey.HKEY_LOCAL_MACHINE:
                    regRootKey = HKEY_LOCAL_MACHINE;
                    break;
                case RegistryKey.HKEY_CURRENT_USER:
                    regRootKey = HKEY_CURRENT_USER;
                    break;
                default:
                    throw new Exception("Only LocalMachine and CurrentUser are supported.");
            }

            // Apparently only for Vista and later - "ACCESS_DENIED" on Windows XP.
            // http://technet.microsoft.com/en-us/library/cc778994%28WS.10%29.aspx
            // http://msdn.microsoft.com/en-us/library/ms724878.aspx
            int accessSettings;
            OperatingSystem os = Environment.OSVersion; 
            if(os.Version.Major > 5 || (os.Version.Major == 4 && os.Version.Minor > 0))
            {
                switch (registryMode)
                {
                    case RegistryMode.X86:
                        accessSettings = KEY_QUERY_VALUE | KEY_WOW64_32KEY;
                        break;
                    case RegistryMode.X64:
                        accessSettings = KEY_QUERY_VALUE | KEY_WOW64_64KEY;
                        break;
                    case RegistryMode.Default:
                    default:
                        accessSettings = KEY_QUERY_VALUE;
                        break;
                }
            }
            else
            {
                accessSettings = KEY_QUERY_VALUE;
            }
            
            nuint hKey;
            if (RegOpenKeyEx(regRootKey, subKey, 0, accessSettings, out hKey) == 0)
            {
                StringBuilder value = new StringBuilder(2048);
                int valueLen = value.Capacity * 2;
                uint type;
                bool read = RegQueryValueEx(hKey, valueName, 0, out type, value, ref valueLen) == 0;
                RegCloseKey(hKey);
                if (read)
                {
                    return value.ToString();
                }
            }

            return string.Empty;
        }
        
        public enum RegistryKey
        {
            HKEY_LOCAL_MACHINE,
            HKEY_CURRENT_USER
        }
        
        public enum RegistryMode
        {
            /// <summary>
            /// Allow the registry to be redirected to the 32bit registers on 32 
            /// </summary>
            Default,
            /// <summary>Force 32 bit access on 64 bit systems</summary>
            X86,
            /// <summary>Force 64 bit access on 64 bit systems</summary>
            X64
        }
    }
}
