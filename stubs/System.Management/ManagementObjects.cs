// Stands in for WMI's object model in System.Management (ManagementBaseObject, ManagementObject,
// ManagementObjectCollection, PropertyData, ManagementException): only the members the code calls.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>The error WMI reports: an invalid query or class, or a property that is not found.</summary>
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>One WMI object: the selected properties of one instance of a class.</summary>
    public class ManagementBaseObject
    {
        private readonly List<PropertyData> properties;

        internal ManagementBaseObject(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        /// <summary>The value of a property (names are case-insensitive, as in WMI).</summary>
        /// <exception cref="ManagementException">The object has no such property.</exception>
        public object this[string propertyName]
        {
            get
            {
                foreach (PropertyData property in properties)
                    if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                        return property.Value;
                throw new ManagementException("Not found");
            }
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(properties);
    }

    /// <summary>An instance of a WMI class.</summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(List<PropertyData> properties) : base(properties)
        {
        }
    }

    /// <summary>A property of a WMI object.</summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    /// <summary>The properties of a WMI object.</summary>
    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        public IEnumerator<PropertyData> GetEnumerator() => properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The objects a query returned.</summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() => objects.Clear();
    }
}
