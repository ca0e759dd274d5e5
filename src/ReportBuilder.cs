/*
 * Turns a ReportData snapshot into one self-contained HTML page, written into a single
 * StringBuilder. Build writes the head with the inline style sheet, then a header. For each
 * battery it writes a verdict, stat tiles, a details table and SVG charts, or a notice when no
 * battery is present. It ends with the log, the system table and the footer. While battery
 * sections are written, AppendCharts adds each chart's buckets to a shared list, and Build
 * serializes that list as a CHARTS object just ahead of the script that reads it for hover
 * readouts. The C# geometry constants and the padL and plotW numbers in the script describe the
 * same 1000x300 viewBox and must stay equal.
 */
using System;

namespace AccuInfo
{
    /// <summary>
    /// Stateless apart from the three public values below, so Build can be called repeatedly; each
    /// call starts from an empty builder and chart list.
    /// </summary>
    internal static class ReportBuilder
    {
        public static string AppVersion = "v.1.0.0";
        public static string AppCopyright = "(C) SOLTAVEX.NET";
        public const  string AppSite = "soltavex.example";

        // Style sheet. Hand-written because the report must open from its file alone,
        // with nothing to download and no CDN that may not be reachable. Semantic
        // colour is used only where it carries meaning.
        const string Css =
@":root {
  color-scheme: light;
  --plane: #f9f9f7;
  --surface: #fcfcfb;
  --ink: #0b0b0b;
  --ink-2: #52514e;
  --muted: #898781;
  --grid: #e1e0d9;
  --axis: #c3c2b7;
  --border: rgba(11,11,11,0.10);
  --series: #2a78d6;
  --good: #0ca30c;
  --warning: #fab219;
  --critical: #d03b3b;
}
@media (prefers-color-scheme: dark) {
  :root {
    color-scheme: dark;
    --plane: #0d0d0d;
    --surface: #1a1a19;
    --ink: #ffffff;
    --ink-2: #c3c2b7;
    --muted: #898781;
    --grid: #2c2c2a;
    --axis: #383835;
    --border: rgba(255,255,255,0.10);
    --series: #3987e5;
  }
}
* { box-sizing: border-box; }
body {
  margin: 0;
  background: var(--plane);
  color: var(--ink);
  font: 14px/1.5 system-ui, -apple-system, ""Segoe UI"", sans-serif;
}
.wrap { max-width: 1120px; margin: 0 auto; padding: 32px 20px 48px; }
h1 { font-size: 24px; font-weight: 600; margin: 0 0 4px; letter-spacing: -0.01em; }
h2 { font-size: 15px; font-weight: 600; margin: 0; }
h3 { font-size: 13px; font-weight: 600; margin: 22px 0 8px; color: var(--ink-2); }
.bhead { font-size: 18px; margin: 28px 0 12px; }
.sub { margin: 0; color: var(--ink-2); font-size: 13px; }
.head { margin-bottom: 20px; }

.verdict {
  display: flex; align-items: flex-start; gap: 12px;
  padding: 14px 16px; margin-bottom: 20px;
  background: var(--surface); border: 1px solid var(--border); border-radius: 10px;
  border-left: 4px solid var(--muted);
}
.verdict.good { border-left-color: var(--good); }
.verdict.warn { border-left-color: var(--warning); }
.verdict.bad  { border-left-color: var(--critical); }
.vicon {
  flex: none; width: 22px; height: 22px; border-radius: 50%;
  display: grid; place-items: center; font-size: 13px; font-weight: 700; color: #fff;
  background: var(--muted);
}
.verdict.good .vicon { background: var(--good); }
.verdict.warn .vicon { background: var(--warning); color: #3a2a00; }
.verdict.bad  .vicon { background: var(--critical); }
.vdetail { display: block; color: var(--ink-2); font-size: 13px; margin-top: 2px; }

.stats {
  display: grid; gap: 10px; margin-bottom: 20px;
  grid-template-columns: repeat(auto-fit, minmax(132px, 1fr));
}
.tile {
  background: var(--surface); border: 1px solid var(--border);
  border-radius: 10px; padding: 12px 14px;
}
.tlabel { color: var(--muted); font-size: 11px; text-transform: uppercase; letter-spacing: 0.04em; }
.tvalue { font-size: 22px; font-weight: 600; margin-top: 2px; white-space: nowrap; }
.tvalue.alarm { color: var(--critical); }
.tunit { font-size: 12px; font-weight: 400; color: var(--muted); margin-left: 4px; }

.card {
  background: var(--surface); border: 1px solid var(--border);
  border-radius: 10px; padding: 16px 18px; margin-bottom: 16px;
}
.chead { margin-bottom: 6px; }
.plot { position: relative; }
.plot svg { display: block; width: 100%; height: auto; overflow: visible; }
.grid { stroke: var(--grid); stroke-width: 1; vector-effect: non-scaling-stroke; }
.axis { stroke: var(--axis); stroke-width: 1; vector-effect: non-scaling-stroke; }
.tick { fill: var(--muted); font-size: 11px; font-variant-numeric: tabular-nums;
        font-family: system-ui, -apple-system, ""Segoe UI"", sans-serif; }
.area { fill: var(--series); fill-opacity: 0.10; }
.line { fill: none; stroke: var(--series); stroke-width: 2; stroke-linejoin: round;
        stroke-linecap: round; vector-effect: non-scaling-stroke; }
.dot { fill: var(--series); stroke: var(--surface); stroke-width: 2; }
.endlabel { fill: var(--ink); font-size: 12px; font-weight: 600;
            font-family: system-ui, -apple-system, ""Segoe UI"", sans-serif; }
.cross { stroke: var(--axis); stroke-width: 1; vector-effect: non-scaling-stroke; }

.cfoot { margin: 10px 0 0; color: var(--ink-2); font-size: 12px; }
.key { display: inline-block; width: 10px; height: 10px; border-radius: 2px;
       margin: 0 6px 0 16px; vertical-align: -1px; }
.cfoot .key:first-child { margin-left: 0; }
.key.ser { background: var(--series); }
.key.band { background: var(--series); opacity: 0.25; }

.tip {
  position: absolute; pointer-events: none; z-index: 2;
  background: var(--surface); border: 1px solid var(--border); border-radius: 8px;
  padding: 8px 10px; font-size: 12px; line-height: 1.45; white-space: nowrap;
  box-shadow: 0 6px 20px rgba(0,0,0,0.12); transform: translate(-50%, -100%);
}
.tip b { font-weight: 600; }
.tip .tt { color: var(--muted); }

table { border-collapse: collapse; width: 100%; font-size: 13px; }
.grid th, .grid td { text-align: left; padding: 6px 10px; border-bottom: 1px solid var(--grid); }
.grid thead th { color: var(--muted); font-weight: 600; font-size: 11px;
                 text-transform: uppercase; letter-spacing: 0.04em; }
.grid tbody tr:last-child td { border-bottom: none; }
.num { font-variant-numeric: tabular-nums; }
.rbad td { color: var(--critical); }
.kv th { text-align: left; padding: 6px 16px 6px 0; color: var(--muted); font-weight: 400; width: 210px; }
.kv td { padding: 6px 0; }
details summary { cursor: pointer; color: var(--ink-2); font-weight: 600; margin-bottom: 10px; }
details[open] summary { margin-bottom: 14px; }

.foot {
  display: flex; flex-wrap: wrap; gap: 6px 24px; justify-content: space-between;
  color: var(--muted); font-size: 12px; padding-top: 8px;
}
.foot a { color: var(--ink-2); text-decoration: none; border-bottom: 1px solid var(--border); }
.foot a:hover { color: var(--ink); border-bottom-color: currentColor; }
@media print {
  body { background: #fff; }
  .card, .tile, .verdict { break-inside: avoid; }
  details { display: block; }
}";

        // One script for every chart. Each plot names its bucketed data in
        // data-chart; this draws a hover line and a readout for the nearest
        // point. <details> already toggles without it, so only the charts need
        // JavaScript, and nothing here is required to read the report.
        const string Script =
@"document.querySelectorAll('.plot').forEach(function (plot) {
  var data = CHARTS[plot.dataset.chart];
  if (!data || data.length < 2) return;

  var svg = plot.querySelector('svg');
  var tip = plot.querySelector('.tip');
  var cross = plot.querySelector('.cross');
  var unit = plot.dataset.unit;
  var dur = parseFloat(plot.dataset.dur) || 1;
  var padL = 58, plotW = 926;

  function fmt(v) { return v >= 100 ? v.toFixed(0) : v >= 10 ? v.toFixed(1) : v.toFixed(2); }

  function time(s) {
    s = Math.max(0, Math.round(s));
    var h = Math.floor(s / 3600), m = Math.floor((s % 3600) / 60), x = s % 60;
    var mm = h ? String(m).padStart(2, '0') : String(m);
    return (h ? h + ':' : '') + mm + ':' + String(x).padStart(2, '0');
  }

  plot.addEventListener('pointermove', function (e) {
    var box = svg.getBoundingClientRect();
    var ux = (e.clientX - box.left) / box.width * 1000;
    var t = (ux - padL) / plotW * dur;

    var best = 0, bestD = Infinity;
    for (var i = 0; i < data.length; i++) {
      var d = Math.abs(data[i][0] - t);
      if (d < bestD) { bestD = d; best = i; }
    }

    var p = data[best];
    var px = padL + Math.min(1, Math.max(0, p[0] / dur)) * plotW;
    cross.setAttribute('x1', px);
    cross.setAttribute('x2', px);
    cross.style.display = '';

    tip.innerHTML = '<span class=""tt"">' + time(p[0]) + '</span><br><b>' + fmt(p[2]) + ' ' + unit +
                    '</b> avg<br><span class=""tt"">' + fmt(p[1]) + ' &ndash; ' + fmt(p[3]) + ' ' + unit + '</span>';
    tip.hidden = false;
    tip.style.left = Math.min(box.width - 10, Math.max(10, px / 1000 * box.width)) + 'px';
    tip.style.top = (e.clientY - box.top - 14) + 'px';
  });

  plot.addEventListener('pointerleave', function () {
    tip.hidden = true;
    cross.style.display = 'none';
  });
});";

