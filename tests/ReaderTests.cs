/*
 * Checks BatteryReader and WmiFallback against the machine text handed to Machine.Write: each test
 * writes [system] and [battery] sections, reads, and compares the fields of the returned batteries
 * and power status. The readers take a problems list and append messages to it, so tests assert
 * both the results and that list. A field the source does not answer is expected to stay null.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace AccuInfo.Tests
{
    /// <summary>The battery interface and the WMI fallback, through the stand-ins, as MainForm and Program call them.</summary>
    public class ReaderTests
    {
        [Fact]
        public void ReadsEveryValueOfTwoBatteriesThroughTheIoctlInterface()
        {
            Machine.Write(Machine.System + Machine.First + Machine.Second);
            var problems = new List<string>();
            // An empty problems list afterwards means every slot was read.
            var found = BatteryReader.ReadAll(problems);

            Assert.Empty(problems);
            Assert.Equal(2, found.Count);
            var b = found[0];
            Assert.Equal(0, b.Index);
            Assert.Equal("Sanyo AB-1", b.Title);
            Assert.Equal("IOCTL (battery class driver)", b.Source);
            Assert.Equal(@"\\?\acpi#pnp0c0a#1#{72631e54-78a4-11d0-bcf7-00aa00b7b32a}", b.DevicePath);
            Assert.Equal(("Sanyo", "AB-1", "77", "77SanyoAB-1"), (b.Manufacturer, b.DeviceName, b.SerialNumber, b.UniqueId));
            Assert.Equal(("LION", "rechargeable"), (b.Chemistry, b.Technology));
            Assert.Equal(new DateTime(2020, 2, 29), b.ManufactureDate);
            Assert.Equal(new uint?[] { 50000, 40000, 20000, 2500, 500, 100 },
                new[] { b.DesignedCapacity, b.FullChargedCapacity, b.CurrentCapacity, b.DefaultAlert1, b.DefaultAlert2, b.CriticalBias });
            Assert.Equal(412, b.CycleCount);
            // The rate is negative together with the Discharging state asserted below; the
            // expected figures agree: 8880 mW is 8.88 W, and 8.88 W at 11.1 V is 0.8 A.
            Assert.Equal(-8880, b.RateMw);
            // The third argument is the number of decimal places compared, as these values are
            // doubles.
            Assert.Equal(11.1, b.Volts.Value, 3);
            Assert.Equal(8.88, b.Watts.Value, 3);
            Assert.Equal(0.8, b.Amps.Value, 3);
            Assert.Equal(34.95, b.TemperatureC.Value, 2);
            Assert.Equal(TimeSpan.FromSeconds(8100), b.TimeRemaining);
            Assert.Null(b.TimeToFull);
            // Charge is 20000 of the 40000 full-charge capacity, 50.0; health is 40000 of the
            // 50000 design capacity, 80.0, which this test expects as level 0 and the verdict
            // Good.
            Assert.Equal((50.0, 80.0, 0, "Good"), (b.ChargePercent, b.HealthPercent, b.HealthLevel, b.HealthVerdict));
            Assert.Equal("system battery, charge control, discharge control", b.CapabilitiesText);
            Assert.True(b.Discharging && !b.OnAc && !b.Charging && !b.Critical);
            Assert.Equal("Discharging", b.StateText);

            Assert.Equal((1, "Slice", 60.0), (found[1].Index, found[1].Title, found[1].ChargePercent));
            Assert.EndsWith("#2#{72631e54-78a4-11d0-bcf7-00aa00b7b32a}", found[1].DevicePath);
        }

        [Fact]
        public void APackThatAnswersSomeLevelsLeavesTheOthersNotReported()
        {
            // With only state and two capacities, charge still works out to 30000 of 60000, 50.0,
            // while health lacks a design capacity and stays null.
            Machine.Write(Machine.System + "[battery]\nstate = discharging\ncapacity = 30000\nfull_charged_capacity = 60000\n");
            var b = BatteryReader.ReadAll(new List<string>())[0];

            Assert.Equal(50.0, b.ChargePercent);
            Assert.Null(b.HealthPercent);
            Assert.Equal("unnamed battery", b.Title);
            Assert.Equal(new object[] { null, null, null, null, null, null },
                new object[] { b.Manufacturer, b.DeviceName, b.SerialNumber, b.UniqueId, b.Chemistry, b.ManufactureDate });
            Assert.Null(b.TemperatureC);
            Assert.Null(b.TimeRemaining);
            Assert.Null(b.CycleCount);
            Assert.Null(b.DesignedCapacity);
        }

        [Fact]
        public void UnknownRateAndVoltageStayNotReported()
        {
            // Without rate or voltage the derived watts, amps and time to full stay null rather
            // than zero.
            Machine.Write(Machine.System + "[battery]\nstate = online charging\ncapacity = 30000\nfull_charged_capacity = 60000\n");
            var b = BatteryReader.ReadAll(new List<string>())[0];

            Assert.Null(b.RateMw);
            Assert.Null(b.Volts);
            Assert.Null(b.Watts);
            Assert.Null(b.Amps);
            Assert.Null(b.TimeToFull);
        }

        [Fact]
        public void ASlotWithoutABatteryAddsOneProblemAndTheOthersAreRead()
        {
            // The first slot has no battery; the second is still read and keeps Index 1, so
            // indices are not renumbered after a skipped slot, while the problem message counts
            // slots from one.
            Machine.Write(Machine.System + "[battery]\npresent = 0\n" + Machine.First);
            var problems = new List<string>();
            var found = BatteryReader.ReadAll(problems);

            Assert.Single(problems);
            Assert.StartsWith("Battery 1 cannot be read: ", problems[0]);
            Assert.Equal((1, "Sanyo AB-1"), (found[0].Index, found[0].Title));
            Assert.Single(found);
        }

        [Fact]
        public void PowerStatusGivesSourceChargeTimeAndSaverOrNoBattery()
        {
            Machine.Write(Machine.System + Machine.First);
            var p = BatteryReader.ReadPowerStatus();
            Assert.Equal((false, false, false, true), (p.NoBattery, p.AcUnknown, p.OnAc, p.SaverOn));
            Assert.Equal(("battery", 40, TimeSpan.FromMinutes(90)), (p.SourceText, p.PercentCharge, p.Remaining));

            // With an empty [system] section the status reports no battery, an unknown source and
            // null charge and time, and ReadAll finds no batteries.
            Machine.Write("[system]\n");
            p = BatteryReader.ReadPowerStatus();
            Assert.Equal((true, true, "unknown"), (p.NoBattery, p.AcUnknown, p.SourceText));
            Assert.Null(p.PercentCharge);
            Assert.Null(p.Remaining);
            Assert.Empty(BatteryReader.ReadAll(new List<string>()));
        }

        [Fact]
        public void FallsBackToWmiWhenTheIoctlInterfaceIsSilent()
        {
            // With ioctl = 0 BatteryReader returns no batteries and adds no problem, the silent
            // case in which WmiFallback is read next.
            Machine.Write(Machine.System.Replace("[system]\n", "[system]\nioctl = 0\n") + Machine.First);
            var problems = new List<string>();
            Assert.Empty(BatteryReader.ReadAll(problems));

            var found = WmiFallback.ReadAll(problems);
            Assert.Empty(problems);
            var b = Assert.Single(found);
            Assert.Equal("WMI (root\\WMI)", b.Source);
            Assert.Equal(("Sanyo AB-1", "77", "77SanyoAB-1", "LION", "rechargeable"),
                (b.Title, b.SerialNumber, b.UniqueId, b.Chemistry, b.Technology));
            Assert.Equal(new DateTime(2020, 2, 29), b.ManufactureDate);
            Assert.Equal((50.0, 80.0, 412, -8880), (b.ChargePercent, b.HealthPercent, b.CycleCount, b.RateMw));
            Assert.Equal(new uint?[] { 2500, 500, 100 }, new[] { b.DefaultAlert1, b.DefaultAlert2, b.CriticalBias });
            Assert.Equal(11.1, b.Volts.Value, 3);
            Assert.Equal(34.95, b.TemperatureC.Value, 2);
            Assert.Equal(TimeSpan.FromSeconds(8100), b.TimeRemaining);
            Assert.Equal(BatteryInfo.SystemBattery | 3, b.Capabilities);
            Assert.Equal("Discharging", b.StateText);
            // WMI gives no device path, so it is the empty string rather than null.
            Assert.Equal("", b.DevicePath);
        }

        [Fact]
        public void AWmiClassThatAnswersNothingLeavesItsValuesNotReported()
        {
            // Only state and current capacity are given; the fields nothing answers stay null and
            // no problem is added.
            Machine.Write("[system]\nioctl = 0\n[battery]\nstate = online\ncapacity = 100\n");
            var problems = new List<string>();
            var b = Assert.Single(WmiFallback.ReadAll(problems));

            Assert.Empty(problems);
            Assert.Equal((100u, "On AC, not charging"), (b.CurrentCapacity.Value, b.StateText));
            Assert.Equal(new object[] { null, null, null, null, null, null, null, null },
                new object[] { b.DesignedCapacity, b.FullChargedCapacity, b.Manufacturer, b.Technology, b.CycleCount,
                               b.TemperatureC, b.TimeRemaining, b.RateMw });
        }

        [Fact]
        public void SystemFactsComeFromWmiOrStayEmpty()
        {
            Machine.Write(Machine.System);
            // SystemFacts returns five strings; with an empty [system] section each is an empty
            // string, not null.
            Assert.Equal(("ACME", "Book 14", "B1.07", "SYS-9", "Laptop"), WmiFallback.SystemFacts());

            Machine.Write("[system]\n");
            Assert.Equal(("", "", "", "", ""), WmiFallback.SystemFacts());
        }
    }
}
