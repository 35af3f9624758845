// Stand-in for WMI (System.Management), compiled into non-Windows builds only: Mono's
// System.Management throws NotImplementedException. Queries are answered from a text file that
// describes the machine, one "Class.Property=value" a line, named by the environment variable
// GALDALIA_WMI_FILE; a method call is written to standard error, not carried out.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ConnectionOptions
    {
        /// <summary>
        /// This stub only stores EnablePrivileges and never reads it, whereas System.Management
        /// enables the caller's privileges on the WMI connection.
        /// </summary>
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ConnectionOptions Options { get; } = new ConnectionOptions();
    }

    /// <summary>
    /// One instance of a class: the properties that the query selected.
    /// </summary>
    public class ManagementObject
    {
        private readonly string className;
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(string className, Dictionary<string, object> properties)
        {
            this.className = className;
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found");
                }
                return value;
            }
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            Console.Error.WriteLine("WMI stand-in: {0}.{1}({2}) not carried out", className, methodName,
                string.Join(", ", args ?? new object[0]));
            // The stub always returns 0u, while System.Management returns the value that the
            // invoked WMI method gives back.
            return 0u;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        public const string MachineFileVariable = "GALDALIA_WMI_FILE";

        private static readonly Regex QueryPattern = new Regex(
            @"^\s*select\s+(?<properties>.+?)\s+from\s+(?<class>\w+)(\s+where\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex ConditionPattern = new Regex(
            @"^\s*(?<property>\w+)\s*(?<operator>=|like)\s*'(?<value>[^']*)'\s*$", RegexOptions.IgnoreCase);

        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementScope Scope { get; } = new ManagementScope();

        public ManagementObjectCollection Get()
        {
            Match match = QueryPattern.Match(query);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string className = match.Groups["class"].Value;
            Dictionary<string, object> instance = ReadClass(className);
            var objects = new List<ManagementObject>();
            // The stub yields at most one instance per class, because the file holds one set of
            // properties per class; real WMI returns every matching instance.
            if (instance.Count > 0 && (!match.Groups["where"].Success || Matches(instance, match.Groups["where"].Value)))
            {
                string selected = match.Groups["properties"].Value.Trim();
                var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in instance)
                {
                    if (selected == "*" || selected.Split(',').Any(p => p.Trim().Equals(property.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        properties[property.Key] = property.Value;
                    }
                }
                objects.Add(new ManagementObject(className, properties));
            }
            return new ManagementObjectCollection(objects);
        }

        /// <summary>
        /// Conditions joined by "and", each "Prop = 'v'" or "Prop like 'v%'", compared as WQL
        /// compares strings: without regard to case.
        /// </summary>
        private static bool Matches(Dictionary<string, object> instance, string where)
        {
            foreach (string condition in Regex.Split(where, @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                Match match = ConditionPattern.Match(condition);
                if (!match.Success)
                {
                    throw new ManagementException("Invalid query");
                }
                object actual;
                if (!instance.TryGetValue(match.Groups["property"].Value, out actual))
                {
                    throw new ManagementException("Invalid query");
                }
                string value = match.Groups["value"].Value;
                string pattern = match.Groups["operator"].Value == "="
                    ? Regex.Escape(value)
                    : Regex.Escape(value).Replace("%", ".*").Replace("_", ".");
                if (!Regex.IsMatch(Convert.ToString(actual), "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The class's properties from the machine file, typed as WMI types them here: True and
        /// False as Boolean, whole numbers as UInt32, the rest as String.
        /// </summary>
        private static Dictionary<string, object> ReadClass(string className)
        {
            string path = Environment.GetEnvironmentVariable(MachineFileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new ManagementException(MachineFileVariable + " names no machine file");
            }
            var instance = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path))
            {
                int dot = line.IndexOf('.');
                int equals = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#") || dot < 0 || equals < dot
                    || !line.Substring(0, dot).Trim().Equals(className, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string text = line.Substring(equals + 1).Trim();
                bool flag;
                uint number;
                instance[line.Substring(dot + 1, equals - dot - 1).Trim()] =
                    bool.TryParse(text, out flag) ? flag : uint.TryParse(text, out number) ? (object)number : text;
            }
            return instance;
        }
    }
}
