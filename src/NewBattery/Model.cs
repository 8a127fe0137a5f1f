/*
 * Gathers a snapshot of the machine's batteries from WMI and from the Windows battery report.
 * Collect merges rows from several root\wmi battery classes per battery, matching them by
 * InstanceName or position, adds charge and design voltage from Win32_Battery, and falls back to
 * Win32_Battery alone when the static-data query finds nothing. When a battery is found, powercfg
 * writes an XML report to a temp file, and ParseReport adds capacity history and missing cycle
 * counts. Snapshot.Install then uses BatteryHistory.Analyze to find the latest battery change in
 * that history.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics;
using System.ComponentModel;
using LanmeLio.Kit;

namespace LanmeLio.NewBattery
{
    /// <summary>
    /// The lists are created here and only their contents change afterwards.
    /// </summary>
    internal sealed class Snapshot
    {
        public Snapshot()
        {
            Batteries = new List<BatteryInfo>();
            History = new List<HistoryPoint>();
        }
        public MachineInfo Machine { get; set; }
        public List<BatteryInfo> Batteries { get; private set; }
        public List<HistoryPoint> History { get; private set; }

        public bool IsDemo { get; set; }
        public string DemoCase { get; set; }
        public DateTime Taken { get; set; }

        public InstallInfo Install
        {
            // Recomputed on every read. Only given with exactly one battery, since History is one
            // list not split by battery; otherwise null.
            get { return Batteries.Count == 1 ? BatteryHistory.Analyze(History, Batteries[0], Taken) : null; }
        }
    }

    /// <summary>
    /// A null property means the source gave no value or one outside the accepted range.
    /// </summary>
    internal sealed class BatteryInfo
    {
        public string Name { get; set; }
        public string Maker { get; set; }
        public string Chemistry { get; set; }
        public long? DesignMWh { get; set; }
        public long? FullMWh { get; set; }
        public long? VoltageMV { get; set; }
        public long? DesignVoltageMV { get; set; }
        public int? Cycles { get; set; }
        public int? ChargePercent { get; set; }
        // True when the cycle count came from the battery report rather than WMI.
        public bool CyclesFromHistory { get; set; }
        public bool? OnAc { get; set; }
        public DateTime? Manufactured { get; set; }
    }

    // One session of the battery report's capacity history.
    internal sealed class HistoryPoint
    {
        public DateTime Start { get; set; }
        public long DesignMWh { get; set; }
        public long FullMWh { get; set; }
        public int? Cycles { get; set; }
    }

    // What BatteryHistory.Analyze learned about the last battery change.
    internal sealed class InstallInfo
    {
        /// <summary>
        /// Start of the oldest session that passed the filter; set whenever Analyze returns a
        /// result.
        /// </summary>
        public DateTime? HistoryFrom { get; set; }
        public DateTime? InstalledOn { get; set; }
        /// <summary>
        /// False means no change was detected; the installed and previous fields then stay null.
        /// </summary>
        public bool ChangeFound { get; set; }
        public long? PreviousDesignMWh { get; set; }
        public long? PreviousFullMWh { get; set; }
        public int? CyclesWhenInstalled { get; set; }
    }

    internal static class BatteryHistory
    {
        /// <summary>
        /// Returns null when no session passes the filter. A session needs positive capacities and
        /// a full charge below twice the design; sessions are sorted by start and scanned from the
        /// newest pair back, so the most recent change wins.
        /// </summary>
        public static InstallInfo Analyze(List<HistoryPoint> history, BatteryInfo b, DateTime now)
        {
            List<HistoryPoint> sessions = history
                .Where(h => h.DesignMWh > 0 && h.FullMWh > 0 && h.FullMWh < h.DesignMWh * 2)
                .OrderBy(h => h.Start)
                .ToList();
            if (sessions.Count == 0) return null;
            var result = new InstallInfo();
            result.HistoryFrom = sessions[0].Start;

            for (int i = sessions.Count - 1; i > 0; i--)
            {
                HistoryPoint o = sessions[i - 1];
                HistoryPoint n = sessions[i];
                long dd = Math.Abs(n.DesignMWh - o.DesignMWh);
                // Example: an old design of 50000 gives a threshold of max(1000, 1500) = 1500, so
                // a new design of 52000, a difference of 2000, counts as a change.
                bool parameterChanged = dd > Math.Max(1000, o.DesignMWh * 0.03);
                // A jump in full charge counts when it exceeds 12% of the new design and 15% of
                // the old full, e.g. design 45000, full 30000 to 42000: 12000 > 5400 and 42000 >
                // 34500.
                bool stepAfterGap = n.FullMWh - o.FullMWh > n.DesignMWh * 0.12 && n.FullMWh > o.FullMWh * 1.15;
                if (parameterChanged || stepAfterGap)
                {
                    result.ChangeFound = true;
                    result.InstalledOn = n.Start;
                    result.PreviousDesignMWh = o.DesignMWh;
                    result.PreviousFullMWh = o.FullMWh;
                    // Taken from the first session after the change, so it can be null.
                    result.CyclesWhenInstalled = n.Cycles;
                    break;
                }
            }

            return result;
        }
    }

    internal static class BatteryReader
    {
        /// <summary>
        /// Builds one BatteryInfo per BatteryStaticData row; the other WMI lists fill in fields for
        /// that battery when they have a matching row.
        /// </summary>
        public static Snapshot Collect()
        {
            const string root = @"root\wmi";
            var s = new Snapshot();
            s.Taken = DateTime.Now;
            s.Machine = MachineInfo.Collect();

            List<Dictionary<string, object>> di = Wmi.Query(root, "SELECT InstanceName, DeviceName, ManufactureName, Chemistry, DesignedCapacity, ManufactureDate FROM BatteryStaticData", 10000);
            // Retries without ManufactureDate when the first query returns no rows, in case that
            // column alone empties the result.
            if (di.Count == 0)
                di = Wmi.Query(root, "SELECT InstanceName, DeviceName, ManufactureName, Chemistry, DesignedCapacity FROM BatteryStaticData", 10000);
            List<Dictionary<string, object>> fc = Wmi.Query(root, "SELECT InstanceName, FullChargedCapacity FROM BatteryFullChargedCapacity", 10000);
            List<Dictionary<string, object>> cc = Wmi.Query(root, "SELECT InstanceName, CycleCount FROM BatteryCycleCount", 10000);
            List<Dictionary<string, object>> st = Wmi.Query(root, "SELECT InstanceName, Voltage, PowerOnline FROM BatteryStatus", 10000);
            // These rows carry no InstanceName, so they are paired with batteries by position
            // only.
            List<Dictionary<string, object>> pack = Wmi.Query(@"root\cimv2", "SELECT DesignVoltage, EstimatedChargeRemaining, DesignCapacity, FullChargeCapacity, Chemistry FROM Win32_Battery", 10000);

            for (int i = 0; i < di.Count; i++)
            {
                Dictionary<string, object> r = di[i];
                string instance = Wmi.Str(r, "InstanceName");
                var b = new BatteryInfo();
                b.Name = Clean(Wmi.Str(r, "DeviceName"));
                b.Maker = Clean(Wmi.Str(r, "ManufactureName"));
                b.Chemistry = DecodeChemistry(Wmi.Long(r, "Chemistry"));
                b.DesignMWh = ValidCapacity(Wmi.Long(r, "DesignedCapacity"));
                b.Manufactured = ParseWmiDate(Wmi.Str(r, "ManufactureDate"));

                Dictionary<string, object> f = Match(fc, instance, i);
                b.FullMWh = ValidCapacity(Wmi.Long(f, "FullChargedCapacity"));

                Dictionary<string, object> c = Match(cc, instance, i);
                long? cycles = Wmi.Long(c, "CycleCount");
                // Counts outside 0 to 99999 leave Cycles null.
                if (cycles.HasValue && cycles.Value >= 0 && cycles.Value < 100000)
                    b.Cycles = (int)cycles.Value;

                Dictionary<string, object> w = Match(st, instance, i);
                long? voltage = Wmi.Long(w, "Voltage");
                // Readings outside the open range 2000 to 30000 leave VoltageMV null.
                if (voltage.HasValue && voltage.Value > 2000 && voltage.Value < 30000)
                    b.VoltageMV = voltage;
                b.OnAc = Wmi.Bool(w, "PowerOnline");

                Dictionary<string, object> p = i < pack.Count ? pack[i] : null;
                FillFromWin32(b, p);

                s.Batteries.Add(b);
            }

            // Fallback when static data gave no battery: one battery from the first Win32_Battery
            // row, only if MachineInfo reports a battery. Chemistry here is a numeric code, mapped
            // to a name for four values; any other value leaves it null.
            if (s.Batteries.Count == 0 && pack.Count > 0 && s.Machine.HasBattery)
            {
                var b = new BatteryInfo();
                FillFromWin32(b, pack[0]);
                b.DesignMWh = ValidCapacity(Wmi.Long(pack[0], "DesignCapacity"));
                b.FullMWh = ValidCapacity(Wmi.Long(pack[0], "FullChargeCapacity"));
                long? chem = Wmi.Long(pack[0], "Chemistry");
                if (chem == 6) b.Chemistry = "Li-ion";
                else if (chem == 8) b.Chemistry = "LiP";
                else if (chem == 5) b.Chemistry = "NiMH";
                else if (chem == 4) b.Chemistry = "NiCd";
                s.Batteries.Add(b);
            }

            // The report only feeds history and cycle counts, so it is skipped when no battery was
            // found.
            if (s.Batteries.Count > 0)
                ReadPowercfgReport(s);

            return s;
        }

        private static void FillFromWin32(BatteryInfo b, Dictionary<string, object> w)
        {
            if (w == null) return;
            long? dv = Wmi.Long(w, "DesignVoltage");
            if (dv.HasValue && dv.Value > 2000 && dv.Value < 30000)
                b.DesignVoltageMV = dv;
            long? pct = Wmi.Long(w, "EstimatedChargeRemaining");
            if (pct.HasValue && pct.Value >= 0 && pct.Value <= 100)
                b.ChargePercent = (int)pct.Value;
        }

        /// <summary>
        /// Prefers the row whose InstanceName equals the instance ignoring case; with no match or
        /// no instance it falls back to the row at the same index, or null when there is none.
        /// </summary>
        private static Dictionary<string, object> Match(List<Dictionary<string, object>> rows, string instance, int index)
        {
            if (instance != null)
                foreach (Dictionary<string, object> r in rows)
                    if (string.Equals(Wmi.Str(r, "InstanceName"), instance, StringComparison.OrdinalIgnoreCase))
                        return r;
            return index < rows.Count ? rows[index] : null;
        }

        private static string Clean(string s)
        {
            if (s == null) return null;
            // Trims NUL padding as well as whitespace; an all-blank value becomes null.
            s = s.Trim('\0', ' ', '\t', '\r', '\n');
            return s.Length == 0 ? null : s;
        }

        // 0 and 0xFFFFFFFF mean the firmware did not say; above 1000 Wh is not a laptop battery.
        private static long? ValidCapacity(long? v)
        {
            if (!v.HasValue || v.Value <= 0 || v.Value >= 0xFFFFFFFFL || v.Value > 1000000) return null;
            return v;
        }

        public static string DecodeChemistry(long? code)
        {
            // Reads the low four bytes of the value, in the machine's byte order, as ASCII
            // characters. Zero bytes are skipped, any other byte outside printable ASCII yields
            // null, and a result that trims to empty is null.
            if (!code.HasValue || code.Value <= 0 || code.Value > 0xFFFFFFFFL) return null;
            byte[] bytes = BitConverter.GetBytes((uint)code.Value);
            var chars = new List<char>();
            foreach (byte b in bytes)
            {
                if (b == 0) continue;
                if (b < 32 || b > 126) return null;
                chars.Add((char)b);
            }
            string s = new string(chars.ToArray()).Trim();
            return s.Length == 0 ? null : s;
        }

        // "20190530000000.000000+000"
        private static DateTime? ParseWmiDate(string dmtf)
        {
            // Placeholder dates starting with zeros or asterisks count as unknown. Dates before
            // 2005 or more than 31 days ahead are rejected, as are strings the converter cannot
            // parse.
            if (string.IsNullOrEmpty(dmtf) || dmtf.StartsWith("0000") || dmtf.StartsWith("****")) return null;
            try
            {
                DateTime t = ManagementDateTimeConverter.ToDateTime(dmtf);
                if (t.Year < 2005 || t > DateTime.Now.AddDays(31)) return null;
                return t;
            }
            catch (ArgumentException) { return null; }
            catch (FormatException) { return null; }
        }

        private static void ReadPowercfgReport(Snapshot s)
        {
            // A GUID in the name keeps concurrent runs off the same file; finally deletes it
            // whatever the outcome.
            string path = Path.Combine(Path.GetTempPath(), "lanmelio-newbattery-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                string exe = Path.Combine(Environment.SystemDirectory, "powercfg.exe");
                if (!File.Exists(exe)) return;
                using (Process p = Process.Start(new ProcessStartInfo(exe, "/batteryreport /xml /output \"" + path + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    // Both redirected streams are drained in the background so the process cannot
                    // stall on a full pipe while this waits.
                    p.StandardOutput.ReadToEndAsync();
                    p.StandardError.ReadToEndAsync();
                    // After 20 seconds the process is killed and no report is read; a kill that
                    // fails, such as because the process already ended, is ignored.
                    if (!p.WaitForExit(20000)) { try { p.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { } return; }
                }
                if (!File.Exists(path)) return;
                // DTDs are ignored and no resolver is set, so loading the report fetches no
                // external entities.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                XDocument doc;
                using (XmlReader reader = XmlReader.Create(path, settings))
                    doc = XDocument.Load(reader);
                ParseReport(doc, s);
            }
            catch (Exception ex) { KitProgram.LogError(ex); }
            finally { try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }

        /// <summary>
        /// Element and attribute names are matched ignoring case and namespace, and entries are
        /// found at any depth.
        /// </summary>
        public static void ParseReport(XDocument doc, Snapshot s)
        {
            if (doc.Root == null) return;
            foreach (XElement e in doc.Root.Descendants().Where(x => Is(x, "HistoryEntry")))
            {
                // LocalStartDate is preferred over StartDate; entries without a date or with
                // non-positive capacities are skipped.
                DateTime? when = ParseDate(Value(e, "LocalStartDate") ?? Value(e, "StartDate"));
                long? design = ParseLong(Value(e, "DesignCapacity"));
                long? full = ParseLong(Value(e, "FullChargeCapacity"));
                if (!when.HasValue || !design.HasValue || !full.HasValue || design.Value <= 0 || full.Value <= 0) continue;
                var point = new HistoryPoint();
                point.Start = when.Value;
                point.DesignMWh = design.Value;
                point.FullMWh = full.Value;
                long? c = ParseLong(Value(e, "CycleCount"));
                if (c.HasValue && c.Value >= 0 && c.Value < 100000) point.Cycles = (int)c.Value;
                s.History.Add(point);
            }

            // Battery elements are paired with s.Batteries by position. Report cycles only fill
            // batteries WMI left without one, and must be above zero here, while history cycles
            // accept zero.
            List<XElement> batteries = doc.Root.Descendants().Where(x => Is(x, "Battery")).ToList();
            for (int i = 0; i < batteries.Count && i < s.Batteries.Count; i++)
            {
                BatteryInfo b = s.Batteries[i];
                if (b.Cycles.HasValue) continue;
                long? c = ParseLong(Leaf(batteries[i], "CycleCount"));
                if (c.HasValue && c.Value > 0 && c.Value < 100000)
                {
                    b.Cycles = (int)c.Value;
                    b.CyclesFromHistory = true;
                }
            }
        }

        private static bool Is(XElement e, string name) { return string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Looks for an attribute of that name first, then a leaf child element.
        /// </summary>
        private static string Value(XElement e, string name)
        {
            foreach (XAttribute a in e.Attributes())
                if (string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)) return a.Value.Trim();
            return Leaf(e, name);
        }
        private static string Leaf(XElement e, string name)
        {
            foreach (XElement child in e.Elements())
                if (!child.HasElements && Is(child, name)) return child.Value.Trim();
            return null;
        }
        private static long? ParseLong(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            long x;
            // Integer text is tried first; otherwise a decimal is rounded, e.g. "4400.6" gives
            // 4401. Both parses use the invariant culture.
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out x)) return x;
            double d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (long)Math.Round(d);
            return null;
        }
        private static DateTime? ParseDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            DateTime t;
            // Uses the invariant culture; a time without zone information is taken as local.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out t)) return t;
            return null;
        }
    }
}
