/*
 * Runs BatteryReader.Collect against a WMI_DATA file and a battery report, then checks the
 * Snapshot it returns. The constructor writes a report with two history entries, points
 * POWERCFG_REPORT at it and makes the stubs folder current; Dispose restores the folder and clears
 * both variables. xunit creates a new instance for each test, so every test starts from that state
 * and sets WMI_DATA itself.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LanmeLio.NewBattery.Tests
{
    // BatteryReader.Collect as the program runs it: WMI through System.Management (the stand-in
    // here) and the history through powercfg.exe in the current folder.
    [Collection("host")]
    public class ReadTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the folder from before
        /// it is changed.
        /// </summary>
        readonly string folder = Environment.CurrentDirectory;

        public ReadTests()
        {
            string report = Path.Combine(Host.TempDir(), "report.xml");
            // Between the two entries the design capacity drops from 56000 to 50000 and the cycle
            // count falls from 420 to 3, which the first test expects to be read as a battery
            // change dated at the later entry.
            File.WriteAllText(report, @"<BatteryReport><History>
<HistoryEntry LocalStartDate='2026-06-01T00:00:00' DesignCapacity='56000' FullChargeCapacity='40000' CycleCount='420' />
<HistoryEntry LocalStartDate='2026-09-14T00:00:00' DesignCapacity='50000' FullChargeCapacity='49900' CycleCount='3' />
</History></BatteryReport>");
            Environment.SetEnvironmentVariable("POWERCFG_REPORT", report);
            Environment.CurrentDirectory = Host.Stubs;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = folder;
            Environment.SetEnvironmentVariable("WMI_DATA", null);
            Environment.SetEnvironmentVariable("POWERCFG_REPORT", null);
        }

        [Fact]
        public void CollectReadsTheBatteryAndItsHistory()
        {
            // Win32_Battery reports 0 for both capacities, yet the test expects FullMWh 49500 from
            // the root\wmi row; voltage comes from BatteryStatus and design voltage and charge
            // from Win32_Battery.
            Environment.SetEnvironmentVariable("WMI_DATA", Host.Wmi(Host.Battery(@"ACPI\PNP0C0A\1_0", "L17L3P71", 50000, 49500)
                .Concat(new[]
                {
                    Host.Laptop,
                    @"root\wmi|BatteryCycleCount|InstanceName=ACPI\PNP0C0A\1_0|CycleCount=4",
                    @"root\wmi|BatteryStatus|InstanceName=ACPI\PNP0C0A\1_0|Voltage=12100|PowerOnline=False",
                    @"root\cimv2|Win32_Battery|DesignVoltage=11400|EstimatedChargeRemaining=64|DesignCapacity=0|FullChargeCapacity=0|Chemistry=6",
                }).ToArray()));
            Snapshot s = BatteryReader.Collect();
            Assert.Equal("Lenovo ThinkPad T480", s.Machine.DisplayName);
            Assert.True(s.Machine.IsLaptop);
            BatteryInfo b = s.Batteries.Single();
            Assert.Equal("L17L3P71", b.Name);
            Assert.Equal("LION", b.Chemistry);
            Assert.Equal(49500, b.FullMWh);
            Assert.Equal(4, b.Cycles);
            Assert.Equal(12100, b.VoltageMV);
            Assert.Equal(11400, b.DesignVoltageMV);
            Assert.Equal(64, b.ChargePercent);
            Assert.False(b.OnAc);
            // Only the date part is compared, because ManufactureDate carries a time and an
            // offset.
            Assert.Equal(new DateTime(2026, 8, 1), b.Manufactured.Value.Date);
            InstallInfo install = s.Install;
            Assert.True(install.ChangeFound);
            Assert.Equal(new DateTime(2026, 9, 14), install.InstalledOn);
            Assert.Equal(56000, install.PreviousDesignMWh);
        }

        [Fact]
        public void CollectListsABatteryWhoseFirmwareHasNoManufactureDate()
        {
            // Without ManufactureDate the battery is still listed, keeping its design capacity of
            // 57000.
            Environment.SetEnvironmentVariable("WMI_DATA", Host.Wmi(Host.Battery("BAT0", "5B10W13930", 57000, 56000, withDate: false)));
            BatteryInfo b = BatteryReader.Collect().Batteries.Single();
            Assert.Equal(57000, b.DesignMWh);
            Assert.Null(b.Manufactured);
        }
    }
}
