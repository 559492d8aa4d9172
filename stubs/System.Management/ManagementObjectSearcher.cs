// Replaces the .NET Framework's System.Management (WMI client) on Linux, where Mono does not implement WMI queries:
// only the members ValdaTec's WmiQueryProvider uses. Runs a WQL query (SELECT props FROM class [WHERE prop = value
// [AND ...]]) against the classes Win32ClassProvider answers from this machine.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex SelectPattern = new Regex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope ?? throw new ArgumentNullException(nameof(scope));
            Query = query ?? throw new ArgumentNullException(nameof(query));
        }

        public ManagementScope Scope { get; }

        public ObjectQuery Query { get; }

        /// <summary>
        /// Runs the query and returns the matching instances with the selected properties.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            if (!Scope.IsConnected) Scope.Connect();

            Match match = SelectPattern.Match(Query.QueryString ?? string.Empty);
            if (!match.Success) throw new ManagementException("Invalid query: " + Query.QueryString);

            string className = match.Groups["class"].Value;
            string[] selected = match.Groups["props"].Value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            List<KeyValuePair<string, string>> conditions = match.Groups["where"].Success ? ParseConditions(match.Groups["where"].Value) : new List<KeyValuePair<string, string>>();

            IEnumerable<IDictionary<string, object>> instances = Win32ClassProvider.GetInstances(className);
            if (instances == null) throw new ManagementException("Invalid class: " + className);

            List<ManagementObject> results = new List<ManagementObject>();
            foreach (IDictionary<string, object> instance in instances)
            {
                Dictionary<string, object> properties = new Dictionary<string, object>(instance, StringComparer.OrdinalIgnoreCase);
                if (!conditions.All(c => Matches(properties, c.Key, c.Value, className))) continue;

                if (selected.Length == 1 && selected[0] == "*")
                {
                    results.Add(new ManagementObject(className, properties));
                }
                else
                {
                    Dictionary<string, object> projected = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (string name in selected)
                    {
                        if (!properties.TryGetValue(name, out object value)) throw new ManagementException("Invalid query: no property " + name + " in " + className);
                        projected[name] = value;
                    }

                    results.Add(new ManagementObject(className, projected));
                }
            }

            return new ManagementObjectCollection(results);
        }

        public void Dispose()
        {
        }

        private static bool Matches(Dictionary<string, object> properties, string name, string literal, string className)
        {
            if (!properties.TryGetValue(name, out object value)) throw new ManagementException("Invalid query: no property " + name + " in " + className);
            if (value == null) return literal == null;
            if (literal == null) return false;
            if (value is bool b) return string.Equals(literal, b ? "TRUE" : "FALSE", StringComparison.OrdinalIgnoreCase);
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), literal, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// prop = "text" | 'text' | number | TRUE | FALSE | NULL, joined by AND.
        /// </summary>
        private static List<KeyValuePair<string, string>> ParseConditions(string where)
        {
            List<KeyValuePair<string, string>> conditions = new List<KeyValuePair<string, string>>();
            int i = 0;
            while (true)
            {
                SkipSpaces(where, ref i);
                int start = i;
                while (i < where.Length && (char.IsLetterOrDigit(where[i]) || where[i] == '_')) i++;
                string name = where.Substring(start, i - start);
                SkipSpaces(where, ref i);
                if (name.Length == 0 || i >= where.Length || where[i] != '=') throw new ManagementException("Invalid query: WHERE " + where);
                i++;
                SkipSpaces(where, ref i);

                string value;
                if (i < where.Length && (where[i] == '"' || where[i] == '\''))
                {
                    char quote = where[i++];
                    StringBuilder text = new StringBuilder();
                    while (i < where.Length && where[i] != quote)
                    {
                        if (where[i] == '\\' && i + 1 < where.Length) i++;
                        text.Append(where[i++]);
                    }

                    if (i >= where.Length) throw new ManagementException("Invalid query: WHERE " + where);
                    i++;
                    value = text.ToString();
                }
                else
                {
                    start = i;
                    while (i < where.Length && !char.IsWhiteSpace(where[i])) i++;
                    value = where.Substring(start, i - start);
                    if (string.Equals(value, "NULL", StringComparison.OrdinalIgnoreCase)) value = null;
                }

                conditions.Add(new KeyValuePair<string, string>(name, value));
                SkipSpaces(where, ref i);
                if (i >= where.Length) return conditions;
                if (where.Length - i > 3 && string.Equals(where.Substring(i, 3), "AND", StringComparison.OrdinalIgnoreCase) && char.IsWhiteSpace(where[i + 3]))
                {
                    i += 3;
                    continue;
                }

                throw new ManagementException("Invalid query: WHERE " + where);
            }
        }

        private static void SkipSpaces(string text, ref int i)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        }
    }
}
