using System;
using System.Collections.Generic;

namespace AccuInfo
{
    /// <summary>
    /// Everything one battery reported in one read, in the battery driver's own units (mWh, or
    /// relative units when the pack says so), and the rules that turn it into charge, health,
    /// verdict and state. A value the pack did not answer stays null: "not reported".
    /// </summary>
    public sealed class BatteryInfo
    {
        // BATTERY_STATUS.PowerState flags
        public const uint PowerOnLine = 0x1, PowerDischarging = 0x2, PowerCharging = 0x4, PowerCritical = 0x8;

        // BATTERY_INFORMATION.Capabilities flags
        public const uint SystemBattery = 0x80000000, CapacityRelative = 0x40000000, IsShortTerm = 0x20000000,
                          SetChargeSupported = 0x1, SetDischargeSupported = 0x2;

        public int Index;                           // 0-based slot
        public string Source = "";                  // how it was read: IOCTL or WMI
        public string DevicePath = "";
        public string Manufacturer, DeviceName, SerialNumber, UniqueId, Chemistry, Technology;
        public uint Capabilities;
        public uint PowerState;
        public uint? DesignedCapacity, FullChargedCapacity, CurrentCapacity, DefaultAlert1, DefaultAlert2, CriticalBias;
        public int? CycleCount;
        public int? RateMw;                         // below 0 out, above 0 in
        public double? Volts, TemperatureC;
        public TimeSpan? TimeRemaining;
        public DateTime? ManufactureDate;

        /// <summary>History of this battery's slot, kept across reads.</summary>
        public List<BatterySample> Samples = new List<BatterySample>();

        public string Title
        {
            get
            {
                string name = (Manufacturer + " " + DeviceName).Trim();
                return name.Length > 0 ? name : "unnamed battery";
            }
        }

        public bool RelativeCapacity => (Capabilities & CapacityRelative) != 0;
        public bool OnAc => (PowerState & PowerOnLine) != 0;
        public bool Charging => (PowerState & PowerCharging) != 0;
        public bool Discharging => (PowerState & PowerDischarging) != 0;
        public bool Critical => (PowerState & PowerCritical) != 0;

        public string StateText =>
            Critical ? "Critical" : Charging ? "Charging" : Discharging ? "Discharging" : OnAc ? "On AC, not charging" : "Idle";

        /// <summary>Current capacity as a share of the full charge capacity, at most 100.</summary>
        public double? ChargePercent =>
            CurrentCapacity.HasValue && FullChargedCapacity > 0
                ? Math.Min(100, 100.0 * CurrentCapacity.Value / FullChargedCapacity.Value) : (double?)null;

        /// <summary>Full charge capacity as a share of the design capacity.</summary>
        public double? HealthPercent =>
            FullChargedCapacity.HasValue && DesignedCapacity > 0
                ? 100.0 * FullChargedCapacity.Value / DesignedCapacity.Value : (double?)null;

        /// <summary>0 good (80 % and up), 1 worn (60 % and up), 2 bad; 0 when health is unknown.</summary>
        public int HealthLevel => HealthPercent is double h ? (h >= 80 ? 0 : h >= 60 ? 1 : 2) : 0;

        public string HealthVerdict => HealthPercent.HasValue ? new[] { "Good", "Worn", "Poor" }[HealthLevel] : "Unknown";

        /// <summary>Size of the rate in W; none when the pack reports relative units per hour.</summary>
        public double? Watts => RateMw.HasValue && !RelativeCapacity ? Math.Abs(RateMw.Value) / 1000.0 : (double?)null;

        /// <summary>Computed from power and voltage.</summary>
        public double? Amps => Watts.HasValue && Volts > 0 ? Watts / Volts : null;

        /// <summary>Missing capacity over the charge rate, while charging.</summary>
        public TimeSpan? TimeToFull =>
            Charging && RateMw > 0 && FullChargedCapacity.HasValue && CurrentCapacity.HasValue
                ? TimeSpan.FromHours(Math.Max(0, (double)FullChargedCapacity.Value - CurrentCapacity.Value) / RateMw.Value)
                : (TimeSpan?)null;

        public string CapabilitiesText
        {
            get
            {
                var parts = new List<string>();
                if ((Capabilities & SystemBattery) != 0) parts.Add("system battery");
                if (RelativeCapacity) parts.Add("relative capacity");
                if ((Capabilities & IsShortTerm) != 0) parts.Add("short term");
                if ((Capabilities & SetChargeSupported) != 0) parts.Add("charge control");
                if ((Capabilities & SetDischargeSupported) != 0) parts.Add("discharge control");
                return parts.Count > 0 ? string.Join(", ", parts) : "none reported";
            }
        }
    }

    /// <summary>One point of a battery's history: seconds since the start, charge %, W, V.</summary>
    public readonly record struct BatterySample(double T, double Percent, double Watts, double Volts, bool Charging);

    /// <summary>The system's own view of its power, from GetSystemPowerStatus.</summary>
    public sealed class PowerStatus
    {
        public bool NoBattery, AcUnknown, OnAc, SaverOn;
        public int? PercentCharge;
        public TimeSpan? Remaining;

        public string SourceText => AcUnknown ? "unknown" : OnAc ? "AC adapter" : "battery";
    }
}
