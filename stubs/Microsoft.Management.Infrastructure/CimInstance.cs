// Stand-in for MMI and the CIM server: CIM instances, their properties, and the collections that
// hold properties and method parameters by name.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure.Generic;

namespace Microsoft.Management.Infrastructure
{
    public sealed class CimInstance
    {
        public CimInstance(string className)
            : this(className, null)
        {
        }

        public CimInstance(string className, string namespaceName)
        {
            CimSystemProperties = new CimSystemProperties(className, namespaceName);
        }

        public CimSystemProperties CimSystemProperties { get; }

        public CimKeyedCollection<CimProperty> CimInstanceProperties { get; } = new CimKeyedCollection<CimProperty>(p => p.Name);
    }

    public class CimSystemProperties
    {
        internal CimSystemProperties(string className, string namespaceName)
        {
            ClassName = className;
            Namespace = namespaceName;
        }

        public string ClassName { get; }

        public string Namespace { get; }
    }

    public class CimProperty
    {
        private CimProperty(string name, object value, CimType type, CimFlags flags)
        {
            Name = name;
            Value = value;
            CimType = type;
            Flags = flags;
        }

        public string Name { get; }

        public object Value { get; set; }

        public CimType CimType { get; }

        public CimFlags Flags { get; }

        /// <summary>
        /// A property whose CIM type follows the .NET type of its value.
        /// </summary>
        public static CimProperty Create(string name, object value, CimFlags flags)
        {
            return new CimProperty(name, value, CimTypes.Of(value), flags);
        }

        public static CimProperty Create(string name, object value, CimType type, CimFlags flags)
        {
            return new CimProperty(name, value, type, flags);
        }
    }

    internal static class CimTypes
    {
        private static readonly Dictionary<Type, CimType> scalarTypes = new Dictionary<Type, CimType>
        {
            { typeof(bool), CimType.Boolean },
            { typeof(byte), CimType.UInt8 },
            { typeof(sbyte), CimType.SInt8 },
            { typeof(ushort), CimType.UInt16 },
            { typeof(short), CimType.SInt16 },
            { typeof(uint), CimType.UInt32 },
            { typeof(int), CimType.SInt32 },
            { typeof(ulong), CimType.UInt64 },
            { typeof(long), CimType.SInt64 },
            { typeof(float), CimType.Real32 },
            { typeof(double), CimType.Real64 },
            { typeof(char), CimType.Char16 },
            { typeof(DateTime), CimType.DateTime },
            { typeof(TimeSpan), CimType.DateTime },
            { typeof(string), CimType.String },
            { typeof(CimInstance), CimType.Instance }
        };

        /// <summary>
        /// The CIM type of a value's .NET type: Unknown for null, and for an array its element's
        /// type plus 16. A type with no CIM type throws KeyNotFoundException.
        /// </summary>
        internal static CimType Of(object value)
        {
            if (value == null)
            {
                return CimType.Unknown;
            }

            Type type = value.GetType();
            return type.IsArray ? scalarTypes[type.GetElementType()] + 16 : scalarTypes[type];
        }
    }
}

namespace Microsoft.Management.Infrastructure.Generic
{
    /// <summary>
    /// Items in the order they were added, found by name without regard to case, as CIM names are.
    /// </summary>
    public class CimReadOnlyKeyedCollection<T> : IEnumerable<T>
    {
        private readonly Func<T, string> nameOf;

        private protected readonly List<T> items = new List<T>();

        internal CimReadOnlyKeyedCollection(Func<T, string> nameOf)
        {
            this.nameOf = nameOf;
        }

        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// The item of that name, or null when there is none.
        /// </summary>
        public T this[string itemName]
        {
            get { return items.Find(item => string.Equals(nameOf(item), itemName, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class CimKeyedCollection<T> : CimReadOnlyKeyedCollection<T>
    {
        internal CimKeyedCollection(Func<T, string> nameOf)
            : base(nameOf)
        {
        }

        public void Add(T newItem)
        {
            items.Add(newItem);
        }
    }
}
