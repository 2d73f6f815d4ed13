// Stand-in for System.Management (WMI), which does not work off Windows: answers the Win32_Processor
// query from the Linux cpuinfo file (/proc/cpuinfo, or the file named by CPUINFO_FILE).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public sealed class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            // An unknown property name gives null in this stub, unlike System.Management, which
            // throws a ManagementException.
            get { return properties.TryGetValue(propertyName, out var value) ? value : null; }
        }
    }

    public sealed class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator<ManagementObject> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        /// <summary>
        /// One object per physical processor ("physical id"), with Manufacturer from vendor_id and
        /// Name from model name.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            // Any query containing Win32_Processor gets only Manufacturer and Name, and its select
            // list and where clause are ignored. WMI evaluates the query and fills in the class's
            // other properties too.
            if (query.IndexOf("Win32_Processor", StringComparison.OrdinalIgnoreCase) < 0)
                throw new NotSupportedException("Only Win32_Processor is answered: " + query);
            var path = Environment.GetEnvironmentVariable("CPUINFO_FILE") ?? "/proc/cpuinfo";
            var processors = new List<ManagementObject>();
            var seen = new HashSet<string>();
            var fields = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(path).Append(""))
            {
                var colon = line.IndexOf(':');
                if (colon >= 0)
                {
                    fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    continue;
                }
                if (line.Trim().Length > 0 || fields.Count == 0) continue;
                // A blank line ends one logical processor's block.
                fields.TryGetValue("physical id", out var physicalId);
                if (seen.Add(physicalId ?? ""))
                {
                    fields.TryGetValue("vendor_id", out var vendor);
                    fields.TryGetValue("model name", out var name);
                    processors.Add(new ManagementObject(new Dictionary<string, object>
                    {
                        ["Manufacturer"] = vendor,
                        ["Name"] = name
                    }));
                }
                fields = new Dictionary<string, string>();
            }
            return new ManagementObjectCollection(processors);
        }

        public void Dispose()
        {
        }
    }
}
