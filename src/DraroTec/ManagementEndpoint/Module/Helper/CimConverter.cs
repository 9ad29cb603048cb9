/*
 * Converts System.Management property data into .NET types and values on Windows. A static map,
 * filled once by the static constructor, pairs each CIM type with a .NET type. Cim2SystemType
 * looks up the property's type in that map and makes it an array type for array properties.
 * Cim2SystemValue uses that type to convert the value, sends DateTime properties through
 * ParseCIM_DATETIME and gives fixed defaults for null values.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    public static class CimConverter
    {
        private static readonly IDictionary<CimType, Type> cimTypeMap;

        /// <summary>
        /// An exception thrown in a static constructor makes the type initializer fail, so any use
        /// of the class on another platform raises a TypeInitializationException wrapping the
        /// PlatformNotSupportedException.
        /// </summary>
        static CimConverter()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            Dictionary<CimType, Type> map = new Dictionary<CimType, Type>();
            map.Add(CimType.Boolean, typeof(bool));
            map.Add(CimType.Char16, typeof(string));
            map.Add(CimType.DateTime, typeof(DateTime));
            map.Add(CimType.Object, typeof(object));
            // Both real types map to decimal, so Convert.ChangeType turns float and double values
            // into decimal.
            map.Add(CimType.Real32, typeof(decimal));
            map.Add(CimType.Real64, typeof(decimal));
            map.Add(CimType.Reference, typeof(object));
            map.Add(CimType.SInt16, typeof(short));
            map.Add(CimType.SInt32, typeof(int));
            map.Add(CimType.SInt64, typeof(long));
            map.Add(CimType.SInt8, typeof(sbyte));
            map.Add(CimType.String, typeof(string));
            map.Add(CimType.UInt8, typeof(byte));
            map.Add(CimType.UInt16, typeof(ushort));
            map.Add(CimType.UInt32, typeof(uint));
            map.Add(CimType.UInt64, typeof(ulong));
            cimTypeMap = map;
        }

        public static Type Cim2SystemType(this PropertyData property)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            // A CIM type missing from the map makes the indexer throw KeyNotFoundException. For an
            // array property the element type is mapped first, so a UInt16 array becomes ushort[].
            Type type = cimTypeMap[property.Type];
            if (property.IsArray)
            {
                type = type.MakeArrayType();
            }
            return type;
        }

        public static object Cim2SystemValue(this PropertyData property)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            Type type = property.Cim2SystemType();
            if (property.Type == CimType.DateTime)
            {
                // The raw value's string form is parsed with ParseCIM_DATETIME rather than passed
                // to Convert.ChangeType.
                if (property.Value != null)
                {
                    return ParseCIM_DATETIME(property.Value.ToString());
                }
                return DateTime.MinValue;
            }

            if (property.Value == null)
            {
                if (property.Type == CimType.UInt16
                    || property.Type == CimType.UInt32
                    || property.Type == CimType.UInt64
                    || property.Type == CimType.SInt16
                    || property.Type == CimType.SInt32
                    || property.Type == CimType.SInt64)
                {
                    // Each of these integer types yields a boxed int 0 whatever its width, so a
                    // null UInt64 gives an int. SInt8 and UInt8 are not listed and fall through to
                    // the default below.
                    return 0;
                }
                if (property.Type == CimType.String)
                {
                    return string.Empty;
                }
                // Other null types give null for reference types and the default of value types
                // such as bool.
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            return Convert.ChangeType(property.Value, type);
        }

        public static DateTime ParseCIM_DATETIME(string value)
        {
            if (value != null && value.IndexOf('.') == -1)
            {
                throw new Exception("Invalid CIM datetime: " + value);
            }

            // The 14 digits of yyyyMMddHHmmss, the dot and the six digits of ffffff add up to 21
            // characters. Anything after them, such as an offset, is dropped before ParseExact.
            string dateTimePart = value.Substring(0, 21);
            return DateTime.ParseExact(dateTimePart, "yyyyMMddHHmmss.ffffff", null);
        }
    }
}
