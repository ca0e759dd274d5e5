/*
 * Holds everything one report is built from: timestamps, batteries, power status, timed events and
 * system identity strings. The strings default to empty, so they are not null if never set.
 */
using System;
using System.Collections.Generic;

namespace AccuInfo
{
    public sealed class ReportData
    {
        public DateTime Started;
        public DateTime Generated;
        public double MonitorSeconds;
        public List<BatteryInfo> Batteries = new List<BatteryInfo>();
        public PowerStatus Power;
        public List<(DateTime When, string Text)> Events = new List<(DateTime, string)>();
        public string Vendor = "", Model = "", Bios = "", SystemSerial = "", Chassis = "";
    }
}
