// Stand-in for System.Management (WMI), which Linux lacks. It answers the installer's two queries,
// SELECT * FROM Win32_TCPIPPrinterPort and SELECT * FROM Win32_Printer, from the spooler state folder
// ($SPOOLER_STATE, default /tmp/spooler) that stubs/cmd.exe and stubs/rundll32.exe write.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// Serves the two WMI queries from tab-separated lines of the spooler state folder. Each line
    /// becomes an object whose properties are read by name, in the column order listed for its
    /// class.
    /// </summary>
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName] => Properties[propertyName];
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(objects.GetEnumerator());

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementBaseObject>.Enumerator inner;

            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator inner)
            {
                this.inner = inner;
            }

            public ManagementBaseObject Current => inner.Current;

            object IEnumerator.Current => Current;

            public bool MoveNext() => inner.MoveNext();

            public void Reset() => throw new NotSupportedException();

            public void Dispose() => inner.Dispose();
        }
    }

    public class ManagementObjectSearcher
    {
        // WMI class -> state file, and the properties its tab-separated columns hold.
        private static readonly Dictionary<string, (string File, string[] Columns)> Classes = new Dictionary<string, (string, string[])>
        {
            ["Win32_TCPIPPrinterPort"] = ("ports", new[] { "Name", "HostAddress", "PortNumber" }),
            ["Win32_Printer"] = ("printers", new[] { "Name", "PortName", "DriverName" })
        };

        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var wmiClass = Classes[queryString.Substring("SELECT * FROM ".Length)];
            string path = Path.Combine(Environment.GetEnvironmentVariable("SPOOLER_STATE") ?? "/tmp/spooler", wmiClass.File);
            var objects = new List<ManagementBaseObject>();
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var managementObject = new ManagementObject();
                var fields = line.Split('\t');
                for (int i = 0; i < wmiClass.Columns.Length; i++)
                    managementObject.Properties[wmiClass.Columns[i]] = fields[i];
                objects.Add(managementObject);
            }
            return new ManagementObjectCollection(objects);
        }
    }
}
