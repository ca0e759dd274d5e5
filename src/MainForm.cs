/*
 * Shows live battery data in a Windows Forms window whose layout is built entirely in code. A
 * one-second timer and the Shown event both call StartRead, which queries the battery and system
 * on a pool thread and passes the resulting Reading back to the UI thread through BeginInvoke into
 * Merge. Merge replaces the current battery list, appends one sample per battery to a history kept
 * by battery index, and logs state changes and new problem messages. ShowSelected then fills the
 * detail labels, tiles, charts and status line for the battery chosen in the combo box. The worker
 * only uses its local copy of wantSystem, so the form's fields change on the UI thread. Save
 * report and Copy details both work from the fields and labels that the last Merge left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace AccuInfo
{
    /// <summary>
    /// The main window: a toolbar, a two column body with a plain text list of every reported value
    /// on the left and updating charts on the right, a strip of large readouts at the bottom, and a
    /// log of state changes. Everything is laid out in code.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>Copyright text from the assembly, with a fixed line if none were written.</summary>
        public static string Copyright
        {
            get
            {
                var a = (System.Reflection.AssemblyCopyrightAttribute)
                    Attribute.GetCustomAttribute(typeof(MainForm).Assembly, typeof(System.Reflection.AssemblyCopyrightAttribute));
                return string.IsNullOrWhiteSpace(a?.Copyright) ? "(C) SOLTAVEX.NET" : a.Copyright;
            }
        }

        /// <summary>Version text shown in the title bar and at the foot of the window.</summary>
        internal static string VersionText
        {
            get
            {
                var v = typeof(MainForm).Assembly.GetName().Version;
                return v == null ? "v.1.0.0" : string.Format("v.{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }
        // ---------------- palette and layout ----------------

        static readonly Color Plane    = Color.FromArgb(240, 242, 245);
        /// <summary>
        /// Ink is the normal colour for tile values. OnDark and OnDarkMuted are for text on the
        /// Dark detail panel.
        /// </summary>
        static readonly Color Ink      = Color.FromArgb(30, 34, 40);
        static readonly Color Muted    = Color.FromArgb(120, 126, 136);
        static readonly Color Dark     = Color.FromArgb(24, 26, 30);
        /// <summary>
        /// ShowSelected swaps Alarm in for OnDark or Ink when it flags a value. The colour is set
        /// again on every pass, so a label returns to normal once the condition clears.
        /// </summary>
        static readonly Color Alarm    = Color.FromArgb(192, 57, 43);
        static readonly Color OnDark   = Color.FromArgb(225, 230, 240);
        static readonly Color OnDarkMuted = Color.FromArgb(138, 145, 158);

        /// <summary>
        /// The order sets the rows of the detail table and of the copied text. Each string is also
        /// the key into _details, so Set and CopyDetails must use exactly these names or the lookup
        /// throws KeyNotFoundException.
        /// </summary>
        static readonly string[] DetailKeys = new[]
        {
            "Status", "Charge", "Health", "Design capacity", "Full charge capacity", "Current capacity",
            "Voltage", "Power", "Current", "Temperature", "Charge cycles", "Time remaining",
            "Manufacturer", "Device name", "Serial number", "Unique ID", "Manufacture date",
            "Chemistry", "Technology", "Low battery alert", "Critical alert", "Capabilities",
            "Power source", "Data source", "Device path"
        };

        /// <summary>
        /// Each entry becomes one equal column of the bottom strip. Tile looks labels up by these
        /// exact names, so renaming one here means changing the matching Tile call as well.
        /// </summary>
        static readonly string[] TileKeys = new[]
        {
            "Health", "Charge", "State", "Design", "Full charge", "Now", "Voltage", "Power", "Cycles", "Temperature"
        };

        // ---------------- worker results ----------------

        private sealed class Reading
        {
            /// <summary>
            /// A Reading is filled on the pool thread and only read after it reaches Merge, so
            /// nothing else touches it while it is being filled. System stays null unless this read
            /// asked for the system facts.
            /// </summary>
            public PowerStatus Power;
            public (string Vendor, string Model, string Bios, string Serial, string Chassis)? System;
            public List<BatteryInfo> Batteries = new List<BatteryInfo>();
            /// <summary>
            /// Collects messages from the readers and from any thrown exception. Merge logs each
            /// distinct text only once for the life of the window.
            /// </summary>
            public List<string> Problems = new List<string>();
        }

        // ---------------- state ----------------

        private readonly Timer _timer = new Timer { Interval = 1000 };
        /// <summary>
        /// Gives monotonic seconds since the window was created. Sample times and the charts' Now
        /// both come from this clock, so wall-clock changes do not move chart positions. _startWall
        /// records the wall time of the same moment and is used only as the report's start.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly DateTime _startWall = DateTime.Now;

        private PowerStatus _power;
        private (string Vendor, string Model, string Bios, string Serial, string Chassis) _system;
        /// <summary>
        /// Set once a read brings back system facts. Until then every StartRead asks for them
        /// again; after that they are never read again.
        /// </summary>
        private bool _systemKnown;
        /// <summary>
        /// True from StartRead until the matching Merge runs. Ticks that arrive in between return
        /// at once, so a slow read never stacks up behind the one-second timer.
        /// </summary>
        private bool _reading;
        /// <summary>
        /// Makes the first Merge rebuild the combo box and write the one-time summary, even when
        /// the battery count is still zero.
        /// </summary>
        private bool _firstReadDone;

        private readonly List<BatteryInfo> _batteries = new List<BatteryInfo>();
        /// <summary>History per battery slot, kept across reads.</summary>
        private readonly Dictionary<int, List<BatterySample>> _history = new Dictionary<int, List<BatterySample>>();
        /// <summary>
        /// Every log entry with its time, kept apart from the list box so the report gets the full
        /// history. AddLog trims it.
        /// </summary>
        private readonly List<(DateTime Time, string Text)> _events = new List<(DateTime, string)>();
        /// <summary>
        /// Problem texts that have already been logged, so a problem repeated on every tick appears
        /// only once.
        /// </summary>
        private readonly HashSet<string> _reportedProblems = new HashSet<string>();

        // ---------------- controls ----------------

        private readonly Button _btnRefresh = new Button { Text = "Refresh" };
        private readonly Button _btnReport = new Button { Text = "Save report..." };
        private readonly Button _btnCopy = new Button { Text = "Copy details" };
        private readonly ComboBox _cboBattery = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Chart window in seconds, from 60 to 3600 in one-minute steps. The default of 300 matches
        /// the WindowSeconds given to both charts.
        /// </summary>
        private readonly NumericUpDown _numWindow = new NumericUpDown { Minimum = 60, Maximum = 3600, Increment = 60, Value = 300 };
        private readonly Label _lblStatus = new Label { Text = "Reading battery..." };

        private readonly ChartControl _chartCharge = new ChartControl
        {
            Title = "Charge", Unit = "%", LineColor = Color.FromArgb(46, 204, 113),
            MinTop = 100, ValueFormat = "0.0", WindowSeconds = 300
        };
        private readonly ChartControl _chartPower = new ChartControl
        {
            Title = "Power (charge / discharge)", Unit = "W", LineColor = Color.FromArgb(52, 152, 219),
            MinTop = 5, FillArea = false, ValueFormat = "0.00", WindowSeconds = 300
        };

        /// <summary>
        /// New entries go in at the top. IntegralHeight is off so the list fills its docked panel
        /// exactly.
        /// </summary>
        private readonly ListBox _log = new ListBox
        {
            Dock = DockStyle.Fill, BackColor = Dark, ForeColor = Color.FromArgb(210, 216, 226),
            BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9F), IntegralHeight = false
        };

        /// <summary>
        /// Value labels keyed by DetailKeys name, filled once by BuildDetails. _tiles is the same
        /// arrangement for the tile strip.
        /// </summary>
        private readonly Dictionary<string, Label> _details = new Dictionary<string, Label>();
        private readonly Dictionary<string, Label> _tiles = new Dictionary<string, Label>();

        // ---------------- construction ----------------

        public MainForm()
        {
            Text = "AccuInfo - battery information";
            AppIcon.Apply(this);
            Font = new Font("Segoe UI", 9F);
            MinimumSize = new Size(1000, 680);
            Size = new Size(1180, 840);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Plane;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5
            };
            // Five rows: a fixed 70 px toolbar, the body taking all remaining height, 68 px of
            // tiles, 120 px of log and a 30 px footer. The Build calls below add their panels into
            // these rows in the same order.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 120F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));

            root.Controls.Add(BuildToolbar(), 0, 0);
            root.Controls.Add(BuildContent(), 0, 1);
            root.Controls.Add(BuildTiles(), 0, 2);
            root.Controls.Add(BuildLog(), 0, 3);
            root.Controls.Add(BuildFooter(), 0, 4);
            Controls.Add(root);

            _btnRefresh.Click += (_, __) => StartRead();
            _btnReport.Click += (_, __) => SaveReport();
            _btnCopy.Click += (_, __) => CopyDetails();
            // Also fires when RebuildBatteryList sets SelectedIndex to 0. Both charts are cleared
            // and the chosen battery's whole stored history is replayed, so points from two
            // batteries never mix. With no battery the empty list leaves the charts blank.
            _cboBattery.SelectedIndexChanged += (_, __) =>
            {
                _chartCharge.Reset();
                _chartPower.Reset();
                foreach (var s in Selected?.Samples ?? new List<BatterySample>())
                {
                    _chartCharge.AddPoint(s.T, s.Percent);
                    _chartPower.AddPoint(s.T, s.Watts);
                }
                ShowSelected();
            };
            _numWindow.ValueChanged += (_, __) =>
            {
                // Changing the window only changes the span both charts show; the stored history
                // is untouched.
                _chartCharge.WindowSeconds = (double)_numWindow.Value;
                _chartPower.WindowSeconds = (double)_numWindow.Value;
            };

            _timer.Tick += (_, __) => StartRead();
            // Stopping the timer keeps ticks from starting new reads while the form closes. A read
            // already running is caught by the disposed check in StartRead's continuation.
            FormClosing += (_, __) => _timer.Stop();
            // The first read waits for Shown so the window handle exists when BeginInvoke is
            // called. The timer starts at the same time, and the _reading guard drops any tick
            // that comes during that first read.
            Shown += (_, __) => { StartRead(); _timer.Start(); };

            // Logged before any read, so it is always the oldest event in the report.
            AddLog("AccuInfo " + VersionText + " started. Reading the battery...");
        }
        // ---------------- building the layout ----------------

        private Control BuildToolbar()
        {
            // Helper for the muted captions. The y + 4 offset lines their text up with the 28 px
            // buttons.
            Label L(string text, int x, int y, int w)
            {
                return new Label
                {
                    Text = text, Left = x, Top = y + 4, Width = w, ForeColor = Muted,
                    AutoSize = false
                };
            }

            var bar = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };

            // Everything in the toolbar sits at fixed pixel positions in one row. Only the status
            // label is anchored right, so it stretches with the window and AutoEllipsis trims long
            // text.
            int y = 8;
            _btnRefresh.SetBounds(8, y, 100, 28);
            _btnReport.SetBounds(114, y, 120, 28);
            _btnCopy.SetBounds(240, y, 110, 28);
            bar.Controls.AddRange(new Control[] { _btnRefresh, _btnReport, _btnCopy });

            bar.Controls.Add(L("Battery:", 372, y, 56));
            _cboBattery.SetBounds(430, y + 2, 230, 24);
            bar.Controls.Add(_cboBattery);

            bar.Controls.Add(L("Chart window (s):", 680, y, 106));
            _numWindow.SetBounds(786, y + 2, 70, 24);
            bar.Controls.Add(_numWindow);

            _lblStatus.SetBounds(872, y + 6, 270, 20);
            _lblStatus.ForeColor = Color.FromArgb(90, 96, 106);
            _lblStatus.AutoEllipsis = true;
            _lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            bar.Controls.Add(_lblStatus);

            var tip = new ToolTip();
            tip.SetToolTip(_btnReport, "Write a self-contained HTML report for the customer");
            tip.SetToolTip(_btnCopy, "Copy every value as plain text");
            return bar;
        }

        private Control BuildContent()
        {
            // The body splits 54 / 46 percent between the detail list and the charts.
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                Padding = new Padding(8, 0, 8, 4),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 54F),
                                 new ColumnStyle(SizeType.Percent, 46F) },
                Controls = { { BuildDetails(), 0, 0 }, { BuildCharts(), 1, 0 } }
            };
            return grid;
        }

        private Control BuildDetails()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Dark, AutoScroll = true,
                Padding = new Padding(12, 10, 12, 10)
            };

            // The table docks to the top and sizes itself to its rows, so the outer panel's
            // AutoScroll can scroll it when the window is too short to show every row.
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Dark
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            // These three fonts are created once and shared by every row.
            var name = new Font("Segoe UI", 8.25F);
            var value = new Font("Segoe UI", 9F);
            var bold = new Font("Segoe UI", 9F, FontStyle.Bold);

            foreach (string key in DetailKeys)
            {
                // Each key adds one 21 px row. Each row's two labels are added key first, then
                // value, so the two-column table puts them left and right in the same row.
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 21F));

                var k = new Label
                {
                    Text = key, Font = name, ForeColor = OnDarkMuted, Dock = DockStyle.Fill,
                    Margin = new Padding(0), TextAlign = System.Drawing.ContentAlignment.MiddleLeft
                };
                // Status, Charge and Health values are bold. Every value shows "-" until the first
                // ShowSelected.
                var v = new Label
                {
                    Text = "-", Font = (key == "Status" || key == "Charge" || key == "Health") ? bold : value,
                    ForeColor = OnDark, Dock = DockStyle.Fill, Margin = new Padding(0), AutoEllipsis = true,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft
                };
                _details[key] = v;
                table.Controls.Add(k);
                table.Controls.Add(v);
            }
            panel.Controls.Add(table);
            return panel;
        }

        private Control BuildCharts()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                Margin = new Padding(8, 0, 0, 0),
                RowStyles = { new RowStyle(SizeType.Percent, 50F), new RowStyle(SizeType.Percent, 50F) }
            };
            _chartCharge.Dock = DockStyle.Fill;
            _chartPower.Dock = DockStyle.Fill;
            _chartPower.Margin = new Padding(3, 8, 3, 3);

            panel.Controls.Add(_chartCharge, 0, 0);
            panel.Controls.Add(_chartPower, 0, 1);
            return panel;
        }

        private Control BuildTiles()
        {
            var strip = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = TileKeys.Length, RowCount = 2,
                Padding = new Padding(8, 2, 8, 4), BackColor = Plane
            };
            strip.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
            strip.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var small = new Font("Segoe UI", 8F);
            var big = new Font("Segoe UI", 12F, FontStyle.Bold);

            for (int i = 0; i < TileKeys.Length; i++)
            {
                // Every column gets an equal percentage: with 10 keys, 10 percent each.
                strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / TileKeys.Length));

                var caption = new Label
                {
                    Text = TileKeys[i], Font = small, ForeColor = Muted, Dock = DockStyle.Fill,
                    Margin = new Padding(0)
                };
                var value = new Label
                {
                    Text = "-", Font = big, ForeColor = Ink, Dock = DockStyle.Fill,
                    Margin = new Padding(0), AutoEllipsis = true
                };
                _tiles[TileKeys[i]] = value;
                strip.Controls.Add(caption, i, 0);
                strip.Controls.Add(value, i, 1);
            }
            return strip;
        }

        private Control BuildLog()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 2) };
            panel.Controls.Add(_log);
            return panel;
        }

        private Control BuildFooter()
        {
            var f = new Font("Segoe UI", 8F);
            var grey = Color.FromArgb(130, 136, 146);
            var bar = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 8) };
            bar.Controls.Add(new Label
            {
                Text = Copyright, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                ForeColor = grey, Font = f
            });
            bar.Controls.Add(new Label
            {
                Text = VersionText, Dock = DockStyle.Left, Width = 120, ForeColor = grey, Font = f,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            });
            return bar;
        }

        // ---------------- log ----------------

        private void AddLog(string message)
        {
            // Two lists are kept. _events is oldest first; once it passes 5000 entries the oldest
            // 1000 are dropped, leaving 4001. The list box is newest first and capped at 2000,
            // trimmed from the bottom. BeginUpdate avoids a repaint for every change.
            _events.Add((DateTime.Now, message));
            if (_events.Count > 5000) _events.RemoveRange(0, 1000);

            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + message;
            _log.BeginUpdate();
            _log.Items.Insert(0, line);
            while (_log.Items.Count > 2000) _log.Items.RemoveAt(_log.Items.Count - 1);
            _log.EndUpdate();
        }

        // ---------------- reading, off the UI thread ----------------

        private void StartRead()
        {
            if (_reading) return;
            _reading = true;
            // Captured on the UI thread before the task starts, so the worker never reads
            // _systemKnown itself.
            var wantSystem = !_systemKnown;

            System.Threading.Tasks.Task.Run(() =>
            {
                var r = new Reading();
                try
                {
                    // Power status is read first, then batteries through BatteryReader.
                    // WmiFallback is tried only when that returns none, and both are given
                    // r.Problems to collect messages. An exception keeps whatever was gathered so
                    // far and adds a "Reading failed" line, so the continuation still receives a
                    // Reading.
                    r.Power = BatteryReader.ReadPowerStatus();
                    r.Batteries = BatteryReader.ReadAll(r.Problems);
                    if (r.Batteries.Count == 0) r.Batteries = WmiFallback.ReadAll(r.Problems);
                    if (wantSystem) r.System = WmiFallback.SystemFacts();
                }
                catch (Exception ex)
                {
                    r.Problems.Add("Reading failed: " + ex.Message);
                }
                return r;
            }).ContinueWith(t =>
            {
                // This continuation runs on a pool thread. It skips a closed form; otherwise
                // BeginInvoke queues Merge on the UI thread without waiting for it.
                if (IsDisposed || Disposing) return;
                BeginInvoke(new Action(() => Merge(t.Result)));
            }, System.Threading.Tasks.TaskScheduler.Default);
        }

        private void Merge(Reading r)
        {
            // Cleared at the start of Merge, so the next tick can start a new read.
            _reading = false;
            _power = r.Power;
            // System facts are replaced only when this read asked for them and got a value.
            if (r.System != null) { _system = r.System.Value; _systemKnown = true; }

            foreach (string p in r.Problems)
                if (_reportedProblems.Add(p)) AddLog(p);

            // The count is compared before the list is replaced. The combo box is rebuilt only
            // when the number of batteries changes or on the first read, so the user's choice
            // survives routine reads.
            bool changed = r.Batteries.Count != _batteries.Count || !_firstReadDone;
            // A copy of the last read's list, kept to compare each battery's StateText with its
            // new value.
            var previous = new List<BatteryInfo>(_batteries);
            _batteries.Clear();
            _batteries.AddRange(r.Batteries);

            // One timestamp is shared by all batteries in this read.
            double now = _clock.Elapsed.TotalSeconds;
            foreach (var b in _batteries)
            {
                // History is keyed by battery Index, not list position, and is kept even across
                // reads where that battery is absent.
                if (!_history.TryGetValue(b.Index, out var series))
                    _history[b.Index] = series = new List<BatterySample>();
                // A read with no charge percentage adds no sample, and missing watts or volts are
                // stored as 0. Once a series passes 200000 samples its oldest 50000 are dropped,
                // leaving 150001.
                if (b.ChargePercent.HasValue)
                {
                    series.Add(new BatterySample(now, b.ChargePercent.Value,
                        b.Watts ?? 0, b.Volts ?? 0, b.Charging));
                    if (series.Count > 200000) series.RemoveRange(0, 50000);
                }
                // The battery gets a reference to the live series, so UpdateCharts and the combo
                // handler see the whole history.
                b.Samples = series;

                // A battery that is new in this read has no earlier entry, so only real state
                // changes are logged. Each change also places a mark at the same time on both
                // charts.
                var before = previous.Find(p => p.Index == b.Index);
                if (before != null && before.StateText != b.StateText)
                {
                    AddLog("Battery " + (b.Index + 1) + " is now " + b.StateText.ToLowerInvariant());
                    _chartCharge.AddMark(now);
                    _chartPower.AddMark(now);
                }
            }

            if (changed) RebuildBatteryList();

            // Runs once: it either explains why no battery was found, using the NoBattery flag
            // from the power status, or writes one summary line per battery.
            if (!_firstReadDone)
            {
                _firstReadDone = true;
                if (_batteries.Count == 0)
                    AddLog("No battery detected. " +
                           (_power != null && _power.NoBattery
                               ? "Windows reports no battery on this machine."
                               : "Nothing answered on the battery interface."));
                else
                    foreach (var b in _batteries)
                        AddLog("Battery " + (b.Index + 1) + ": " + b.Title + " via " + b.Source +
                               (b.HealthPercent.HasValue ? ", health " + b.HealthPercent.Value.ToString("0.0") + " %" : ", health unknown"));
            }

            // Runs after every read, so the labels track new values even when the combo box did
            // not change.
            ShowSelected();
        }

        // ---------------- drawing current values ----------------

        private void RebuildBatteryList()
        {
            // Entries follow _batteries order, so a combo index equals the list index that
            // Selected uses. With no battery, one placeholder keeps index 0 valid, and the box
            // stays disabled unless there are at least two batteries.
            _cboBattery.Items.Clear();
            foreach (var b in _batteries)
                _cboBattery.Items.Add("Battery " + (b.Index + 1) + " - " + b.Title);
            if (_cboBattery.Items.Count == 0) _cboBattery.Items.Add("no battery detected");
            _cboBattery.SelectedIndex = 0;
            _cboBattery.Enabled = _batteries.Count > 1;
        }

        /// <summary>
        /// Falls back to the first battery when the index is out of range. Returns null only when
        /// the list is empty, for example while the placeholder entry is selected.
        /// </summary>
        private BatteryInfo Selected =>
            _cboBattery.SelectedIndex >= 0 && _cboBattery.SelectedIndex < _batteries.Count
                ? _batteries[_cboBattery.SelectedIndex]
                : _batteries.Count > 0 ? _batteries[0] : null;

        private void ShowSelected()
        {
            var b = Selected;
            if (b == null)
            {
                ShowEmpty();
                return;
            }

            Set("Status", b.StateText);
            Set("Charge", b.ChargePercent.HasValue ? b.ChargePercent.Value.ToString("0.0") + " %" : "not reported");
            Set("Health", b.HealthPercent.HasValue
                ? b.HealthPercent.Value.ToString("0.0") + " %   (" + b.HealthVerdict + ")"
                : "cannot be computed");
            Set("Design capacity", Capacity(b.DesignedCapacity, b));
            Set("Full charge capacity", Capacity(b.FullChargedCapacity, b));
            Set("Current capacity", Capacity(b.CurrentCapacity, b));
            Set("Voltage", b.Volts.HasValue ? b.Volts.Value.ToString("0.000") + " V" : "not reported");
            // The sign of RateMw gives the direction: -12500 shows "12.50 W out", 8000 shows "8.00
            // W in", and 0 shows "idle".
            Set("Power", b.RateMw.HasValue
                ? (Math.Abs(b.RateMw.Value) / 1000.0).ToString("0.00") + " W " + (b.RateMw.Value < 0 ? "out" : b.RateMw.Value > 0 ? "in" : "idle")
                : "not reported");
            Set("Current", b.Amps.HasValue ? b.Amps.Value.ToString("0.000") + " A" : "not reported");
            Set("Temperature", b.TemperatureC.HasValue ? b.TemperatureC.Value.ToString("0.0") + " °C" : "not reported");
            Set("Charge cycles", b.CycleCount.HasValue ? b.CycleCount.Value.ToString() : "not reported");
            // Time remaining is shown when reported. Otherwise time to full is shown with " to
            // full" added.
            Set("Time remaining", b.TimeRemaining.HasValue
                ? Hm(b.TimeRemaining.Value)
                : (b.TimeToFull.HasValue ? Hm(b.TimeToFull.Value) + " to full" : "not available"));
            Set("Manufacturer", b.Manufacturer ?? "not reported");
            Set("Device name", b.DeviceName ?? "not reported");
            Set("Serial number", b.SerialNumber ?? "not reported");
            Set("Unique ID", b.UniqueId ?? "not reported");
            Set("Manufacture date", b.ManufactureDate.HasValue
                ? b.ManufactureDate.Value.ToString("d MMM yyyy") : "not reported");
            Set("Chemistry", b.Chemistry ?? "not reported");
            Set("Technology", b.Technology ?? "not reported");
            Set("Low battery alert", Capacity(b.DefaultAlert1, b));
            Set("Critical alert", Capacity(b.DefaultAlert2, b));
            Set("Capabilities", b.CapabilitiesText);
            Set("Power source", b.OnAc ? "AC adapter" : "battery");
            Set("Data source", b.Source);
            Set("Device path", b.DevicePath.Length > 0 ? b.DevicePath : "-");

            // Set on every pass so a label goes back to OnDark once HealthLevel stops being 2 or
            // Critical clears.
            _details["Health"].ForeColor = b.HealthLevel == 2 ? Alarm : OnDark;
            _details["Status"].ForeColor = b.Critical ? Alarm : OnDark;

            Tile("Health", b.HealthPercent.HasValue ? b.HealthPercent.Value.ToString("0.0") + " %" : "-", b.HealthLevel == 2);
            Tile("Charge", b.ChargePercent.HasValue ? b.ChargePercent.Value.ToString("0.0") + " %" : "-");
            Tile("State", b.StateText, b.Critical);
            Tile("Design", ShortWh(b.DesignedCapacity, b));
            Tile("Full charge", ShortWh(b.FullChargedCapacity, b));
            Tile("Now", ShortWh(b.CurrentCapacity, b));
            Tile("Voltage", b.Volts.HasValue ? b.Volts.Value.ToString("0.00") + " V" : "-");
            Tile("Power", b.Watts.HasValue ? b.Watts.Value.ToString("0.00") + " W" : "-");
            Tile("Cycles", b.CycleCount.HasValue ? b.CycleCount.Value.ToString() : "-");
            // TemperatureC is nullable and a missing value compares false, so only a reported
            // temperature above 50 turns the tile red.
            Tile("Temperature", b.TemperatureC.HasValue ? b.TemperatureC.Value.ToString("0.0") + " °C" : "-",
                 b.TemperatureC > 50);

            UpdateCharts(b);

            // For a single battery the status reads "1 battery, " plus the lower-cased state and
            // "read via IOCTL" or "read via WMI". Any source not containing "IOCTL" is labelled
            // WMI.
            string state = b.StateText.ToLowerInvariant();
            _lblStatus.Text = _batteries.Count + (_batteries.Count == 1 ? " battery" : " batteries") +
                              ", " + state + ", read via " + (b.Source.Contains("IOCTL") ? "IOCTL" : "WMI");
        }

        private void ShowEmpty()
        {
            // Blanks every row first so nothing from an earlier battery remains, then fills the
            // few facts known without one. The power source is taken from _power only when its AC
            // state is known.
            foreach (string key in DetailKeys) Set(key, "-");
            Set("Status", "No battery detected");
            Set("Power source", _power != null && !_power.AcUnknown ? _power.SourceText : "unknown");
            Set("Data source", "GetSystemPowerStatus only");
            _details["Status"].ForeColor = OnDarkMuted;
            _details["Health"].ForeColor = OnDark;

            foreach (string key in TileKeys) Tile(key, "-");
            Tile("State", "none");
            _lblStatus.Text = "No battery detected on this machine.";
        }

        private void UpdateCharts(BatteryInfo b)
        {
            // Now moves forward even when no new sample arrives, so the charts keep scrolling.
            double now = _clock.Elapsed.TotalSeconds;
            _chartCharge.Now = now;
            _chartPower.Now = now;

            var s = b.Samples;
            if (s.Count == 0) return;

            // Only the newest sample is added here; the older ones were replayed when this battery
            // was chosen.
            var last = s[s.Count - 1];
            _chartCharge.AddPoint(last.T, last.Percent);
            _chartPower.AddPoint(last.T, last.Watts);
            _chartPower.Extra = b.Charging ? "charging" : b.Discharging ? "discharging" : "idle";
            _chartCharge.Invalidate();
            _chartPower.Invalidate();
        }

        /// <summary>
        /// Throws KeyNotFoundException for any key that is not in DetailKeys.
        /// </summary>
        private void Set(string key, string value) { _details[key].Text = value; }

        private void Tile(string key, string value, bool alarm = false)
        {
            // The colour is reset to Ink unless alarm is true, so a tile drops its alarm colour on
            // the next pass.
            var l = _tiles[key];
            l.Text = value;
            l.ForeColor = alarm ? Alarm : Ink;
        }

        /// <summary>
        /// 45120 becomes "45.12 Wh   (45120 mWh)". When the battery reports relative capacity, the
        /// raw number is shown with "(relative units)" because it is not in mWh.
        /// </summary>
        private static string Capacity(uint? mWh, BatteryInfo b)
        {
            if (!mWh.HasValue) return "not reported";
            if (b.RelativeCapacity) return mWh.Value.ToString() + " (relative units)";
            return (mWh.Value / 1000.0).ToString("0.00") + " Wh   (" + mWh.Value.ToString() + " mWh)";
        }

        /// <summary>
        /// Shorter tile form: 45120 becomes "45.1 Wh", and a relative capacity shows as the bare
        /// number.
        /// </summary>
        private static string ShortWh(uint? mWh, BatteryInfo b)
        {
            if (!mWh.HasValue) return "-";
            if (!b.RelativeCapacity) return (mWh.Value / 1000.0).ToString("0.0") + " Wh";
            return mWh.Value.ToString();
        }

        /// <summary>
        /// Hours come from TotalHours and minutes from the 0 to 59 Minutes part, so 95 minutes
        /// reads "1 h 35 min" and 26 hours reads "26 h 0 min". Under an hour shows minutes only,
        /// and a negative span is floored to "0 min".
        /// </summary>
        private static string Hm(TimeSpan t)
        {
            if (t.TotalHours >= 1)
                return ((int)t.TotalHours).ToString() + " h " + t.Minutes.ToString() + " min";
            return Math.Max(0, (int)t.TotalMinutes).ToString() + " min";
        }

        // ---------------- actions ----------------

        private void SaveReport()
        {
            // The default name includes the time to the second, so repeated saves do not overwrite
            // each other.
            using (var dlg = new SaveFileDialog
            {
                Filter = "HTML report (*.html)|*.html",
                FileName = "accuinfo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                // The lists are copied so the report is built from a snapshot. The _system fields
                // are null until system facts arrive, hence the empty-string fallbacks.
                var data = new ReportData
                {
                    Started = _startWall,
                    Generated = DateTime.Now,
                    MonitorSeconds = _clock.Elapsed.TotalSeconds,
                    Batteries = new List<BatteryInfo>(_batteries),
                    Power = _power,
                    Events = new List<(DateTime, string)>(_events),
                    Vendor = _system.Vendor ?? "", Model = _system.Model ?? "",
                    Bios = _system.Bios ?? "", SystemSerial = _system.Serial ?? "",
                    Chassis = _system.Chassis ?? ""
                };

                try
                {
                    ReportBuilder.AppVersion = VersionText;
                    ReportBuilder.AppCopyright = Copyright;
                    // UTF8Encoding(false) writes UTF-8 without a byte order mark.
                    System.IO.File.WriteAllText(dlg.FileName, ReportBuilder.Build(data),
                                                new System.Text.UTF8Encoding(false));
                    AddLog("Report saved: " + dlg.FileName);
                }
                catch (Exception ex)
                {
                    // A failed write shows its message and returns without offering to open the
                    // file.
                    MessageBox.Show(this, ex.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (MessageBox.Show(this, "Report saved.\r\n\r\nOpen it in the browser now?",
                                    "AccuInfo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                try
                {
                    // UseShellExecute opens the file with whichever program handles .html files. A
                    // failure here is only logged.
                    Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AddLog("Could not open the report: " + ex.Message);
                }
            }
        }

        private void CopyDetails()
        {
            var sb = new StringBuilder();
            sb.AppendLine("AccuInfo " + VersionText + " - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Trim removes the lone space when vendor and model are both empty or null.
            sb.AppendLine(Environment.MachineName + "  " + (_system.Vendor + " " + _system.Model).Trim());
            sb.AppendLine();

            if (_batteries.Count == 0)
            {
                sb.AppendLine("No battery detected.");
            }
            else
            {
                // Copies only the selected battery. Values are read back from the detail labels,
                // so the text matches the window. PadRight(22) is wider than the longest key, so
                // the values line up in one column.
                var b = Selected;
                sb.AppendLine("Battery " + (b.Index + 1) + ": " + b.Title);
                foreach (string key in DetailKeys)
                    sb.AppendLine(key.PadRight(22) + _details[key].Text);
            }

            try
            {
                // Clipboard.SetText can throw when the clipboard cannot be opened. The failure is
                // logged rather than shown.
                Clipboard.SetText(sb.ToString());
                AddLog("Details copied to the clipboard.");
            }
            catch (Exception ex)
            {
                AddLog("Clipboard is busy: " + ex.Message);
            }
        }

    }
}
