/*
 * Runs the built NewBattery.exe under mono with --export into a folder, then checks its exit code,
 * the report.txt it writes and whether report.png appears. Export builds the command line, hands a
 * WMI_DATA path to the child through its environment and waits for it to end, and Text reads the
 * text report back. The tests cover demo output, per-field option overrides, reading a described
 * PC, exit code 3 with no battery, and exit code 1 when the export target cannot be used as a
 * folder.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace LanmeLio.NewBattery.Tests
{
    // --export, run as the command line runs it: the built program under Mono.
    public class ExportTests
    {
        /// <summary>
        /// The exe is looked for beside the test assembly; extra args are joined with spaces and
        /// not quoted, so a value with spaces must bring its own quotes, as "\"50 Wh\"" does below.
        /// </summary>
        static int Export(string dir, string wmiData, params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "NewBattery.exe") + "\" --export \"" + dir + "\" " + string.Join(" ", args))
                { UseShellExecute = false };
            // Set on the start info, the variable reaches only the child, and null becomes an
            // empty string rather than being left out.
            start.EnvironmentVariables["WMI_DATA"] = wmiData ?? "";
            using (Process p = Process.Start(start))
            {
                // There is no timeout, so a program that never exits stalls the test.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static string Text(string dir) { return File.ReadAllText(Path.Combine(dir, "report.txt")); }

        [Fact]
        public void DemoWritesTextAndImage()
        {
            string dir = Host.TempDir();
            Assert.Equal(0, Export(dir, null, "--demo"));
            Assert.Contains("Result: Not as described", Text(dir));
            using (var png = new Bitmap(Path.Combine(dir, "report.png")))
                Assert.Equal(1075, png.Width);
        }

        [Fact]
        public void OptionsReplaceTheirOwnFields()
        {
            string dir = Host.TempDir();
            Assert.Equal(0, Export(dir, null, "--demo", "--demo-case", "genuine"));
            Assert.Contains("Result: Looks new and as described", Text(dir));
            // The same folder is reused, so this run's report.txt replaces the genuine-case one;
            // claim, volts, pn and original each replace only their own line, with 50 and 60
            // printed as 50.0 Wh and 60.0 Wh.
            Assert.Equal(0, Export(dir, null, "--demo", "--claim", "\"50 Wh\"", "--volts", "11.4", "--pn", "ABC123", "--original", "60"));
            string text = Text(dir);
            Assert.Contains("  Capacity: 50.0 Wh\n  Voltage: 11.4 V\n  Part number: ABC123\n  Original battery: 60.0 Wh", text.Replace("\r\n", "\n"));
        }

        [Fact]
        public void ReadsThePcAndExitsThreeWithoutABattery()
        {
            string dir = Host.TempDir();
            Assert.Equal(0, Export(dir, Path.Combine(Host.Stubs, "wmi.xml")));
            Assert.Contains("Laptop: HP EliteBook 840 G5", Text(dir));
            Assert.True(File.Exists(Path.Combine(dir, "report.png")));

            string none = Host.TempDir();
            // Host.Laptop alone is a machine row with no battery rows, which gives exit code 3, a
            // one-line text naming the laptop and no image.
            Assert.Equal(3, Export(none, Host.Wmi(Host.Laptop)));
            Assert.Equal("No battery found on this PC (Lenovo ThinkPad T480).", Text(none).Trim());
            Assert.False(File.Exists(Path.Combine(none, "report.png")));
        }

        [Fact]
        public void FailureExitsOne()
        {
            // A file named taken stands where the export folder should be, so the export cannot
            // write there and exits 1.
            string file = Path.Combine(Host.TempDir(), "taken");
            File.WriteAllText(file, "");
            Assert.Equal(1, Export(file, null, "--demo"));
        }
    }
}