        /// <summary>
        /// The order of steps matters. The battery sections fill the charts list, and only after
        /// all of them are written can BuildChartJson emit CHARTS. CHARTS is placed before Script
        /// inside the same script element, so the constant exists when the forEach over .plot
        /// elements runs. The script sits after &lt;/main&gt;, so every plot is already parsed when
        /// it runs.
        /// </summary>
        public static string Build(ReportData d)
        {
            // The 256 KB starting capacity only avoids repeated growth for reports with long
            // sample histories; the builder still grows past it if needed.
            var html = new System.Text.StringBuilder(256 * 1024);
            // Shared with AppendBattery and AppendCharts, which append one (id, buckets) pair per
            // drawn chart; the same bucket lists are drawn as SVG and serialized as hover data.
            var charts = new System.Collections.Generic.List<(string Id, System.Collections.Generic.List<Bucket> Data)>();

            html.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
            html.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            // The title is escaped because vendor, model and machine name come from the system;
            // the invariant culture keeps the timestamp in the same digits and separators on every
            // locale.
            html.Append("<title>AccuInfo battery report - ").Append(Esc(MachineTitle(d)))
                .Append(" - ").Append(d.Generated.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture))
                .Append("</title>\n");
            html.Append("<style>\n").Append(Css).Append("\n</style>\n</head>\n<body>\n<main class=\"wrap\">\n");

