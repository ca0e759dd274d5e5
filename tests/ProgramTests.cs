/*
 * Runs the built program as a separate mono process in a fresh temporary folder and checks its
 * exit code, console text and the HTML report it writes. Each test first hands Machine.Write the
 * [system] and [battery] text the program will read, then calls Run with the command-line
 * arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace AccuInfo.Tests
{
    /// <summary>The headless report, run as its user runs it: AccuInfo.exe --report [FILE].</summary>
    public class ProgramTests
    {
        /// <summary>
        /// Launches the assembly that holds MainForm; both streams are read to their end before
        /// WaitForExit, so ExitCode is only taken after the process has finished.
        /// </summary>
        static (int Code, string Out, string Err) Run(string folder, params string[] args)
        {
            // The working directory is the test's folder, so the default report name and a
            // relative path like none.html both land there.
            var start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output, error);
            }
        }

        /// <summary>
        /// A new GUID in N format gives each call its own empty folder, so runs never see each
        /// other's reports.
        /// </summary>
        static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "accuinfo-" + Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void WritesTheReportToTheDefaultFileAndSaysWhere()
        {
            Machine.Write(Machine.System + Machine.First);
            string folder = Folder();
            var run = Run(folder, "-r");

            Assert.Equal(0, run.Code);
            // Multiline lets ^ and $ match the one output line; the captured path can end in a
            // carriage return, which Trim removes before it is used.
            var written = Regex.Match(run.Out, @"^Report written: (.*accuinfo_\d{8}_\d{6}\.html)$", RegexOptions.Multiline);
            Assert.True(written.Success, run.Out + run.Err);
            Assert.Equal(folder, Path.GetDirectoryName(written.Groups[1].Value.Trim()));
            string html = File.ReadAllText(written.Groups[1].Value.Trim());
            Assert.Contains("Good &ndash; 80.0 % of the design capacity", html);
            Assert.Contains("<tr><th>Unique ID</th><td>77SanyoAB-1</td></tr>", html);
            Assert.Contains("<tr><th>Chassis</th><td>Laptop</td></tr>", html);
            Assert.Contains("<tr><th>Battery saver</th><td>on</td></tr>", html);
        }

        [Fact]
        public void APathThatCannotBeWrittenFailsWithExitCodeOne()
        {
            Machine.Write(Machine.System + Machine.First);
            var run = Run(Folder(), "--report", "/nonexistent-folder/report.html");

            // A folder that does not exist under the root makes the write fail, and the message
            // goes to standard error.
            Assert.Equal(1, run.Code);
            Assert.StartsWith("Report failed: ", run.Err);
        }

        [Fact]
        public void WithNoBatteryTheReportSaysNoBatteryDetected()
        {
            // No [battery] section at all, yet the report is still written with exit code 0.
            Machine.Write("[system]\nac = 1\n");
            string folder = Folder();
            var run = Run(folder, "--report", "none.html");

            Assert.Equal(0, run.Code);
            string html = File.ReadAllText(Path.Combine(folder, "none.html"));
            Assert.Contains("<strong>No battery detected</strong>", html);
            Assert.Contains("running on the AC adapter", html);
        }
    }
}
