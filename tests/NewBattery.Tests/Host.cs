/*
 * Shared test helpers: locating the stubs folder, making unique temp folders, and writing WMI_DATA
 * XML files from compact pipe-separated instance strings. Wmi turns strings such as Laptop, or the
 * pair from Battery, into instance elements with property children, saves them in a fresh temp
 * folder and returns the path to use as WMI_DATA. HostCollection names the xunit collection "host"
 * whose tests run one at a time.
 */
using System;
using System.IO;
using Xunit;

namespace LanmeLio.NewBattery.Tests
{
    // Tests that set WMI_DATA, POWERCFG_REPORT or the current folder, or open windows, run one at a time.
    [CollectionDefinition("host")]
    public class HostCollection { }

    static class Host
    {
        /// <summary>
        /// Computed once when Host is first touched; if no folder is found the type initializer
        /// throws and every use of Host fails.
        /// </summary>
        public static readonly string Stubs = FindStubs();

        static string FindStubs()
        {
            // Walks up from the test assembly's folder toward the root; the first ancestor whose
            // stubs folder holds powercfg.exe wins.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "powercfg.exe"))) return Path.Combine(d.FullName, "stubs");
            throw new InvalidOperationException("stubs/ not found");
        }

        public static string TempDir()
        {
            // The "N" GUID format gives 32 hex digits with no hyphens, so each call gets its own
            // folder; nothing here deletes them.
            string dir = Path.Combine(Path.GetTempPath(), "newbattery-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A WMI_DATA file: each instance is "namespace|class|name=value|name=value".
        public static string Wmi(params string[] instances)
        {
            var sb = new System.Text.StringBuilder("<wmi>");
            foreach (string instance in instances)
            {
                // For example "root\cimv2|Win32_ComputerSystem|Model=X" yields namespace
                // root\cimv2, class Win32_ComputerSystem and one property Model with value X.
                string[] parts = instance.Split('|');
                sb.Append("<instance namespace=\"" + parts[0] + "\" class=\"" + parts[1] + "\">");
                for (int i = 2; i < parts.Length; i++)
                {
                    // Splitting into at most two keeps any later '=' inside the value; a part with
                    // no '=' leaves kv[1] out of range and throws.
                    string[] kv = parts[i].Split(new[] { '=' }, 2);
                    sb.Append("<property name=\"" + kv[0] + "\">" + kv[1] + "</property>");
                }
                sb.Append("</instance>");
            }
            string path = Path.Combine(TempDir(), "wmi.xml");
            File.WriteAllText(path, sb.Append("</wmi>").ToString());
            return path;
        }

        public const string Laptop = @"root\cimv2|Win32_ComputerSystem|Manufacturer=LENOVO|Model=20L5S0ME00|SystemFamily=ThinkPad T480|PCSystemType=2";

        // The root\wmi rows of one battery.
        public static string[] Battery(string instance, string name, long design, long full, bool withDate = true)
        {
            // Both rows share the InstanceName, which ties the full-charge row to its static-data
            // row; withDate false drops ManufactureDate entirely.
            return new[]
            {
                @"root\wmi|BatteryStaticData|InstanceName=" + instance + "|DeviceName=" + name + "|ManufactureName=SMP|Chemistry=1313818956|DesignedCapacity=" + design
                    + (withDate ? "|ManufactureDate=20260801000000.000000+000" : ""),
                @"root\wmi|BatteryFullChargedCapacity|InstanceName=" + instance + "|FullChargedCapacity=" + full,
            };
        }
    }
}
