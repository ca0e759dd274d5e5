/*
 * Reads the same battery values through the WMI battery classes in root\WMI and the system facts
 * from root\CIMV2. ReadAll queries every class once, builds one BatteryInfo per BatteryStatus
 * instance, and matches the other classes to it by InstanceName, passing raw values through
 * BatteryReader. Query turns each failing class into an empty list plus a line in problems, so a
 * missing class only leaves its values unset. The UInt, Text and Flag helpers turn an absent
 * object or property into a default, 0 (or a given marker), null or false, which the callers rely
 * on.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace AccuInfo
{
    /// <summary>
    /// The same battery values through WMI's battery classes in root\WMI, for machines whose
    /// battery interface answers nothing; and the system facts for the report from root\CIMV2.
    /// </summary>
    public static class WmiFallback
    {
        /// <summary>
        /// Indexed by the first ChassisTypes value. Index 0 holds an empty name, and a value at or
        /// past the table's length also gives "" in SystemFacts.
        /// </summary>
        static readonly string[] ChassisNames =
        {
            "", "Other", "Unknown", "Desktop", "Low Profile Desktop", "Pizza Box", "Mini Tower", "Tower", "Portable",
            "Laptop", "Notebook", "Hand Held", "Docking Station", "All in One", "Sub Notebook", "Space-Saving",
            "Lunch Box", "Main System Chassis", "Expansion Chassis", "SubChassis", "Bus Expansion Chassis",
            "Peripheral Chassis", "Storage Chassis", "Rack Mount Chassis", "Sealed-Case PC", "Multi-system Chassis",
            "CompactPCI", "AdvancedTCA", "Blade", "Blade Enclosure", "Tablet", "Convertible", "Detachable",
            "IoT Gateway", "Embedded PC", "Mini PC", "Stick PC"
        };

        /// <summary>One battery for each BatteryStatus instance, joined to the other classes by InstanceName.</summary>
        public static List<BatteryInfo> ReadAll(List<string> problems)
        {
            var found = new List<BatteryInfo>();
            // BatteryStatus alone decides which batteries exist; when it has no instances or
            // fails, no other class is queried and the list comes back empty.
            var status = Query("root\\WMI", "BatteryStatus", problems);
            if (status.Count == 0) return found;

            // Each class is read once here and matched per battery later by Find; a class that
            // fails gives an empty list, so Find yields null for every battery.
            var statics = Query("root\\WMI", "BatteryStaticData", problems);
            var full = Query("root\\WMI", "BatteryFullChargedCapacity", problems);
            var cycles = Query("root\\WMI", "BatteryCycleCount", problems);
            var temperature = Query("root\\WMI", "BatteryTemperature", problems);
            var runtime = Query("root\\WMI", "BatteryRuntime", problems);

            foreach (var s in status)
            {
                string name = s["InstanceName"] as string;
                // Index follows found.Count, so slots run 0, 1, 2 in the order BatteryStatus
                // instances arrive, with no gaps.
                var b = new BatteryInfo { Index = found.Count, Source = "WMI (root\\WMI)" };

                var st = Find(statics, name);
                var fc = Find(full, name);
                var cc = Find(cycles, name);
                // Called only when at least one of the three classes matched; UInt on a null
                // object returns 0, so any value from an unmatched class is passed as 0.
                if (st != null || fc != null || cc != null)
                    BatteryReader.SetInformation(b, UInt(st, "Capabilities"), (byte)UInt(st, "Technology"), UInt(st, "Chemistry"),
                        UInt(st, "DesignedCapacity"), UInt(fc, "FullChargedCapacity"), UInt(st, "DefaultAlert1"),
                        UInt(st, "DefaultAlert2"), UInt(st, "CriticalBias"), UInt(cc, "CycleCount"));
                // Without a Technology value, whatever SetInformation wrote for Technology from
                // the 0 default is cleared back to null, keeping it "not reported".
                if (st?["Technology"] == null) b.Technology = null;
                if (st != null)
                {
                    b.Manufacturer = Text(st, "ManufactureName");
                    b.DeviceName = Text(st, "DeviceName");
                    b.SerialNumber = Text(st, "SerialNumber");
                    b.UniqueId = Text(st, "UniqueID");
                    // CIM datetime: yyyymmddHHMMSS.mmmmmmsUUU
                    string date = Text(st, "ManufactureDate");
                    // Only the date part is used: "20190315000000.000000+000" gives 2019, 3, 15. A
                    // string shorter than 8 characters or with non-digits there leaves
                    // ManufactureDate null.
                    if (date != null && date.Length >= 8 && int.TryParse(date.Substring(0, 4), out int y) &&
                        int.TryParse(date.Substring(4, 2), out int m) && int.TryParse(date.Substring(6, 2), out int d))
                        b.ManufactureDate = BatteryReader.Date(y, m, d);
                }

                // Each boolean maps to one PowerState flag; Flag treats a missing or non-boolean
                // value as false. PowerOnline and Charging true give 0x1 | 0x4 = 0x5.
                uint state = (Flag(s, "PowerOnline") ? BatteryInfo.PowerOnLine : 0) |
                             (Flag(s, "Discharging") ? BatteryInfo.PowerDischarging : 0) |
                             (Flag(s, "Charging") ? BatteryInfo.PowerCharging : 0) |
                             (Flag(s, "Critical") ? BatteryInfo.PowerCritical : 0);
                object charge = s["ChargeRate"], discharge = s["DischargeRate"];
                // With neither rate present, int.MinValue goes to SetStatus as the rate. Otherwise
                // charge minus discharge, with a missing one counted as 0: ChargeRate 0 and
                // DischargeRate 12000 give -12000, negative meaning out, the sign RateMw uses.
                int rate = charge == null && discharge == null
                    ? int.MinValue
                    : Convert.ToInt32(charge ?? 0) - Convert.ToInt32(discharge ?? 0);
                // A missing RemainingCapacity or Voltage is passed as uint.MaxValue rather than 0,
                // so an absent value differs from a reported 0.
                BatteryReader.SetStatus(b, state, UInt(s, "RemainingCapacity", uint.MaxValue), UInt(s, "Voltage", uint.MaxValue), rate);

                var t = Find(temperature, name);
                // Temperature and runtime are set only when the property has a value; otherwise
                // they stay null.
                if (t?["Temperature"] != null) b.TemperatureC = BatteryReader.Celsius(UInt(t, "Temperature"));
                var r = Find(runtime, name);
                if (r?["EstimatedRuntime"] != null) b.TimeRemaining = BatteryReader.Seconds(UInt(r, "EstimatedRuntime"));

                found.Add(b);
            }
            return found;
        }

        /// <summary>Vendor, model, BIOS, system serial and chassis; "" for what cannot be read.</summary>
        public static (string Vendor, string Model, string Bios, string Serial, string Chassis) SystemFacts()
        {
            // First returns null for a class that fails; Text on null gives null, which the ?? ""
            // below turns into "".
            var cs = First("Win32_ComputerSystem");
            var bios = First("Win32_BIOS");
            // The cast gives null when the property is missing or not a ushort array, leaving the
            // chassis "".
            var types = First("Win32_SystemEnclosure")?["ChassisTypes"] as ushort[];
            string chassis = types != null && types.Length > 0 && types[0] < ChassisNames.Length ? ChassisNames[types[0]] : "";
            return (Text(cs, "Manufacturer") ?? "", Text(cs, "Model") ?? "", Text(bios, "SMBIOSBIOSVersion") ?? "",
                    Text(bios, "SerialNumber") ?? "", chassis);
        }

        /// <summary>Every instance of a class; none when the class does not answer, with a line in problems.</summary>
        static List<ManagementBaseObject> Query(string scope, string cls, List<string> problems)
        {
            var list = new List<ManagementBaseObject>();
            try
            {
                // The enumeration sits inside the try, so errors raised while iterating are caught
                // too; CIMV2 queries pass null for problems, so their failures go unrecorded.
                using (var searcher = new ManagementObjectSearcher(scope, "SELECT * FROM " + cls))
                    foreach (ManagementBaseObject o in searcher.Get()) list.Add(o);
            }
            catch (Exception ex)
            {
                problems?.Add("WMI " + cls + " cannot be read: " + ex.Message);
            }
            return list;
        }

        static ManagementBaseObject First(string cls)
        {
            var all = Query("root\\CIMV2", cls, null);
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// Null when the list is empty or no instance has that InstanceName.
        /// </summary>
        static ManagementBaseObject Find(List<ManagementBaseObject> list, string instance) =>
            list.Find(o => o["InstanceName"] as string == instance);

        /// <summary>
        /// A null object or null property gives the missing value; any other boxed number goes
        /// through Convert.ToUInt32.
        /// </summary>
        static uint UInt(ManagementBaseObject o, string property, uint missing = 0) =>
            o?[property] is object v ? Convert.ToUInt32(v) : missing;

        /// <summary>
        /// Unlike the other helpers, o is not null-checked; it is only called with BatteryStatus
        /// instances from the loop.
        /// </summary>
        static bool Flag(ManagementBaseObject o, string property) => o[property] is bool v && v;

        static string Text(ManagementBaseObject o, string property)
        {
            // A non-string, empty or whitespace-only value comes back as null, so callers test
            // only for null.
            string s = (o?[property] as string)?.Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
