// Stands in for WMI's ManagementObjectSearcher (System.Management): runs a WQL query
// "SELECT <properties|*> FROM <class> [WHERE <property>=<value> [AND ...]]" against the classes of LinuxFacts.
// An unknown class, an unknown property or a query it cannot read throws ManagementException, as WMI does.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(
            @"^\s*SELECT\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// The WHERE clause accepts only =, &lt;&gt; and != comparisons joined by AND. Conditions
        /// using OR, LIKE, &lt; or &gt; throw "Invalid query" here, whereas WQL accepts them.
        /// </summary>
        private static readonly Regex Condition = new Regex(
            @"^\s*(?<prop>\w+)\s*(?<op>=|<>|!=)\s*(?<value>'[^']*'|""[^""]*""|[^\s'""]+)\s*$");

        private readonly string queryString;
        private bool disposed;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString ?? throw new ArgumentNullException(nameof(queryString));
        }

        /// <summary>Runs the query and returns the objects it selects.</summary>
        public ManagementObjectCollection Get()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(ManagementObjectSearcher));

            Match match = Select.Match(queryString);
            if (!match.Success)
                throw new ManagementException("Invalid query");

            LinuxFacts.WmiClass wmiClass;
            if (!LinuxFacts.Classes.TryGetValue(match.Groups["cls"].Value, out wmiClass))
                throw new ManagementException("Invalid class");

            string[] selected = match.Groups["props"].Value == "*"
                ? wmiClass.Properties
                : match.Groups["props"].Value.Split(',').Select(p => SchemaName(wmiClass, p.Trim())).ToArray();

            var conditions = new List<Match>();
            if (match.Groups["where"].Success)
            {
                foreach (string part in Regex.Split(match.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match condition = Condition.Match(part);
                    if (!condition.Success)
                        throw new ManagementException("Invalid query");
                    SchemaName(wmiClass, condition.Groups["prop"].Value);
                    conditions.Add(condition);
                }
            }

            var objects = new List<ManagementBaseObject>();
            foreach (Dictionary<string, object> row in wmiClass.Rows())
            {
                if (conditions.All(c => Holds(row, c)))
                    objects.Add(new ManagementObject(selected.Select(p => new PropertyData(p, Value(row, p))).ToList()));
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
            disposed = true;
        }

        private static string SchemaName(LinuxFacts.WmiClass wmiClass, string property)
        {
            string name = wmiClass.Properties.FirstOrDefault(p => string.Equals(p, property, StringComparison.OrdinalIgnoreCase));
            if (name == null)
                throw new ManagementException("Invalid query");
            return name;
        }

        private static object Value(Dictionary<string, object> row, string property)
        {
            object value;
            return row.TryGetValue(property, out value) ? value : null;
        }

        private static bool Holds(Dictionary<string, object> row, Match condition)
        {
            object value = row.Where(p => string.Equals(p.Key, condition.Groups["prop"].Value, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Value).FirstOrDefault();
            string expected = condition.Groups["value"].Value.Trim('\'', '"');
            bool equal = value != null && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), expected, StringComparison.OrdinalIgnoreCase);
            return condition.Groups["op"].Value == "=" ? equal : !equal;
        }
    }
}
