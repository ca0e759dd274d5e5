using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccuInfo.Tests
{
    /// <summary>Writes a test's own machine file and points both stand-ins at it.</summary>
    static class Machine
    {
        public const string System = "[system]\nac = 0\npercent = 40\nlifetime = 5400\nsaver = 1\n" +
            "vendor = ACME\nmodel = Book 14\nbios = B1.07\nserial = SYS-9\nchassis = 9\n";

        /// <summary>
        /// Each [battery] section is one battery, numbered in file order. Second leaves out most
        /// keys.
        /// </summary>
        public const string First = "[battery]\nstate = discharging\ncapacity = 20000\nvoltage = 11100\nrate = -8880\n" +
            "designed_capacity = 50000\nfull_charged_capacity = 40000\ndefault_alert1 = 2500\ndefault_alert2 = 500\n" +
            "critical_bias = 100\ncycle_count = 412\ncapabilities = 0x80000003\ntechnology = 1\nchemistry = LION\n" +
            "temperature = 3081\nestimated_time = 8100\nmanufacturer = Sanyo\ndevice_name = AB-1\n" +
            "serial_number = 77\nunique_id = 77SanyoAB-1\nmanufacture_date = 2020-02-29\n";

        public const string Second = "[battery]\nstate = discharging\ncapacity = 9000\nvoltage = 7400\nrate = -3000\n" +
            "designed_capacity = 30000\nfull_charged_capacity = 15000\ndevice_name = Slice\n";

        /// <summary>
        /// Every call gets its own file, but the variable is process-wide. That is why the assembly
        /// runs its tests one at a time.
        /// </summary>
        public static string Write(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), "accuinfo-test-" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(path, text);
            Environment.SetEnvironmentVariable("ACCUINFO_MACHINE", path);
            return path;
        }
    }
}
