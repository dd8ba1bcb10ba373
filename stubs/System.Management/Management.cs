// Stand-in for WMI (System.Management), which Mono does not implement. It holds only what
// SetupHelper calls, and answers its WQL from the registry, so that SetupHelper and PdfUtil see one
// set of printers:
//   Win32_Printer        each subkey of HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers
//   Win32_PrinterDriver  each subkey of HKLM\SYSTEM\CurrentControlSet\Control\Print\Environments\
//                        <environment>\Drivers\Version-3, named "<driver>,3,<environment>"
// Queries: SELECT * FROM <class> [WHERE Name = '<literal>' | WHERE Name LIKE '<literal>'].
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementPath
    {
        public static ManagementPath DefaultPath { get; } = new ManagementPath();
    }

    public class ManagementScope
    {
        public ManagementScope(ManagementPath path)
        {
        }

        /// <summary>
        /// Does nothing in this stub, unlike System.Management, where Connect connects to the WMI
        /// namespace of the scope's path.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class SelectQuery
    {
        public string QueryString { get; set; }
    }

    public class ManagementObjectSearcher
    {
        private const string PrintKey = @"SYSTEM\CurrentControlSet\Control\Print";

        private static readonly Regex QueryPattern = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+Name\s*(=|\s+LIKE\s+)\s*'((?:[^'\\]|\\.)*)')?\s*$",
            RegexOptions.IgnoreCase);

        private readonly SelectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            // The scope is ignored here, so every query reads the local machine's registry.
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match match = QueryPattern.Match(_query.QueryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + _query.QueryString);
            }
            List<ManagementObject> objects;
            switch (match.Groups[1].Value.ToLowerInvariant())
            {
                case "win32_printer":
                    objects = Printers();
                    break;
                case "win32_printerdriver":
                    objects = PrinterDrivers();
                    break;
                default:
                    throw new ManagementException("Invalid class: " + match.Groups[1].Value);
            }
            if (match.Groups[3].Success)
            {
                string literal = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");
                string pattern = match.Groups[2].Value == "="
                    ? Regex.Escape(literal)
                    : Regex.Escape(literal).Replace("%", ".*").Replace("_", ".");
                Regex name = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                objects = objects.FindAll(o => name.IsMatch(o.Name));
            }
            return new ManagementObjectCollection(objects);
        }

        private static List<ManagementObject> Printers()
        {
            List<ManagementObject> printers = new List<ManagementObject>();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PrintKey + @"\Printers"))
            {
                foreach (string name in key == null ? new string[0] : key.GetSubKeyNames())
                {
                    printers.Add(new ManagementObject(name, PrintKey + @"\Printers\" + name));
                }
            }
            return printers;
        }

        private static List<ManagementObject> PrinterDrivers()
        {
            List<ManagementObject> drivers = new List<ManagementObject>();
            using (RegistryKey environments = Registry.LocalMachine.OpenSubKey(PrintKey + @"\Environments"))
            {
                foreach (string environment in environments == null ? new string[0] : environments.GetSubKeyNames())
                {
                    string versionPath = PrintKey + @"\Environments\" + environment + @"\Drivers\Version-3";
                    using (RegistryKey version = Registry.LocalMachine.OpenSubKey(versionPath))
                    {
                        foreach (string driver in version == null ? new string[0] : version.GetSubKeyNames())
                        {
                            drivers.Add(new ManagementObject(driver + ",3," + environment, versionPath + @"\" + driver));
                        }
                    }
                }
            }
            return drivers;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count
        {
            get { return _objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly string _keyPath;

        internal ManagementObject(string name, string keyPath)
        {
            Name = name;
            _keyPath = keyPath;
        }

        internal string Name { get; }

        public object GetPropertyValue(string propertyName)
        {
            // Only Name is answered here, while real Win32_Printer objects also give properties
            // such as PortName and DriverName.
            if (!string.Equals(propertyName, "Name", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Not found: " + propertyName);
            }
            return Name;
        }

        public void Delete()
        {
            Registry.LocalMachine.DeleteSubKeyTree(_keyPath);
        }

        /// <summary>
        /// Only Win32_Printer's RenamePrinter(newName): the printer's key moves to the new name
        /// with its values. Returns 0, WMI's success code.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "RenamePrinter")
            {
                throw new ManagementException("Invalid method: " + methodName);
            }
            string newPath = _keyPath.Substring(0, _keyPath.LastIndexOf('\\') + 1) + (string)args[0];
            using (RegistryKey source = Registry.LocalMachine.OpenSubKey(_keyPath))
            using (RegistryKey target = Registry.LocalMachine.CreateSubKey(newPath))
            {
                foreach (string valueName in source.GetValueNames())
                {
                    target.SetValue(valueName, source.GetValue(valueName), source.GetValueKind(valueName));
                }
            }
            Delete();
            // Always 0 in this stub once the values are copied, whereas WMI returns the method's
            // own ReturnValue, which can report a failure.
            return 0u;
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