            AppendHeader(html, d);

            // With no batteries there are no chart entries, so CHARTS is written as an empty
            // object and the script returns early for every plot because none exist.
            if (d.Batteries.Count == 0)
            {
                AppendNoBattery(html, d);
            }
            else
            {
                // The loop index is passed down so each battery gets distinct chart ids such as
                // b0chg and b1chg.
                for (int i = 0; i < d.Batteries.Count; i++)
                {
                    AppendBattery(html, d, d.Batteries[i], i, charts);
                }
            }

            AppendEvents(html, d);
            AppendSystem(html, d);
            AppendFooter(html, d);

            // BuildChartJson returns a statement ending in ";" and a newline separates it from the
            // script body.
            html.Append("</main>\n<script>\n").Append(BuildChartJson(charts)).Append('\n')
                .Append(Script).Append("\n</script>\n</body>\n</html>\n");
            return html.ToString();
        }

        /// <summary>
        /// Joins vendor and model and trims, so a missing vendor or model leaves no stray space,
        /// for example "" and "X1" give "X1". When both are empty, the machine name is used
        /// instead.
        /// </summary>
        static string MachineTitle(ReportData d)
        {
            string title = (d.Vendor + " " + d.Model).Trim();
            return title.Length > 0 ? title : Environment.MachineName;
        }

        static void AppendHeader(System.Text.StringBuilder sb, ReportData d)
        {
            // The subtitle joins model, optional chassis, machine name and generation time with
            // middle dots; the chassis part is skipped when it is an empty string.
            sb.Append("<header class=\"head\">\n  <h1>Battery report</h1>\n  <p class=\"sub\">");
            sb.Append(Esc(MachineTitle(d)));
            if (d.Chassis.Length > 0) sb.Append(" &middot; ").Append(Esc(d.Chassis));
            sb.Append(" &middot; ").Append(Esc(Environment.MachineName));
            // "d MMM yyyy" with the invariant culture always gives English month abbreviations,
            // for example "5 Mar 2024, 14:07:09".
            sb.Append(" &middot; ").Append(d.Generated.ToString("d MMM yyyy, HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append("</p>\n</header>\n");
        }

        static void AppendNoBattery(System.Text.StringBuilder sb, ReportData d)
        {
            // Uses the warn style, so the notice gets the amber border and icon from the style
            // sheet.
            sb.Append("<section class=\"verdict warn\">\n  <span class=\"vicon\">!</span>\n");
            sb.Append("  <div><strong>No battery detected</strong>");
            sb.Append("<span class=\"vdetail\">Windows reports no battery device on this machine");
            // The power-source clause appears only when power status was read and the AC state is
            // known; otherwise the sentence goes straight to the list of likely causes.
            if (d.Power != null && !d.Power.AcUnknown)
                sb.Append(" &middot; running on ").Append(d.Power.OnAc ? "the AC adapter" : "battery power");
            sb.Append(". A desktop, a machine with the pack removed, or a driver that hides it.");
            sb.Append("</span></div>\n</section>\n");
        }

        static void AppendBattery(System.Text.StringBuilder sb, ReportData d, BatteryInfo b, int index,
            System.Collections.Generic.List<(string Id, System.Collections.Generic.List<Bucket> Data)> charts)
        {
            // The numbered heading appears only with more than one battery; a single battery's
            // verdict follows the page header directly.
            if (d.Batteries.Count > 1)
                sb.Append("<h2 class=\"bhead\">Battery ").Append(index + 1)
                    .Append(" &ndash; ").Append(Esc(b.Title)).Append("</h2>\n");

            // The four sections are appended in reading order: the verdict sentence, the tiles,
            // the full table, then the charts if there are enough samples.
            AppendVerdict(sb, b);
            AppendTiles(sb, b);
            AppendDetails(sb, b);
            AppendCharts(sb, d, b, index, charts);
        }

        // The sentence a technician reads first.
        static void AppendVerdict(System.Text.StringBuilder sb, BatteryInfo b)
        {
            // A null health means no percentage can be computed. In that case the warn style and a
            // "?" glyph are used whatever HealthLevel holds.
            double? health = b.HealthPercent;
            // HealthLevel 0 maps to good, 1 to warn, and any other value to bad; the glyph below
            // follows the same mapping with a check mark, "!" or a cross.
            string css = health == null ? "warn" : (b.HealthLevel == 0 ? "good" : (b.HealthLevel == 1 ? "warn" : "bad"));
            string glyph = health == null ? "?" : (b.HealthLevel == 0 ? "&#10003;" : (b.HealthLevel == 1 ? "!" : "&#10007;"));

            // The headline is appended without Esc because it carries the &ndash; entity; Num
            // formats health with one decimal, for example 83.4.
            string headline = health == null
                ? "Health cannot be determined"
                : b.HealthVerdict + " &ndash; " + Num(health.Value, "0.0") + " % of the design capacity";

            // The detail parts are collected in a list and joined at the end, so any part that is
            // absent leaves no empty separator.
            var detail = new System.Collections.Generic.List<string> { b.Title };
            // The watt-hour comparison appears only when capacities are absolute. Stored values
            // are mWh, so 41200 and 50000 read "holds 41.20 Wh of the original 50.00 Wh".
            if (health == null) detail.Add("the pack does not report both design and full charge capacity");
            else if (!b.RelativeCapacity)
                detail.Add("holds " + Num(b.FullChargedCapacity.Value / 1000.0, "0.00") + " Wh of the original " +
                    Num(b.DesignedCapacity.Value / 1000.0, "0.00") + " Wh");
            // The pattern "is > 0" skips both a null count and zero cycles.
            if (b.CycleCount is > 0) detail.Add(b.CycleCount + " charge cycles");
            if (b.HealthLevel == 2) detail.Add("replacement recommended");

            // The parts are joined with " | " and escaped before that separator is replaced by the
            // &middot; entity. Replacing first would let Esc turn the entity's "&" into "&amp;".
            sb.Append("<section class=\"verdict ").Append(css).Append("\">\n  <span class=\"vicon\">")
              .Append(glyph).Append("</span>\n  <div><strong>").Append(headline).Append("</strong>")
              .Append("<span class=\"vdetail\">").Append(Esc(string.Join(" | ", detail))
                  .Replace(" | ", " &middot; ")).Append("</span></div>\n</section>\n");
        }

        static void AppendTiles(System.Text.StringBuilder sb, BatteryInfo b)
        {
            sb.Append("<section class=\"stats\">\n");
            // Tile writes its value as raw HTML, so missing numbers use the &ndash; entity. The
            // health tile turns red only at HealthLevel 2.
            Tile(sb, "Health", (b.HealthPercent == null ? "&ndash;" : Num(b.HealthPercent.Value, "0.0")), "%",
                b.HealthLevel == 2);
            Tile(sb, "Charge", (b.ChargePercent == null ? "&ndash;" : Num(b.ChargePercent.Value, "0.0")), "%");
            // State is flagged red when the pack reports a critical condition.
            Tile(sb, "State", b.StateText, "", b.Critical);
            // Relative-capacity packs report unitless numbers, so the three capacity tiles drop
            // the Wh unit.
            string unit = b.RelativeCapacity ? "" : "Wh";
            Tile(sb, "Design", ShortCap(b.DesignedCapacity, b), unit);
            Tile(sb, "Full charge", ShortCap(b.FullChargedCapacity, b), unit);
            Tile(sb, "Now", ShortCap(b.CurrentCapacity, b), unit);
            Tile(sb, "Voltage", (b.Volts == null ? "&ndash;" : Num(b.Volts.Value, "0.00")), "V");
            Tile(sb, "Power", (b.Watts == null ? "&ndash;" : Num(b.Watts.Value, "0.00")), "W");
            Tile(sb, "Cycles", (b.CycleCount?.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? "&ndash;", "");
            // The temperature tile appears only when the pack reports one, and turns red above 50
            // °C.
            if (b.TemperatureC is double t) Tile(sb, "Temperature", Num(t, "0.0"), "&deg;C", t > 50);
            string etaLabel = b.Charging ? "To full" : "Remaining";
            // TimeRemaining is preferred when present; the label is chosen separately from the
            // charging flag.
            TimeSpan? eta = b.TimeRemaining ?? b.TimeToFull;
            string etaValue = eta != null ? Hm(eta.Value) : "";
            // With neither estimate available, etaValue stays empty and no tile is written.
            if (etaValue.Length > 0) Tile(sb, etaLabel, etaValue, "");
            sb.Append("</section>\n");
        }

        /// <summary>
        /// Label, value and unit are appended unescaped; callers pass literals, formatted numbers
        /// or entities such as &amp;deg;.
        /// </summary>
        static void Tile(System.Text.StringBuilder sb, string label, string value, string unit, bool alarm = false)
        {
            sb.Append("  <div class=\"tile\"><div class=\"tlabel\">").Append(label)
              .Append("</div><div class=\"tvalue").Append(alarm ? " alarm" : "").Append("\">").Append(value);
            if (unit.Length > 0) sb.Append("<span class=\"tunit\">").Append(unit).Append("</span>");
            sb.Append("</div></div>\n");
        }

        /// <summary>
        /// Every row except Temperature goes through Kv and is escaped. Absent values get a
        /// readable placeholder, so the table always has the same rows.
        /// </summary>
        static void AppendDetails(System.Text.StringBuilder sb, BatteryInfo b)
        {
            sb.Append("<section class=\"card\">\n  <h2>Battery details</h2>\n  <table class=\"kv\">\n");
            Kv(sb, "Manufacturer", b.Manufacturer ?? "not reported");
            Kv(sb, "Device name", b.DeviceName ?? "not reported");
            Kv(sb, "Serial number", b.SerialNumber ?? "not reported");
            Kv(sb, "Unique ID", b.UniqueId ?? "not reported");
            // The manufacture date uses the invariant culture, for example "5 Mar 2021".
            Kv(sb, "Manufacture date", b.ManufactureDate?.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "not reported");
            Kv(sb, "Chemistry", b.Chemistry ?? "not reported");
            Kv(sb, "Technology", b.Technology ?? "not reported");
            Kv(sb, "Design capacity", Wh(b.DesignedCapacity, b));
            Kv(sb, "Full charge capacity", Wh(b.FullChargedCapacity, b));
            Kv(sb, "Current capacity", Wh(b.CurrentCapacity, b));
            // Health is shown with its verdict in lower case, for example "83.4 %  (good)" when
            // HealthVerdict is "Good".
            Kv(sb, "Health", b.HealthPercent == null ? "cannot be computed"
                : Num(b.HealthPercent.Value, "0.0") + " %  (" + b.HealthVerdict.ToLowerInvariant() + ")");
            Kv(sb, "Charge", b.ChargePercent == null ? "not reported" : Num(b.ChargePercent.Value, "0.0") + " %");
            Kv(sb, "Charge cycles", (b.CycleCount?.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? "not reported by this pack");
            Kv(sb, "State", b.StateText);
            Kv(sb, "Power source", b.OnAc ? "AC adapter" : "battery");
            Kv(sb, "Voltage", b.Volts == null ? "not reported" : Num(b.Volts.Value, "0.000") + " V");
            // The sign of the rate gives the direction, and the magnitude is converted from mW to
            // W. For example, -12500 gives "12.50 W (discharging)", and 0 gives "0.00 W (idle)".
            Kv(sb, "Rate", b.RateMw == null ? "not reported"
                : Num(Math.Abs(b.RateMw.Value) / 1000.0, "0.00") + " W " +
                  (b.RateMw.Value < 0 ? "(discharging)" : (b.RateMw.Value > 0 ? "(charging)" : "(idle)")));
            Kv(sb, "Current", b.Amps == null ? "not reported" : Num(b.Amps.Value, "0.000") + " A  (computed from power and voltage)");
            // KvRaw is used because the value contains the &deg; entity, which Kv would escape
            // into visible text.
            KvRaw(sb, "Temperature", (b.TemperatureC == null ? "not reported by this pack"
                : Num(b.TemperatureC.Value, "0.0") + " &deg;C"));
            // The discharge estimate wins over time-to-full; the latter is marked "to full" so the
            // two cannot be confused.
            Kv(sb, "Time remaining", b.TimeRemaining is TimeSpan r ? Hm(r) :
                (b.TimeToFull is TimeSpan f ? Hm(f) + " to full" : "not available"));
            Kv(sb, "Low battery alert", Wh(b.DefaultAlert1, b));
            Kv(sb, "Critical alert", Wh(b.DefaultAlert2, b));
            Kv(sb, "Critical bias", Wh(b.CriticalBias, b));
            Kv(sb, "Capabilities", b.CapabilitiesText);
            Kv(sb, "Data source", b.Source);
            Kv(sb, "Device path", b.DevicePath.Length > 0 ? b.DevicePath : "not reported");
            sb.Append("  </table>\n</section>\n");
        }

        /// <summary>
        /// Escapes both cells, so values read from hardware cannot inject markup into the table.
        /// </summary>
        static void Kv(System.Text.StringBuilder sb, string k, string v)
        {
            sb.Append("    <tr><th>").Append(Esc(k)).Append("</th><td>").Append(Esc(v)).Append("</td></tr>\n");
        }

        /// <summary>
        /// The value cell is appended as given, so callers must pass text that is already valid
        /// HTML.
        /// </summary>
        static void KvRaw(System.Text.StringBuilder sb, string k, string v)
        {
            sb.Append("    <tr><th>").Append(Esc(k)).Append("</th><td>").Append(v).Append("</td></tr>\n");
        }

        // One card per chart, each its own inline SVG. The samples are bucketed once
        // per series and the same buckets drive both the drawing and the hover data,
        // so the two cannot disagree.
        static void AppendCharts(System.Text.StringBuilder sb, ReportData d, BatteryInfo b, int index,
            System.Collections.Generic.List<(string Id, System.Collections.Generic.List<Bucket> Data)> charts)
        {
            // A line needs at least two points, and the script ignores series shorter than two, so
            // a battery with fewer samples gets no chart cards.
            if (b.Samples.Count < 2) return;
            // Sample times are seconds from the start of monitoring, and the last one sets the x
            // range. The floor of 1 keeps X and the script's p[0] / dur from dividing by zero when
            // every sample has T = 0.
            double duration = Math.Max(1, b.Samples[b.Samples.Count - 1].T);

            // The charge chart uses a fixed maximum of 100, so its axis always reads 0 to 100 %.
            var buckets = Aggregate(b.Samples, s => s.Percent);
            string id = "b" + index + "chg";
            charts.Add((id, buckets));
            AppendChartCard(sb, id, "Charge over time", b.Title, "%", buckets, duration, "0.0", 100);

            // The power chart is drawn only when some sample has a positive rate.
            if (b.Samples.Exists(s => s.Watts > 0))
            {
                var pb = Aggregate(b.Samples, s => s.Watts);
                string pid = "b" + index + "pwr";
                charts.Add((pid, pb));
                // A fixedMax of 0 makes AppendChartCard scale the y axis from the data.
                AppendChartCard(sb, pid, "Power in and out", "Charge or discharge rate", "W", pb, duration, "0.00", 0);
            }
        }

        static void AppendChartCard(System.Text.StringBuilder sb, string id, string title, string subtitle,
            string unit, System.Collections.Generic.List<Bucket> buckets, double duration, string fmt, double fixedMax)
        {
            // With fixedMax 0, yMax is the largest bucket maximum rounded up by NiceCeil, for
            // example 37.2 W becomes 40. An empty or all-zero series leaves 0, which NiceCeil
            // turns into 1.
            double yMax = fixedMax > 0 ? fixedMax : 0;
            if (fixedMax <= 0) { foreach (var bk in buckets) yMax = Math.Max(yMax, bk.Max); yMax = NiceCeil(yMax); }

            sb.Append("<section class=\"card chart\" id=\"card-").Append(id).Append("\">\n");
            sb.Append("  <div class=\"chead\"><h2>").Append(Esc(title)).Append("</h2><p class=\"sub\">")
              .Append(Esc(subtitle)).Append("</p></div>\n");
            // data-chart, data-dur and data-unit are what the script reads. data-chart must equal
            // the key written into CHARTS, and data-dur must be the same duration that X used.
            sb.Append("  <div class=\"plot\" data-chart=\"").Append(id)
              .Append("\" data-dur=\"").Append(Num(duration, "0.###")).Append("\" data-unit=\"")
              .Append(unit).Append("\">\n");
            sb.Append("    <svg viewBox=\"0 0 1000 300\" role=\"img\" aria-label=\"")
              .Append(Esc(title)).Append("\">\n");

            // These local constants repeat the class-level PadL, PadT, PlotW and PlotH values (926
            // = 1000 - 58 - 16, 256 = 300 - 14 - 30), so grid, ticks and series line up.
            const double W = 1000, H = 300, padL = 58, padR = 16, padT = 14, padB = 30;
            const double plotW = W - padL - padR, plotH = H - padT - padB;

            // Five horizontal grid lines, labelled on the left, and seven time ticks
            // along the bottom. The lines stay light; the labels carry the numbers,
            // so the grid never competes with the series.
            for (int g = 0; g <= 4; g++)
            {
                // g runs 0 to 4, from the bottom of the plot at y=270 to the top at y=14. For g=2,
                // y = 300 - 30 - 0.5 * 256 = 142, labelled yMax/2.
                double y = H - padB - (g / 4.0) * plotH;
                sb.Append("      <line class=\"grid\" x1=\"").Append(Num(padL))
                    .Append("\" y1=\"").Append(Num(y)).Append("\" x2=\"").Append(Num(W - padR))
                    .Append("\" y2=\"").Append(Num(y)).Append("\"/>\n");
                // Labels sit 8 units left of the plot and end-anchored; the +4 centres the text
                // vertically on its line.
                sb.Append("      <text class=\"tick\" x=\"").Append(Num(padL - 8)).Append("\" y=\"")
                    .Append(Num(y + 4)).Append("\" text-anchor=\"end\">")
                    .Append(Axis(yMax * g / 4.0)).Append("</text>\n");
            }
            for (int s = 0; s <= 6; s++)
            {
                // Seven evenly spaced ticks from 0 to the full duration. With duration 3600, s=3
                // gives t=1800, x = 58 + 0.5 * 926 = 521, and the label "30:00".
                double t = duration * s / 6.0;
                double x = padL + (s / 6.0) * plotW;
                sb.Append("      <text class=\"tick\" x=\"").Append(Num(x)).Append("\" y=\"")
                    .Append(Num(H - padB + 20)).Append("\" text-anchor=\"middle\">")
                    .Append(Hms(t)).Append("</text>\n");
            }

            // The area, then the line on top of it, then a dot and its label at the
            // final point. The hover readout itself lives in the .tip element.
            if (buckets.Count > 1)
            {
                // The band polygon runs left to right along the bucket maxima, then back right to
                // left along the minima, which closes it into the min-to-max envelope.
                var td = new System.Text.StringBuilder();
                foreach (var bk in buckets)
                    td.Append(Num(X(bk.T, duration))).Append(',').Append(Num(Y(bk.Max, yMax))).Append(' ');
                for (int i = buckets.Count - 1; i >= 0; i--)
                    td.Append(Num(X(buckets[i].T, duration))).Append(',').Append(Num(Y(buckets[i].Min, yMax))).Append(' ');
                sb.Append("      <polygon class=\"area\" points=\"").Append(td.ToString().TrimEnd()).Append("\"/>\n");

                // The line follows the bucket averages, the same values the hover readout shows as
                // "avg".
                var lb = new System.Text.StringBuilder();
                foreach (var bk in buckets) lb.Append(Num(X(bk.T, duration))).Append(',').Append(Num(Y(bk.Avg, yMax))).Append(' ');
                sb.Append("      <polyline class=\"line\" points=\"").Append(lb.ToString().TrimEnd()).Append("\"/>\n");

                // The dot and end label mark the last bucket's average, placed 10 units up and to
                // the left so the text stays inside the plot.
                Bucket last = buckets[buckets.Count - 1];
                double cx = X(last.T, duration), cy = Y(last.Avg, yMax);
                sb.Append("      <circle class=\"dot\" cx=\"").Append(Num(cx)).Append("\" cy=\"").Append(Num(cy))
                    .Append("\" r=\"4\"/>\n");
                sb.Append("      <text class=\"endlabel\" x=\"").Append(Num(cx - 10)).Append("\" y=\"")
                    .Append(Num(cy - 10)).Append("\" text-anchor=\"end\">")
                    .Append(Num(last.Avg, fmt)).Append(' ').Append(unit).Append("</text>\n");
            }

            // The baseline is drawn after the series so it stays visible over the bottom of the
            // band.
            sb.Append("      <line class=\"axis\" x1=\"").Append(Num(padL)).Append("\" y1=\"")
                .Append(Num(H - padB)).Append("\" x2=\"").Append(Num(W - padR)).Append("\" y2=\"")
                .Append(Num(H - padB)).Append("\"/>\n");
            // The crosshair starts hidden at x=0; the script sets x1 and x2 in viewBox units on
            // pointermove and hides it again on pointerleave.
            sb.Append("      <line class=\"cross\" x1=\"0\" y1=\"").Append(Num(padT)).Append("\" x2=\"0\" y2=\"")
                .Append(Num(H - padB)).Append("\" style=\"display:none\"/>\n");
            // The tip starts hidden and is filled and shown by the script, so without JavaScript
            // the static chart still reads correctly.
            sb.Append("    </svg>\n    <div class=\"tip\" hidden></div>\n  </div>\n");
            sb.Append("  <p class=\"cfoot\"><span class=\"key ser\"></span> average per interval")
              .Append("<span class=\"key band\"></span> min&ndash;max range</p>\n</section>\n");
        }

        // x for an elapsed time, y for a value. Both clamp to the plot rectangle so a
        // stray sample cannot push a path outside the SVG.
        static double X(double t, double duration) =>
            PadL + Math.Min(1, Math.Max(0, t / duration)) * PlotW;

        /// <summary>
        /// SVG y grows downward, so the clamped fraction is subtracted from the bottom edge. With
        /// v=50 and yMax=100, y = 14 + 256 - 128 = 142.
        /// </summary>
        static double Y(double v, double yMax) =>
            PadT + PlotH - Math.Min(1, Math.Max(0, v / yMax)) * PlotH;

        // Geometry is fixed by the SVG's own 1000x300 viewBox, so these are constants
        // here rather than threaded through every method.
        const double PadL = 58;
        /// <summary>
        /// PadT and PlotH place the top and height of the plot inside the 300-unit viewBox height.
        /// </summary>
        const double PadT = 14;
        /// <summary>
        /// Must equal plotW in the script, which maps pointer positions back to times with the same
        /// width.
        /// </summary>
        const double PlotW = 926;
        const double PlotH = 256;

        // Bucket the samples down to no more than MaxBuckets points, keeping the
        // minimum, mean and maximum of the values inside each one.
        const int MaxBuckets = 480;

        /// <summary>
        /// T is the time of the last sample in the bucket. Min, Avg and Max are taken over the
        /// picked value and serialized in that order as indexes 0 to 3 for the script.
        /// </summary>
        readonly record struct Bucket(double T, double Min, double Avg, double Max);

        /// <summary>
        /// The pick delegate selects the series, so the same sample list feeds both the charge and
        /// power charts.
        /// </summary>
        static System.Collections.Generic.List<Bucket> Aggregate(
            System.Collections.Generic.List<BatterySample> samples, Func<BatterySample, double> pick)
        {
            var list = new System.Collections.Generic.List<Bucket>();
            // An empty input gives an empty list, which AppendChartCard treats as nothing to draw.
            if (samples.Count == 0) return list;

            // The bucket size is the smallest whole count that keeps the total at or under
            // MaxBuckets. For 1000 samples, size = ceil(1000 / 480) = 3, giving 333 full buckets
            // and one final bucket of 1. Up to 480 samples, size is 1 and every sample is its own
            // bucket.
            int size = Math.Max(1, (int)Math.Ceiling(samples.Count / (double)MaxBuckets));
            for (int i = 0; i < samples.Count; i += size)
            {
                // The final bucket may be shorter, so n caps it at the samples left and the mean
                // divides by its real count.
                int n = Math.Min(size, samples.Count - i);
                // Min and max start at the opposite extremes, so the first value replaces both.
                double min = double.MaxValue, max = double.MinValue, sum = 0, t = 0;
                for (int k = i; k < i + n; k++)
                {
                    double v = pick(samples[k]);
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                    sum += v;
                    t = samples[k].T;
                }
                list.Add(new Bucket(t, min, sum / n, max));
            }
            return list;
        }

        // The hover data for every chart, as one object keyed by chart id. Two or
        // three decimal places is finer than the plot can show and keeps the file compact.
        static string BuildChartJson(
            System.Collections.Generic.List<(string Id, System.Collections.Generic.List<Bucket> Data)> charts)
        {
            // The ids are written unquoted as object keys; they are valid identifiers because they
            // always start with "b".
            var sb = new System.Text.StringBuilder("const CHARTS = {");
            foreach (var (chartId, points) in charts)
            {
                // JavaScript allows the trailing commas left after the last point and the last
                // chart, so the output needs no separator bookkeeping.
                sb.Append(chartId).Append(":[");
                foreach (Bucket bk in points)
                    sb.Append('[').Append(Num(bk.T, "0.##")).Append(',').Append(Num(bk.Min, "0.###")).Append(',')
                      .Append(Num(bk.Avg, "0.###")).Append(',').Append(Num(bk.Max, "0.###")).Append("],");
                sb.Append("],");
            }
            sb.Append("};");
            return sb.ToString();
        }

        static void AppendEvents(System.Text.StringBuilder sb, ReportData d)
        {
            // The log card is left out entirely when nothing was logged.
            if (d.Events.Count == 0) return;
            sb.Append("<section class=\"card\">\n  <h2>Log</h2>\n");
            sb.Append("  <table class=\"grid\">\n    <thead><tr><th style=\"width:9ch\">Time</th><th>Event</th></tr></thead>\n    <tbody>\n");
            foreach ((DateTime time, string text) in d.Events)
            {
                // HasWord matches substrings without regard to case, so "Failed", "errors" and
                // "CRITICAL" all mark the row red.
                bool bad = HasWord(text, "fail") || HasWord(text, "error") || HasWord(text, "cannot") || HasWord(text, "critical");
                // Only the time of day is shown, in a 9ch column, so events from different days
                // would not be told apart here.
                sb.Append("      <tr").Append(bad ? " class=\"rbad\"" : "").Append("><td class=\"num\">")
                  .Append(time.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)).Append("</td><td>").Append(Esc(text)).Append("</td></tr>\n");
            }
            sb.Append("    </tbody>\n  </table>\n</section>\n");
        }

        static void AppendSystem(System.Text.StringBuilder sb, ReportData d)
        {
            sb.Append("<section class=\"card\">\n  <h2>System</h2>\n  <table class=\"kv\">\n");
            Kv(sb, "Computer", Environment.MachineName);
            // The model row appears when either part is present; optional rows below are skipped
            // when their value is an empty string.
            if (d.Vendor.Length > 0 || d.Model.Length > 0)
                Kv(sb, "Model", (d.Vendor + " " + d.Model).Trim());
            if (d.Chassis.Length > 0) Kv(sb, "Chassis", d.Chassis);
            if (d.SystemSerial.Length > 0) Kv(sb, "Serial number", d.SystemSerial);
            if (d.Bios.Length > 0) Kv(sb, "BIOS", d.Bios);
            Kv(sb, "Operating system", Environment.OSVersion.VersionString);
            Kv(sb, "User", Environment.UserName);
            // Windows power-status rows appear only when it was read; the time estimate and saver
            // rows are also conditional.
            if (d.Power != null)
            {
                Kv(sb, "Power source", d.Power.SourceText);
                Kv(sb, "System charge estimate", d.Power.PercentCharge is int pc ? pc + " %" : "not available");
                if (d.Power.Remaining is TimeSpan reported) Kv(sb, "System time estimate", Hm(reported));
                if (d.Power.SaverOn) Kv(sb, "Battery saver", "on");
            }
            Kv(sb, "Batteries found", d.Batteries.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The monitoring length uses the same m:ss or h:mm:ss form as the chart ticks.
            Kv(sb, "Monitored for", Hms(d.MonitorSeconds));
            Kv(sb, "Started", d.Started.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            Kv(sb, "Report generated", d.Generated.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append("  </table>\n</section>\n");
        }

        static void AppendFooter(System.Text.StringBuilder sb, ReportData d)
        {
            sb.Append("<footer class=\"foot\"><span>AccuInfo ").Append(Esc(AppVersion))
                .Append("</span><span>Generated ").Append(d.Generated.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)).Append("</span>")
                .Append("<span><a href=\"https://").Append(AppSite).Append("\">").Append(Esc(AppCopyright)).Append("</a></span>")
                .Append("</footer>\n");
        }

        // --- Values --------------------------------------------------------

        static string Wh(uint? mWh, BatteryInfo b)
        {
            // A null capacity reads "not reported". Otherwise the value is shown as unitless when
            // relative, or in Wh with the raw mWh beside it, for example 45000 gives "45.00 Wh
            // (45000 mWh)".
            if (mWh == null) return "not reported";
            return b.RelativeCapacity
                ? mWh.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (relative units)"
                : Num(mWh.Value / 1000.0, "0.00") + " Wh  (" + mWh.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " mWh)";
        }

        /// <summary>
        /// The short tile form of Wh: the number only, with "&amp;ndash;" for a missing value
        /// because tiles are raw HTML.
        /// </summary>
        static string ShortCap(uint? mWh, BatteryInfo b)
        {
            if (mWh == null) return "&ndash;";
            return b.RelativeCapacity ? mWh.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                      : Num(mWh.Value / 1000.0, "0.00");
        }

        // "1 h 24 min", or only minutes under an hour: a remaining-time estimate is
        // not clock time and must not read like one.
        static string Hm(TimeSpan t) => t.TotalHours >= 1
            ? ((int)t.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture) + " h " + t.Minutes + " min"
            : Math.Max(0, (int)t.TotalMinutes) + " min";

        // m:ss under an hour, h:mm:ss from an hour on, with the hours uncapped.
        static string Hms(double seconds)
        {
            // Below an hour the "m\\:ss" pattern gives minutes without a leading zero, for example
            // 125 s gives "2:05".
            if (seconds < 3600)
            {
                TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
                return span.ToString("m\\:ss");
            }
            // From an hour on, whole hours come from TotalHours, so 90000 s gives "25", and the
            // remainder is added, for example 3725 s gives "1:02:05".
            return ((int)TimeSpan.FromSeconds(Math.Max(0, seconds)).TotalHours)
                .ToString(System.Globalization.CultureInfo.InvariantCulture)
                + TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString("\\:mm\\:ss");
        }

        // Axis labels: whole numbers from 100, one decimal from 10, two below.
        static string Axis(double v)
        {
            // With yMax 40 the labels read 0, 10, 20, 30 and 40; with yMax 0.8 they read 0, 0.2,
            // 0.4, 0.6 and 0.8.
            if (v >= 100) return Num(v, "0");
            if (v >= 10) return Num(v, "0.#");
            return Num(v, "0.##");
        }

        // The smallest NiceSteps x 10^n value at or above v, so an axis is never left
        // with a lopsided ceiling. Zero or negative maxima fall back to 1 to avoid Log10.
        static double NiceCeil(double v)
        {
            // Log10 of zero or a negative number is not finite, hence the early return.
            if (v <= 0) return 1;
            // oom is the power of ten at or below v, so step falls in [1, 10). For 37, oom is 10
            // and step is 3.7, which rounds up to 4, giving 40. For 0.75, oom is 0.1 and step is
            // 7.5, which gives 8, so the result is 0.8.
            double oom = Math.Pow(10, Math.Floor(Math.Log10(v)));
            double step = v / oom;
            foreach (double n in NiceSteps)
                if (step <= n + 1e-9) return n * oom;
            // Reached only if step exceeds 10 through rounding, in which case the next power of
            // ten is used.
            return 10 * oom;
        }

        /// <summary>
        /// Ascending, ending at 10, so the loop in NiceCeil finds a ceiling for any step below 10.
        /// </summary>
        static readonly double[] NiceSteps = { 1, 1.2, 1.6, 2, 2.4, 3.2, 4, 6, 8, 10 };

        /// <summary>
        /// Every coordinate and chart value is formatted through this, so SVG and JSON use a dot as
        /// the decimal separator on any locale.
        /// </summary>
        static string Num(double v, string fmt) =>
            v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The default of up to two decimals is enough for viewBox coordinates, for example 521 or
        /// 142.5.
        /// </summary>
        static string Num(double v) => Num(v, "0.##");

        /// <summary>
        /// A plain case-insensitive substring search, not a whole-word match.
        /// </summary>
        static bool HasWord(string text, string word) => text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// "&amp;" is replaced first so the entities produced by the later replacements are not
        /// escaped a second time.
        /// </summary>
        static string Esc(string s) =>
            s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }
}
