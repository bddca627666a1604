// Stand-in for WMI's Win32_Product (the products that Windows Installer knows), which can't be had
// off Windows. It answers from the products registered under
// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall, which Mono keeps in /etc/mono/registry.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    /// <summary>
    /// Answers one shape of WQL query, a Win32_Product lookup by Name, by scanning the registry's
    /// uninstall entries; each match becomes a ManagementObject whose Uninstall deletes that
    /// entry's key.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public List<ManagementObject> Get()
        {
            Match match = Regex.Match(query, @"^SELECT \* FROM Win32_Product WHERE Name = '((?:[^\\']|\\.)*)'$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                // The real searcher runs other WQL queries; this stub throws for all of them.
                throw new NotSupportedException("Query not supported: " + query);
            }
            string name = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");

            var products = new List<ManagementObject>();
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                foreach (string subkey in uninstall == null ? new string[0] : uninstall.GetSubKeyNames())
                {
                    using (RegistryKey product = uninstall.OpenSubKey(subkey))
                    {
                        // WQL compares strings regardless of case.
                        string displayName = product.GetValue("DisplayName") as string;
                        if (string.Equals(displayName, name, StringComparison.OrdinalIgnoreCase))
                        {
                            products.Add(new ManagementObject(UninstallKey + @"\" + subkey, displayName));
                        }
                    }
                }
            }
            return products;
        }
    }

    public class ManagementObject
    {
        private string keyPath;
        private string name;

        internal ManagementObject(string keyPath, string name)
        {
            this.keyPath = keyPath;
            this.name = name;
        }

        public object this[string propertyName]
        {
            get
            {
                if (propertyName != "Name")
                {
                    throw new ArgumentException("Property not supported: " + propertyName);
                }
                return name;
            }
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "Uninstall")
            {
                throw new ArgumentException("Method not supported: " + methodName);
            }
            Registry.LocalMachine.DeleteSubKeyTree(keyPath);
            return 0u;
        }
    }
}
