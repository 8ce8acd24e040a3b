// Stand-in for WMI (System.Management), which Mono does not implement: only the members the code
// calls. It answers from the host folder named by STANDIN_HOST: "Win32_Printer" gives one object
// per file in printers/ (Name), "Win32_USBHub" one per entry in usb/ (DeviceID, PNPDeviceID).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException here, unlike WMI, which throws
            // ManagementException.
            get { return this.properties[propertyName]; }
            set { this.properties[propertyName] = value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return this.objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> found = new List<ManagementObject>();
            // The query is matched only by how it ends, so a WHERE clause or any other class gives
            // an empty collection, unlike WMI, which evaluates the whole WQL query.
            if (this.queryString.EndsWith("Win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string name in Entries("printers"))
                {
                    ManagementObject printer = new ManagementObject();
                    printer["Name"] = name;
                    found.Add(printer);
                }
            }
            else if (this.queryString.EndsWith("Win32_USBHub", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string name in Entries("usb"))
                {
                    ManagementObject hub = new ManagementObject();
                    hub["DeviceID"] = name;
                    hub["PNPDeviceID"] = name;
                    found.Add(hub);
                }
            }
            return new ManagementObjectCollection(found);
        }

        private static IEnumerable<string> Entries(string kind)
        {
            string host = Environment.GetEnvironmentVariable("STANDIN_HOST");
            string folder = Path.Combine(host ?? "", kind);
            if (host == null || !Directory.Exists(folder)) return new string[0];
            List<string> names = new List<string>();
            foreach (string entry in Directory.GetFileSystemEntries(folder))
            {
                names.Add(Path.GetFileName(entry));
            }
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        public void Dispose()
        {
        }
    }
}
