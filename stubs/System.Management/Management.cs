// WMI stand-in. Not WMI: Mono's own System.Management throws NotImplementedException for every
// query, so this assembly of the same name holds only the members that AccuInfo's WmiFallback
// calls, in the shapes it was compiled against, and answers the WMI classes it queries from the
// machine file (stubs/machine.ini, or the file that ACCUINFO_MACHINE names), read again at every
// query. Each value is boxed in the type WMI gives it; a key left out of the file is a null value,
// and a battery class with none of its keys for a battery has no instance for it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string _scope, _query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _query = queryString;
        }

        public ManagementObjectCollection Get() => new ManagementObjectCollection(Machine.Instances(_scope, _query));

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> _items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items) { _items = items; }

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(_items);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementBaseObject> _items;
            int _at = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items) { _items = items; }

            public ManagementBaseObject Current => _items[_at];

            object IEnumerator.Current => Current;

            public bool MoveNext() => ++_at < _items.Count;

            public void Reset() { _at = -1; }

            public void Dispose() { }
        }
    }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties) { _properties = properties; }

        /// <summary>
        /// A name the class does not define throws ArgumentException in this stub, where
        /// System.Management throws ManagementException with a not-found error. A property the
        /// class defines but the machine file lacks reads as null.
        /// </summary>
        public object this[string propertyName] =>
            _properties.TryGetValue(propertyName, out object value) ? value : throw new ArgumentException("Not found: " + propertyName);
    }

    /// <summary>The machine file, and the WMI classes it answers.</summary>
    static class Machine
    {
        // class -> namespace, and each property with its key in the file and its CIM type
        static readonly Dictionary<string, (string Scope, (string Property, string Key, string Type)[] Properties)> Classes =
            new Dictionary<string, (string, (string, string, string)[])>(StringComparer.OrdinalIgnoreCase)
        {
            ["Win32_ComputerSystem"] = ("root\\CIMV2", new[] { ("Manufacturer", "vendor", "string"), ("Model", "model", "string") }),
            ["Win32_BIOS"] = ("root\\CIMV2", new[] { ("SMBIOSBIOSVersion", "bios", "string"), ("SerialNumber", "serial", "string") }),
            ["Win32_SystemEnclosure"] = ("root\\CIMV2", new[] { ("ChassisTypes", "chassis", "uint16[]") }),
            ["BatteryStatus"] = ("root\\WMI", new[]
            {
                ("RemainingCapacity", "capacity", "uint32"), ("Voltage", "voltage", "uint32"),
                ("ChargeRate", "rate", "charge"), ("DischargeRate", "rate", "discharge"),
                ("PowerOnline", "state", "online"), ("Discharging", "state", "discharging"),
                ("Charging", "state", "charging"), ("Critical", "state", "critical")
            }),
            ["BatteryStaticData"] = ("root\\WMI", new[]
            {
                ("Capabilities", "capabilities", "uint32"), ("Technology", "technology", "uint8"),
                ("Chemistry", "chemistry", "chemistry"), ("DesignedCapacity", "designed_capacity", "uint32"),
                ("DefaultAlert1", "default_alert1", "uint32"), ("DefaultAlert2", "default_alert2", "uint32"),
                ("CriticalBias", "critical_bias", "uint32"), ("ManufactureName", "manufacturer", "string"),
                ("DeviceName", "device_name", "string"), ("SerialNumber", "serial_number", "string"),
                ("UniqueID", "unique_id", "string"), ("ManufactureDate", "manufacture_date", "datetime")
            }),
            ["BatteryFullChargedCapacity"] = ("root\\WMI", new[] { ("FullChargedCapacity", "full_charged_capacity", "uint32") }),
            ["BatteryCycleCount"] = ("root\\WMI", new[] { ("CycleCount", "cycle_count", "uint32") }),
            ["BatteryTemperature"] = ("root\\WMI", new[] { ("Temperature", "temperature", "uint32") }),
            ["BatteryRuntime"] = ("root\\WMI", new[] { ("EstimatedRuntime", "estimated_time", "uint32") }),
        };

        public static List<ManagementBaseObject> Instances(string scope, string query)
        {
            string name = query.Split(' ').Last();
            // An unknown class, or a known class asked for in the wrong namespace, throws
            // NotSupportedException here, where WMI reports an invalid class through
            // ManagementException. Only the query's last word is read as the class name.
            if (!Classes.TryGetValue(name, out var cls) || !string.Equals(cls.Scope, scope, StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Invalid class " + scope + ":" + name);

            var sections = Load();
            var list = new List<ManagementBaseObject>();
            if (cls.Scope == "root\\CIMV2")
            {
                var system = sections.Find(s => s.Name == "system").Keys ?? new Dictionary<string, string>();
                list.Add(new ManagementBaseObject(Instance(system, cls.Properties)));
                return list;
            }
            int slot = 0;
            foreach (var s in sections.Where(s => s.Name == "battery"))
            {
                slot++;
                if (s.Keys.TryGetValue("present", out string present) && present == "0") continue;
                if (name != "BatteryStatus" && !cls.Properties.Any(p => s.Keys.ContainsKey(p.Key))) continue;
                var o = Instance(s.Keys, cls.Properties);
                o["InstanceName"] = "ACPI\\PNP0C0A\\" + slot + "_0";
                list.Add(new ManagementBaseObject(o));
            }
            return list;
        }

        static Dictionary<string, object> Instance(Dictionary<string, string> keys, (string Property, string Key, string Type)[] properties)
        {
            var o = new Dictionary<string, object>();
            foreach (var (property, key, type) in properties)
                o[property] = keys.TryGetValue(key, out string v) ? Box(v, type) : null;
            return o;
        }

        static object Box(string v, string type)
        {
            switch (type)
            {
                case "uint32": return (uint)Number(v);
                case "uint8": return (byte)Number(v);
                case "uint16[]": return new[] { (ushort)Number(v) };
                case "charge": return (int)Math.Max(0, Number(v));
                case "discharge": return (int)Math.Max(0, -Number(v));
                case "chemistry": return BitConverter.ToUInt32(System.Text.Encoding.ASCII.GetBytes(v.PadRight(4, '\0')), 0);
                case "datetime": return DateTime.Parse(v).ToString("yyyyMMddHHmmss") + ".000000+000";
                case "string": return v;
                default: return v.Split(' ').Contains(type);   // a state word: boolean
            }
        }

        static long Number(string v) =>
            v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(v.Substring(2), 16) : long.Parse(v);

        /// <summary>[system] and [battery] sections of "key = value" lines; ';' starts a comment.</summary>
        static List<(string Name, Dictionary<string, string> Keys)> Load()
        {
            var sections = new List<(string Name, Dictionary<string, string> Keys)>();
            string path = Environment.GetEnvironmentVariable("ACCUINFO_MACHINE");
            if (path == null || !File.Exists(path)) return sections;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split(';')[0].Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    sections.Add((line.Trim('[', ']').ToLowerInvariant(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
                else if (eq > 0 && sections.Count > 0)
                    sections[sections.Count - 1].Keys[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return sections;
        }
    }
}
