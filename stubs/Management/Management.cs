// Stand-in for WMI (System.Management, whose Mono version throws). A WQL query
// "SELECT cols|* FROM Class [WHERE a = b [AND c = 'd' ...]]" runs over the instances in
// $HOST_STANDIN_DIR/wmi/<Class>.json, a JSON array of objects; a class with no file has no instances.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored in this stub, unlike System.Management, where the scope picks the
        /// machine and namespace that queries run against.
        /// </summary>
        public ManagementScope(string path)
        {
        }
    }

    public class WqlObjectQuery
    {
        internal readonly string QueryString;

        public WqlObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementObjectSearcher
    {
        private static readonly Regex Wql = new Regex(@"^\s*SELECT\s+(?<cols>.+?)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"^\s*(?<name>\w+)\s*=\s*(?<value>'[^']*'|""[^""]*""|\S+)\s*$");
        private readonly string query;

        /// <summary>
        /// Timeout and the other options have no effect on Get in this stub, unlike
        /// System.Management.
        /// </summary>
        public EnumerationOptions Options { get; } = new EnumerationOptions();

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectSearcher(ManagementScope scope, WqlObjectQuery query) : this(query.QueryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            Match match = Wql.Match(query);
            if (!match.Success)
            {
                // A bad query throws ArgumentException here, where System.Management throws
                // ManagementException.
                throw new ArgumentException("Invalid query " + query);
            }
            var conditions = new List<KeyValuePair<string, string>>();
            if (match.Groups["where"].Success)
            {
                foreach (string part in Regex.Split(match.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match condition = Condition.Match(part);
                    if (!condition.Success)
                    {
                        throw new ArgumentException("Invalid query " + query);
                    }
                    conditions.Add(new KeyValuePair<string, string>(condition.Groups["name"].Value, condition.Groups["value"].Value.Trim('\'', '"')));
                }
            }
            string cols = match.Groups["cols"].Value.Trim();
            string[] selected = cols == "*" ? null : cols.Split(',').Select(c => c.Trim()).ToArray();
            string file = Path.Combine(Environment.GetEnvironmentVariable("HOST_STANDIN_DIR") ?? ".", "wmi", match.Groups["cls"].Value + ".json");
            var result = new ManagementObjectCollection();
            foreach (JObject instance in File.Exists(file) ? JArray.Parse(File.ReadAllText(file)).Children<JObject>() : Enumerable.Empty<JObject>())
            {
                var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (JProperty property in instance.Properties())
                {
                    properties[property.Name] = (property.Value as JValue)?.Value;
                }
                if (conditions.All(c => properties.ContainsKey(c.Key) && string.Equals(Convert.ToString(properties[c.Key]), c.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    result.Add(new ManagementObject(selected == null ? properties
                        : selected.Where(properties.ContainsKey).ToDictionary(c => c, c => properties[c], StringComparer.OrdinalIgnoreCase)));
                }
            }
            return result;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string name]
        {
            get
            {
                if (!properties.ContainsKey(name))
                {
                    // A missing property throws ArgumentException in this stub, where
                    // System.Management throws ManagementException.
                    throw new ArgumentException("Not found: " + name);
                }
                return properties[name];
            }
            set
            {
                properties[name] = value;
            }
        }
    }
}
