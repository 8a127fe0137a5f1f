// Stand-in for Windows Management Instrumentation (System.Management) for running under Mono; it
// is not the real thing. It holds only the types and members the program calls, with the names,
// declaring types and signatures of the real assembly, so that Mono binds the program's references
// to them. Queries are answered from an XML file (see WmiData.cs).
using System.Collections.Generic;
using System.ComponentModel;

namespace System.Management
{
    public class ManagementScope
    {
        internal readonly string Path;

        public ManagementScope(string path) { Path = path; }
    }

    public class ObjectQuery
    {
        internal readonly string Text;

        public ObjectQuery(string query) { Text = query; }
    }

    // Timeout is declared here, as in the real assembly. It is kept but not used.
    public abstract class ManagementOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class EnumerationOptions : ManagementOptions
    {
    }

    public class ManagementObjectSearcher : Component
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            return WmiData.Run(scope.Path, query.Text);
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementBaseObject> rows;
        private readonly string error;

        internal ManagementObjectCollection(List<ManagementBaseObject> rows, string error)
        {
            this.rows = rows;
            this.error = error;
        }

        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(this); }

        public void Dispose() { }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly ManagementObjectCollection owner;
            private int index = -1;

            internal ManagementObjectEnumerator(ManagementObjectCollection owner) { this.owner = owner; }

            public ManagementBaseObject Current { get { return owner.rows[index]; } }

            public bool MoveNext()
            {
                // Like WMI, a rejected query fails when the results are read, not in Get().
                if (owner.error != null) throw new ManagementException(owner.error);
                return ++index < owner.rows.Count;
            }

            public void Dispose() { }
        }
    }

    public class ManagementBaseObject : Component
    {
        private readonly PropertyDataCollection properties;

        internal ManagementBaseObject(PropertyDataCollection properties) { this.properties = properties; }

        public virtual PropertyDataCollection Properties { get { return properties; } }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(PropertyDataCollection properties) : base(properties) { }
    }

    public class PropertyDataCollection
    {
        private readonly List<PropertyData> items;

        internal PropertyDataCollection(List<PropertyData> items) { this.items = items; }

        public PropertyDataEnumerator GetEnumerator() { return new PropertyDataEnumerator(items); }

        public class PropertyDataEnumerator
        {
            private readonly List<PropertyData> items;
            private int index = -1;

            internal PropertyDataEnumerator(List<PropertyData> items) { this.items = items; }

            public PropertyData Current { get { return items[index]; } }

            public bool MoveNext() { return ++index < items.Count; }
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public sealed class ManagementDateTimeConverter
    {
        private ManagementDateTimeConverter() { }

        /// <summary>
        /// Reads DMTF text, yyyyMMddHHmmss.ffffff then a sign and the offset from UTC in minutes
        /// (for example "20190530000000.000000+000"), as local time. Anything else throws an
        /// ArgumentException (ArgumentOutOfRangeException), as the real converter does.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            string s = dmtfDate;
            if (s == null || s.Length != 25 || s[14] != '.' || (s[21] != '+' && s[21] != '-'))
                throw new ArgumentOutOfRangeException("dmtfDate");
            int offset = Digits(s, 22, 3) * (s[21] == '-' ? -1 : 1);
            var t = new DateTimeOffset(Digits(s, 0, 4), Digits(s, 4, 2), Digits(s, 6, 2),
                Digits(s, 8, 2), Digits(s, 10, 2), Digits(s, 12, 2), TimeSpan.FromMinutes(offset));
            return t.AddTicks(Digits(s, 15, 6) * 10L).LocalDateTime;
        }

        private static int Digits(string s, int start, int length)
        {
            int n = 0;
            for (int i = start; i < start + length; i++)
            {
                if (s[i] < '0' || s[i] > '9') throw new ArgumentOutOfRangeException("dmtfDate");
                n = n * 10 + (s[i] - '0');
            }
            return n;
        }
    }
}
