using System;
using Xunit;

namespace AccuInfo.Tests
{
    /// <summary>The battery rules (J12) that every view of a battery rests on.</summary>
    public class BatteryInfoTests
    {
        [Fact]
        public void ChargeAndHealthAreSharesOfFullAndDesignCapacity()
        {
            // 45000 over 44000 would be above 100 %, so charge is capped at full. Health is 44000
            // / 40000 = 110 % and is not capped.
            var b = new BatteryInfo { DesignedCapacity = 40000, FullChargedCapacity = 44000, CurrentCapacity = 45000 };
            Assert.Equal(100.0, b.ChargePercent);          // a gauge past full reads full
            Assert.Equal(110.0, b.HealthPercent);          // a new pack may hold more than its design

            // Without the capacities neither share can be formed. Health then falls to level 0
            // with the verdict Unknown.
            b.DesignedCapacity = null;
            b.FullChargedCapacity = null;
            Assert.Null(b.ChargePercent);
            Assert.Null(b.HealthPercent);
            Assert.Equal((0, "Unknown"), (b.HealthLevel, b.HealthVerdict));
        }

        /// <summary>
        /// The cases sit on the edges: 80 % is still Good, 60 % is still Worn, and 59.999 % is
        /// already Poor.
        /// </summary>
        [Theory]
        [InlineData(80000u, 0, "Good")]
        [InlineData(60000u, 1, "Worn")]
        [InlineData(59999u, 2, "Poor")]
        public void HealthGivesTheVerdictAndItsLevel(uint full, int level, string verdict)
        {
            var b = new BatteryInfo { DesignedCapacity = 100000, FullChargedCapacity = full };
            Assert.Equal((level, verdict), (b.HealthLevel, b.HealthVerdict));
        }

        [Fact]
        public void TheCriticalFlagNamesTheState()
        {
            // When both flags are set, the state text names Critical rather than discharging.
            var b = new BatteryInfo { PowerState = BatteryInfo.PowerDischarging | BatteryInfo.PowerCritical };
            Assert.True(b.Critical && b.Discharging);
            Assert.Equal("Critical", b.StateText);

            b.PowerState = BatteryInfo.PowerOnLine;
            Assert.False(b.Critical);
            Assert.Equal("On AC, not charging", b.StateText);
        }

        [Fact]
        public void TimeToFullIsTheMissingCapacityOverTheRateWhileCharging()
        {
            // (50000 - 40000) mWh at 20000 mW is half an hour.
            var b = new BatteryInfo
            {
                PowerState = BatteryInfo.PowerOnLine | BatteryInfo.PowerCharging,
                FullChargedCapacity = 50000, CurrentCapacity = 40000, RateMw = 20000
            };
            Assert.Equal(TimeSpan.FromMinutes(30), b.TimeToFull);

            // While discharging there is no time to full, whatever the rate.
            b.PowerState = BatteryInfo.PowerDischarging;
            b.RateMw = -20000;
            Assert.Null(b.TimeToFull);
        }

        [Fact]
        public void RelativeCapacityKeepsItsRatiosButHasNoWatts()
        {
            var b = new BatteryInfo
            {
                Capabilities = BatteryInfo.CapacityRelative, PowerState = BatteryInfo.PowerCharging,
                DesignedCapacity = 100, FullChargedCapacity = 90, CurrentCapacity = 45, RateMw = 30, Volts = 12
            };
            // Relative units still divide: 45 / 90 = 50 % charge, 90 / 100 = 90 % health, and (90
            // - 45) / 30 = 1.5 h to full. Watts and amps need real units, so they stay null.
            Assert.True(b.RelativeCapacity);
            Assert.Equal((50.0, 90.0), (b.ChargePercent, b.HealthPercent));
            Assert.Equal(TimeSpan.FromMinutes(90), b.TimeToFull);
            Assert.Null(b.Watts);
            Assert.Null(b.Amps);
            Assert.Equal("relative capacity", b.CapabilitiesText);
        }
    }
}
