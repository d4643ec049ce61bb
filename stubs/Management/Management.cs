// Stand-in for the parts of System.Management (WMI) that ComPortChecker calls; Mono does not
// implement WMI. Compiled into the facade only off Windows. It answers a Win32_PnPEntity caption
// query from the serial devices this machine has (/sys/class/tty): each gets a caption such as
// "USB Serial Port /dev/ttyUSB0 (COM3)", numbered in device order, and the query's
// "WHERE Caption like '...'" filter is applied to those captions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found: " + propertyName);
                }
                return value;
            }
        }

        /// <summary>Releases the properties, as WMI releases the object.</summary>
        public void Dispose()
        {
            properties.Clear();
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
            objects.Clear();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private const string TtyFolder = "/sys/class/tty";
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>The searcher holds nothing between queries here.</summary>
        public void Dispose()
        {
        }

        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(query.QueryString, @"FROM\s+Win32_PnPEntity(?:\s+WHERE\s+Caption\s+like\s+'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + query.QueryString);
            }
            Regex filter = new Regex("^" + Regex.Escape(match.Groups[1].Success ? match.Groups[1].Value : "%").Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            List<ManagementObject> found = new List<ManagementObject>();
            int number = 0;
            foreach (string device in SerialDevices())
            {
                string caption = (device.StartsWith("ttyS") ? "Communications Port" : "USB Serial Port") + " /dev/" + device + " (COM" + ++number + ")";
                if (filter.IsMatch(caption))
                {
                    found.Add(new ManagementObject(new Dictionary<string, object> { { "Caption", caption } }));
                }
            }
            return new ManagementObjectCollection(found);
        }

        /// <summary>
        /// The tty devices backed by hardware: USB and ACM adapters, and UARTs of a known type.
        /// </summary>
        private static IEnumerable<string> SerialDevices()
        {
            if (!Directory.Exists(TtyFolder))
            {
                return new string[0];
            }
            return Directory.GetDirectories(TtyFolder).Select(Path.GetFileName)
                .Where(name => Directory.Exists(Path.Combine(TtyFolder, name, "device")))
                .Where(name => name.StartsWith("ttyUSB") || name.StartsWith("ttyACM")
                    || (name.StartsWith("ttyS") && File.Exists(Path.Combine(TtyFolder, name, "type")) && File.ReadAllText(Path.Combine(TtyFolder, name, "type")).Trim() != "0"))
                .OrderBy(name => name.Length).ThenBy(name => name, StringComparer.Ordinal);
        }
    }
}
