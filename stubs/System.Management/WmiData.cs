// Stand-in for Windows Management Instrumentation (System.Management) for running under Mono; it
// is not the real thing. Queries are answered from the XML file named by the environment variable
// WMI_DATA, read at each query (no variable or no file: no instances):
//
//   <wmi>
//     <instance namespace="root\cimv2" class="Win32_SystemEnclosure">
//       <property name="Manufacturer">HP</property>
//       <property name="ChassisTypes"><item>10</item></property>
//     </instance>
//   </wmi>
//
// A value that is a whole number comes back as long, True or False as bool, other text as string;
// a property with <item> children comes back as long[] when every item is a whole number, else as
// string[]. Only "SELECT p1, p2 FROM Class" and "SELECT * FROM Class" are understood.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    internal static class WmiData
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        internal static ManagementObjectCollection Run(string scope, string wql)
        {
            var rows = new List<ManagementBaseObject>();
            Match m = Select.Match(wql ?? "");
            if (!m.Success) return new ManagementObjectCollection(rows, "Invalid query");
            string ns = Namespace(scope);
            string cls = m.Groups[2].Value;
            List<XElement> instances = Load()
                .Where(i => Same(Attr(i, "namespace"), ns) && Same(Attr(i, "class"), cls))
                .ToList();

            // null selects all of each instance's properties. Otherwise each name must be held by
            // some instance of the class, and takes that instance's spelling.
            List<string> names = null;
            if (m.Groups[1].Value.Trim() != "*")
            {
                names = new List<string>();
                foreach (string part in m.Groups[1].Value.Split(','))
                {
                    string name = part.Trim();
                    if (name.Length == 0) return new ManagementObjectCollection(rows, "Invalid query");
                    XElement known = instances.SelectMany(Properties).FirstOrDefault(p => Same(Attr(p, "name"), name));
                    // With no instance at all the class is unknown: no rows, not an error.
                    if (known == null && instances.Count > 0) return new ManagementObjectCollection(rows, "Invalid query");
                    names.Add(known == null ? name : Attr(known, "name"));
                }
            }

            foreach (XElement instance in instances)
            {
                var values = new List<PropertyData>();
                if (names == null)
                {
                    foreach (XElement p in Properties(instance)) values.Add(new PropertyData(Attr(p, "name"), Value(p)));
                }
                else
                {
                    foreach (string name in names)
                    {
                        XElement p = Properties(instance).FirstOrDefault(x => Same(Attr(x, "name"), name));
                        values.Add(new PropertyData(name, p == null ? null : Value(p)));
                    }
                }
                rows.Add(new ManagementObject(new PropertyDataCollection(values)));
            }
            return new ManagementObjectCollection(rows, null);
        }

        private static IEnumerable<XElement> Load()
        {
            string path = Environment.GetEnvironmentVariable("WMI_DATA");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new XElement[0];
            return XDocument.Load(path).Root.Elements("instance");
        }

        private static IEnumerable<XElement> Properties(XElement instance) { return instance.Elements("property"); }

        // "\\.\root\wmi" and "root\WMI" name the same namespace.
        private static string Namespace(string path)
        {
            path = path ?? "";
            return path.StartsWith(@"\\.\") ? path.Substring(4) : path;
        }

        private static string Attr(XElement e, string name)
        {
            XAttribute a = e.Attribute(name);
            return a == null ? null : a.Value;
        }

        private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        private static object Value(XElement property)
        {
            List<string> items = property.Elements("item").Select(i => i.Value).ToList();
            if (items.Count == 0) return Scalar(property.Value);
            if (items.All(s => Scalar(s) is long)) return items.Select(s => (long)Scalar(s)).ToArray();
            return items.ToArray();
        }

        private static object Scalar(string text)
        {
            long n;
            if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return n;
            if (Same(text, "True")) return true;
            if (Same(text, "False")) return false;
            return text;
        }
    }
}
