/*
 * Starts the program either as a one-shot reporter or as the windowed app. If the first argument
 * is "--report" or "-r", it reads batteries once and writes an HTML report, with an optional
 * second argument as the output path. It returns exit code 0 on success and 1 if building or
 * writing fails. Any other start runs MainForm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace AccuInfo
{
    static class Program
    {
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(uint processId);

        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && (args[0] == "--report" || args[0] == "-r"))
            {
                Environment.ExitCode = WriteReport(args.Length > 1 ? args[1] : null);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        // Headless snapshot: poll once, write an HTML report, exit.
        // Attaches to the parent process's console so the result lines are visible
        // when started from a command prompt.
        static int WriteReport(string path)
        {
            // The value asks for the parent process's console, and the result is ignored, so the
            // run continues when there is none.
            AttachConsole(0xFFFFFFFF);
            // The default name is accuinfo_yyyyMMdd_HHmmss.html in the working directory, so runs
            // started in different seconds get different files.
            if (path == null) path = Path.Combine(Environment.CurrentDirectory,
                "accuinfo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html");

            var prog  = new List<string>();
            var found = BatteryReader.ReadAll(prog);
            // WMI is tried only when the native reader finds no battery, and both readers append
            // their progress lines to prog.
            if (found.Count == 0) found = WmiFallback.ReadAll(prog);

            var sys  = WmiFallback.SystemFacts();
            // Started and Generated share one timestamp, and MonitorSeconds stays 0 because
            // nothing is monitored here.
            var now  = DateTime.Now;
            var data = new ReportData
            {
                Started   = now,
                Generated = now,
                Batteries = found,
                Power     = BatteryReader.ReadPowerStatus(),
                Vendor = sys.Vendor, Model = sys.Model, Bios = sys.Bios,
                SystemSerial = sys.Serial, Chassis = sys.Chassis,
            };
            foreach (string line in prog) data.Events.Add((now, line));

            try
            {
                ReportBuilder.AppVersion      = MainForm.VersionText;
                ReportBuilder.AppCopyright    = MainForm.Copyright;
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(path, ReportBuilder.Build(data), new UTF8Encoding(false));
                Console.WriteLine("Report written: " + path);
                return 0;
            }
            catch (Exception ex)
            {
                // Only failures inside this try are caught, so an exception while reading
                // batteries or system facts is not turned into exit code 1.
                Console.Error.WriteLine("Report failed: " + ex.Message);
                return 1;
            }
        }
    }
}
