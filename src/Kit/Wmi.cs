using System;
using System.Collections.Generic;
using System.Management;

namespace LanmeLio.Kit
{
    /// <summary>
    /// WMI queries as plain rows: one dictionary per instance, keyed by property name.
    /// </summary>
    internal static class Wmi
    {
        /// <summary>
        /// A query that WMI rejects (for example one naming a property the class lacks) gives no
        /// rows, so callers can retry with a smaller select.
        /// </summary>
        public static List<Dictionary<string, object>> Query(string ns, string wql, int timeoutMs)
        {
            var rows = new List<Dictionary<string, object>>();
            var options = new EnumerationOptions();
            options.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
            try
            {
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(wql), options))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject o in results)
                    {
                        using (o)
                        {
                            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
                            rows.Add(row);
                        }
                    }
                }
            }
            catch (ManagementException) { return new List<Dictionary<string, object>>(); }
            return rows;
        }

        private static object Get(Dictionary<string, object> row, string name)
        {
            object value;
            return row != null && row.TryGetValue(name, out value) ? value : null;
        }

        public static string Str(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            return v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static long? Long(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            if (v == null) return null;
            try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { return null; }
            catch (OverflowException) { return null; }
            catch (InvalidCastException) { return null; }
        }

        public static bool? Bool(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            if (v == null) return null;
            try { return Convert.ToBoolean(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
        }
    }
}
