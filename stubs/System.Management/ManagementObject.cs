// Replaces the .NET Framework's System.Management (WMI client) on Linux, where Mono does not implement WMI queries:
// only the members ValdaTec's WmiQueryProvider uses.
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// One instance of a WMI class, holding the properties the query selected.
    /// </summary>
    internal class ManagementObject : IDisposable
    {
        private readonly IDictionary<string, object> properties;

        internal ManagementObject(string className, IDictionary<string, object> properties)
        {
            ClassName = className;
            this.properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        internal string ClassName { get; }

        /// <summary>
        /// The value of a property (null when the instance has no value for it).
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));
                if (!properties.TryGetValue(propertyName, out object value))
                {
                    throw new ManagementException("Not found: " + ClassName + "." + propertyName);
                }

                return value;
            }
        }

        public void Dispose()
        {
        }
    }
}
