using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AccuInfo.Tests
{
    /// <summary>The window's jobs, on the real MainForm under a display: controls found by text or type.</summary>
    public class MainFormTests
    {
        sealed class Window : IDisposable
        {
            public readonly MainForm Form = new MainForm();

            public Window()
            {
                Form.Show();
                Pump(() => Log.Count > 1);   // the first read logs at least one line
            }

            public IEnumerable<Control> All => Controls(Form);
            public Button Button(string text) => All.OfType<Button>().Single(b => b.Text == text);
            public ChartControl[] Charts => All.OfType<ChartControl>().ToArray();
            public List<string> Log => All.OfType<ListBox>().Single().Items.Cast<string>().ToList();

            /// <summary>The value of a detail row or a tile: both add it to their table right after its caption.</summary>
            public string Value(string caption, int which = 0)
            {
                // A caption can appear more than once; which picks the nth match in control order.
                var label = All.OfType<Label>().Where(l => l.Text == caption && l.Parent is TableLayoutPanel).ElementAt(which);
                // The value must be the very next child of the same table. A control added between
                // them breaks every lookup.
                return label.Parent.Controls[label.Parent.Controls.GetChildIndex(label) + 1].Text;
            }

            public void Refresh(Func<bool> until)
            {
                Button("Refresh").PerformClick();
                Pump(until);
            }

            public void Dispose() => Form.Dispose();
        }

        static IEnumerable<Control> Controls(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

        /// <summary>
        /// Runs the message loop on this thread so the form's timers and events fire. The final
        /// assert makes a timeout fail instead of letting the test go on.
        /// </summary>
        static void Pump(Func<bool> until, double seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(until(), "the window did not get there in time");
        }

        /// <summary>
        /// Reads the private _marks list by name, so renaming that field breaks these tests only at
        /// run time.
        /// </summary>
        static int Marks(ChartControl chart) =>
            ((List<float>)typeof(ChartControl).GetField("_marks", System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance).GetValue(chart)).Count;

        [Fact]
        public void OpensWithEveryPart()
        {
            Machine.Write(Machine.System + Machine.First);
            using (var w = new Window())
            {
                Assert.Equal("AccuInfo - battery information", w.Form.Text);
                Assert.NotNull(w.Form.Icon);
                Assert.NotNull(w.Button("Refresh"));
                Assert.NotNull(w.Button("Save report..."));
                Assert.NotNull(w.Button("Copy details"));
                Assert.Equal(2, w.Charts.Length);
                Assert.Contains(w.All, c => c is Label && c.Text == "v.1.0.0");
                Assert.Contains(w.All, c => c is Label && c.Text == "(C) SOLTAVEX.NET");

                Assert.Equal("Discharging", w.Value("Status"));
                // 20000 / 40000 mWh is 50 % charge, and 40000 / 50000 is 80 % health.
                Assert.Equal("50.0 %", w.Value("Charge"));
                Assert.Equal("80.0 %   (Good)", w.Value("Health"));
                // A rate of -8880 mW is 8.88 W leaving the pack; at 11100 mV that is 0.800 A.
                Assert.Equal("8.88 W out", w.Value("Power"));
                Assert.Equal("0.800 A", w.Value("Current"));
                // 8100 s is 2 h 15 min, as is 20000 mWh at 8.88 W.
                Assert.Equal("2 h 15 min", w.Value("Time remaining"));
                Assert.Equal("29 Feb 2020", w.Value("Manufacture date"));
                // The first alert level, 2500 mWh, is shown both in Wh and raw.
                Assert.Equal("2.50 Wh   (2500 mWh)", w.Value("Low battery alert"));
                Assert.Equal("system battery, charge control, discharge control", w.Value("Capabilities"));
                Assert.Equal("battery", w.Value("Power source"));
                Assert.Equal("412", w.Value("Cycles"));
                Assert.Equal("35.0 °C", w.Value("Temperature", 1));
                Assert.Contains(w.Log, l => l.EndsWith("Battery 1: Sanyo AB-1 via IOCTL (battery class driver), health 80.0 %"));
            }
        }

        [Fact]
        public void LogsEachStateChangeOnceAndMarksBothCharts()
        {
            string path = Machine.Write(Machine.System + Machine.First);
            using (var w = new Window())
            {
                // No state change has happened yet, so neither chart has a mark.
                Assert.All(w.Charts, c => Assert.Equal(0, Marks(c)));
                // The file is edited between reads, as a changing battery would look. (40000 -
                // 20000) mWh at 20000 mW gives the 1 h 0 min checked below.
                File.WriteAllText(path, File.ReadAllText(path).Replace("state = discharging", "state = online charging")
                                                              .Replace("rate = -8880", "rate = 20000").Replace("estimated_time = 8100\n", ""));
                w.Refresh(() => w.Value("Status") == "Charging");
                // A second refresh reads the same state again and must not log the change a second
                // time.
                w.Refresh(() => w.Log.Count(l => l.EndsWith("Battery 1 is now charging")) == 1);

                Assert.Equal(1, w.Log.Count(l => l.EndsWith("Battery 1 is now charging")));
                // One change puts exactly one mark on each chart.
                Assert.All(w.Charts, c => Assert.Equal(1, Marks(c)));
                Assert.Equal("1 h 0 min to full", w.Value("Time remaining"));
            }
        }

        [Fact]
        public void ReadsEverySecondAndLogsAProblemOnce()
        {
            // The first section reports no battery present, so Battery 1 fails to read while the
            // next section still supplies a status.
            Machine.Write(Machine.System + "[battery]\npresent = 0\n" + Machine.First);
            using (var w = new Window())
            {
                double first = w.Charts[0].Now;
                // The wait spans several reads, so a failure logged on every read would show up as
                // extra lines.
                Pump(() => w.Charts[0].Now > first + 2);

                Assert.Equal(1, w.Log.Count(l => l.Contains("Battery 1 cannot be read")));
                Assert.Equal("Discharging", w.Value("Status"));
            }
        }

        [Fact]
        public void BatteryListSwitchesDetailsTilesAndCharts()
        {
            Machine.Write(Machine.System + Machine.First + Machine.Second);
            using (var w = new Window())
            {
                // Waiting for two points keeps the Assert.All checks below from passing on an
                // empty list.
                Pump(() => Points(w.Charts[1]).Count >= 2);
                var list = w.All.OfType<ComboBox>().Single();
                Assert.True(list.Enabled);
                Assert.Equal(new[] { "Battery 1 - Sanyo AB-1", "Battery 2 - Slice" }, list.Items.Cast<string>());

                list.SelectedIndex = 1;

                Assert.Equal("Slice", w.Value("Device name"));
                // 15000 / 30000 = 50 % is below the Worn edge, hence Poor.
                Assert.Equal("50.0 %   (Poor)", w.Value("Health"));
                Assert.Equal("15.0 Wh", w.Value("Full charge"));
                // Battery 2's charge is 9000 / 15000 = 60 %, and its 3000 mW rate is 3 W. Every
                // point must come from the selected battery.
                Assert.All(Points(w.Charts[0]), p => Assert.Equal(60f, p.Y));
                Assert.All(Points(w.Charts[1]), p => Assert.Equal(3f, p.Y));
            }
        }

        static List<System.Drawing.PointF> Points(ChartControl chart) =>
            (List<System.Drawing.PointF>)typeof(ChartControl).GetField("_points",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(chart);

        [Fact]
        public void HotBatteryRaisesTheTemperatureAlarm()
        {
            Machine.Write(Machine.System + Machine.First.Replace("temperature = 3081", "temperature = 3265"));
            using (var w = new Window())
            {
                // The font size tells the tile apart from a detail label with the same text.
                var tile = w.All.OfType<Label>().Single(l => l.Text == "53.4 °C" && l.Font.Size == 12F);
                Assert.Equal(System.Drawing.Color.FromArgb(192, 57, 43), tile.ForeColor);
            }
        }

        [Fact]
        public void ChartWindowSpinnerSetsBothCharts()
        {
            Machine.Write(Machine.System + Machine.First);
            using (var w = new Window())
            {
                w.All.OfType<NumericUpDown>().Single().Value = 600;
                Assert.All(w.Charts, c => Assert.Equal(600, c.WindowSeconds));
            }
        }

        [Fact]
        public void SaveReportWritesTheReportAndOffersToOpenIt()
        {
            Machine.Write(Machine.System + Machine.First);
            string file = Path.Combine(Path.GetTempPath(), "accuinfo-saved-" + Guid.NewGuid().ToString("N") + ".html");
            using (var w = new Window())
            {
                // Lets the charts gather a few seconds of data before the report is written.
                Pump(() => w.Charts[0].Now > 2);
                bool offered = false;
                // The save dialog and the open prompt are modal, so the click below blocks. This
                // timer ticks inside their message loop and answers both.
                var answer = new System.Windows.Forms.Timer { Interval = 200 };
                answer.Tick += (_, __) =>
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != w.Form).ToList())
                    {
                        // The suggested file name beginning with accuinfo_ identifies the save
                        // dialog.
                        var name = Controls(f).OfType<ComboBox>().FirstOrDefault(c => c.Text.StartsWith("accuinfo_"));
                        if (name != null)
                        {
                            name.Text = file;
                            Controls(f).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                        }
                        var no = Controls(f).OfType<Button>().FirstOrDefault(b => b.Text == "No");
                        if (no != null)
                        {
                            offered = true;
                            no.PerformClick();
                        }
                    }
                };
                answer.Start();
                w.Button("Save report...").PerformClick();
                // Reached only once the modal prompts have closed.
                answer.Stop();

                Assert.True(offered);
                string html = File.ReadAllText(file);
                Assert.Contains("Good &ndash; 80.0 % of the design capacity", html);
                Assert.Contains("Charge over time", html);
                Assert.Contains("ACME Book 14", html);
                Assert.Contains(w.Log, l => l.EndsWith("Report saved: " + file));
            }
        }

        [Fact]
        public void CopyDetailsPutsEveryValueOnTheClipboard()
        {
            Machine.Write(Machine.System + Machine.First);
            using (var w = new Window())
            {
                w.Button("Copy details").PerformClick();
                string text = Clipboard.GetText();

                Assert.Contains("ACME Book 14", text);
                Assert.Contains("Battery 1: Sanyo AB-1", text);
                Assert.Contains("Serial number         77", text);
                Assert.Contains("Device path           \\\\?\\acpi#pnp0c0a#1#", text);
                // Detail lines pad each caption so the value starts at column 22; this counts the
                // 25 lines laid out that way.
                Assert.Equal(25, text.Split('\n').Count(l => l.Length > 22 && l[21] == ' ' && l[22] != ' '));
            }
        }

        [Fact]
        public void NoBatteryShowsNoBatteryDetected()
        {
            // A system section with no battery section means no battery at all.
            Machine.Write("[system]\nac = 1\n");
            using (var w = new Window())
            {
                Assert.Equal("No battery detected", w.Value("Status"));
                Assert.Equal("AC adapter", w.Value("Power source"));
                Assert.Contains(w.Log, l => l.EndsWith("No battery detected. Windows reports no battery on this machine."));
            }
        }
    }
}
