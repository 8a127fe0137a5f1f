using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The laptop itself, as its firmware names it to Windows.
    /// </summary>
    internal sealed class MachineInfo
    {
        // Firmware fills unset fields with these; none of them names a model.
        private static readonly string[] Placeholders =
        {
            "TO BE FILLED BY O.E.M.", "SYSTEM PRODUCT NAME", "SYSTEM MANUFACTURER", "DEFAULT STRING",
            "NOT APPLICABLE", "NOT SPECIFIED", "NONE", "OEM", "O.E.M.", "INVALID", "UNKNOWN", "TBD"
        };

        // SMBIOS chassis types of portables: portable, laptop, notebook, hand held, sub notebook,
        // docking station, convertible, detachable, tablet... see DSP0134 7.4.1.
        private static readonly int[] PortableChassis = { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 };

        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Family { get; set; }
        public string ProductCode { get; set; }
        public string OsName { get; set; }
        public string OsDisplayVersion { get; set; }
        public bool IsLaptop { get; set; }
        public bool HasBattery { get; set; }

        public bool IsVirtualMachine
        {
            get
            {
                string s = ((Manufacturer ?? "") + " " + (Model ?? "")).ToUpperInvariant();
                return new[] { "VMWARE", "VIRTUALBOX", "INNOTEK", "VIRTUAL MACHINE", "QEMU", "KVM", "XEN", "PARALLELS", "BOCHS" }
                    .Any(s.Contains);
            }
        }

        /// <summary>Maker and model for titles, e.g. "Dell Latitude 5490"; null when neither is known.</summary>
        public string DisplayName
        {
            get
            {
                string maker = ShortMaker(Manufacturer);
                string model = FriendlyModel;
                if (model == null) return maker;
                if (maker == null || model.StartsWith(maker, StringComparison.OrdinalIgnoreCase)) return model;
                return maker + " " + model;
            }
        }

        /// <summary>
        /// A model name fit for a shop link, or null for a placeholder. Lenovo puts the machine
        /// type in Model and the name people know in Family.
        /// </summary>
        public string FriendlyModel
        {
            get
            {
                if (ShortMaker(Manufacturer) == "Lenovo" && !IsPlaceholder(Family)) return Family.Trim();
                return IsPlaceholder(Model) ? null : Model.Trim();
            }
        }

        private static bool IsPlaceholder(string s)
        {
            return string.IsNullOrWhiteSpace(s) || Placeholders.Contains(s.Trim().ToUpperInvariant());
        }

        // "Dell Inc." -> "Dell", "Hewlett-Packard" -> "HP", "ASUSTeK COMPUTER INC." -> "ASUS".
        private static string ShortMaker(string m)
        {
            if (IsPlaceholder(m)) return null;
            string u = m.Trim().ToUpperInvariant();
            if (u.StartsWith("HEWLETT") || u == "HP" || u.StartsWith("HP ")) return "HP";
            if (u.StartsWith("ASUS")) return "ASUS";
            if (u.StartsWith("MICRO-STAR")) return "MSI";
            if (u.StartsWith("LENOVO")) return "Lenovo";
            if (u.StartsWith("DELL")) return "Dell";
            if (u.StartsWith("ACER")) return "Acer";
            if (u.StartsWith("MICROSOFT")) return "Microsoft";
            string first = m.Trim().Split(' ', ',')[0];
            return first.Length == 0 ? null : first;
        }

        public static MachineInfo Collect()
        {
            const string root = @"root\cimv2";
            var m = new MachineInfo();
            List<Dictionary<string, object>> cs = Wmi.Query(root, "SELECT * FROM Win32_ComputerSystem", 10000);
            Dictionary<string, object> c = cs.FirstOrDefault();
            m.Manufacturer = Wmi.Str(c, "Manufacturer");
            m.Model = Wmi.Str(c, "Model");
            m.Family = Wmi.Str(c, "SystemFamily");
            m.ProductCode = Wmi.Str(c, "SystemSKUNumber");
            // PCSystemType 2 is "mobile".
            bool portable = Wmi.Long(c, "PCSystemType") == 2;

            foreach (Dictionary<string, object> e in Wmi.Query(root, "SELECT ChassisTypes FROM Win32_SystemEnclosure", 10000))
            {
                object types;
                if (e.TryGetValue("ChassisTypes", out types) && types is Array)
                    foreach (object t in (Array)types)
                        if (PortableChassis.Contains(Convert.ToInt32(t))) portable = true;
            }
            m.IsLaptop = portable;
            m.HasBattery = Wmi.Query(root, "SELECT * FROM Win32_Battery", 10000).Count > 0;

            Dictionary<string, object> os = Wmi.Query(root, "SELECT Caption, Version FROM Win32_OperatingSystem", 10000).FirstOrDefault();
            m.OsName = Wmi.Str(os, "Caption");
            m.OsDisplayVersion = Wmi.Str(os, "Version");
            return m;
        }
    }
}
