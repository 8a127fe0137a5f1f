using System;
using LanmeLio.Kit;

namespace LanmeLio.NewBattery
{
    internal static class Demo
    {
        public const string Suspicious = "suspicious";
        public const string Genuine = "genuine";

        /// <summary>
        /// A fixed moment keeps the demo output repeatable. Taken and all history are anchored
        /// here, not to the clock.
        /// </summary>
        public static readonly DateTime Today = new DateTime(2026, 11, 29, 10, 30, 0);

        public static Snapshot Create(string kind)
        {
            // Any other kind, including null, falls back to the suspicious case.
            bool genuine = string.Equals(kind, Genuine, StringComparison.OrdinalIgnoreCase);
            Snapshot s = new Snapshot();
            s.IsDemo = true;
            s.DemoCase = genuine ? Genuine : Suspicious;
            s.Taken = Today;

            s.Machine = new MachineInfo
            {
                Manufacturer = "Dell Inc.",
                Model = "Latitude 5490",
                Family = "Latitude",
                ProductCode = "Latitude 5490",
                IsLaptop = true,
                HasBattery = true,
                OsName = "Microsoft Windows 11 Pro",
                OsDisplayVersion = "24H2"
            };

            BatteryInfo b = new BatteryInfo();
            b.DesignVoltageMV = 7600;
            b.VoltageMV = 8120;
            b.ChargePercent = 86;
            b.OnAc = true;

            if (genuine)
            {
                // A SMP cell sold under a "Dell" part number: full of capacity, 3 cycles in.
                b.Name = "DELL GJKNX86";
                b.Maker = "SMP";
                b.Chemistry = "LiP";
                b.DesignMWh = 68000;
                // Full charge is slightly above design: 68420 / 68000 is about 100.6 percent.
                b.FullMWh = 68420;
                b.Cycles = 3;
                b.Manufactured = new DateTime(2026, 8, 14);
            }
            else
            {
                // An OEM no-name cell sold under a "Dell" part number: 8950 mAh on the label,
                // 49'9 Wh in the tin, and 14 cycles already in.
                b.Name = "DELL GJKNX";
                b.Maker = "OEM";
                b.Chemistry = "LION";
                // At 7.6 V, 51280 mWh is about 6750 mAh, while the label's 8950 mAh at 7.6 V is
                // about 68 Wh.
                b.DesignMWh = 51280;
                b.FullMWh = 49870;
                b.Cycles = 14;
                b.Manufactured = new DateTime(2023, 3, 2);
            }
            s.Batteries.Add(b);

            // Half a year of weekly points, then the last six days.
            // Weekly points run from day -182 to day -14. In both cases they carry 68000 mWh
            // design, full falling from 44300 to 41420, and cycles from 412 to 484.
            DateTime day = Today.Date.AddDays(-182);
            for (int row = 0; row < 25; row++)
            {
                s.History.Add(Point(day.AddDays(7 * row), 68000, 44300 - row * 120, 412 + row * 3));
            }
            DateTime run = Today.Date.AddDays(-5);
            for (int row = 0; row < 6; row++)
            {
                if (genuine)
                {
                    // Integer division gives cycles 1, 1, 2, 2, 3, 3, ending at the battery's 3.
                    s.History.Add(Point(run.AddDays(row), 68000, 68420, 1 + row / 2));
                }
                else
                {
                    // This gives 12, 12, 13, 13, 14, 14, ending at the battery's 14 cycles.
                    s.History.Add(Point(run.AddDays(row), 51280, 49870, 12 + row / 2));
                }
            }
            return s;
        }

        private static HistoryPoint Point(DateTime start, long design, long full, int cycles)
        {
            HistoryPoint p = new HistoryPoint();
            p.Start = start;
            p.DesignMWh = design;
            p.FullMWh = full;
            p.Cycles = cycles;
            return p;
        }

        /// <summary>A claim typed to match one of the cases above.</summary>
        public static Claim ClaimFor(string kind)
        {
            Claim c = new Claim();
            if (string.Equals(kind, Genuine, StringComparison.OrdinalIgnoreCase))
            {
                c.CapacityText = "68 Wh";
                c.VoltageText = "7.6 V";
                c.PartNumber = "GJKNX";
            }
            else
            {
                // 8950 mAh at 7.6 V is about 68 Wh, the same promise as the genuine case.
                c.CapacityText = "8950 mAh";
                c.VoltageText = "7.6 V";
                c.PartNumber = "GJKNX";
            }
            return c;
        }
    }
}
