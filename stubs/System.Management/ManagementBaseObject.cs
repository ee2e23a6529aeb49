// Stand-in for System.Management (WMI), not the vendor's code: property bags of WMI objects, method
// parameters and events, and the options NGCommRSM passes with its calls.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// Named values: the in and out parameters of a method, or an event
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public virtual object this[string propertyName]
        {
            get
            {
                object value;
                values.TryGetValue(propertyName, out value);
                return value;
            }
            set
            {
                values[propertyName] = value;
            }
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

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            this.properties = properties;
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Context values passed with a call; the stand-in keeps them as given
    /// </summary>
    public class ManagementNamedValueCollection
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Add(string name, object value)
        {
            values[name] = value;
        }
    }

    public class ObjectGetOptions
    {
        public ObjectGetOptions(ManagementNamedValueCollection context)
        {
            Context = context;
        }

        public ManagementNamedValueCollection Context { get; private set; }
    }

    public class InvokeMethodOptions
    {
        public ManagementNamedValueCollection Context { get; set; }
    }
}
