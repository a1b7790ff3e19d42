/*
 * Type converter for a single enum type. It turns values into localized display names read from
 * string resources, turns those names back into values, and also converts to and from int.
 * GetDisplayName serves names from a per-culture cache; on a miss it builds a ResourceManager once
 * from the enum's own assembly and looks up a key derived from an EnumResourcePrefixAttribute or
 * from the type's namespace or declaring type. ConvertFrom compares text against the display names
 * of every standard value, so both directions of a string conversion depend on the same resources
 * and culture. Failed reverse conversions return null instead of throwing.
 */
using System;
using System.Resources;
using System.Globalization;
using System.ComponentModel;
using System.Collections.Generic;

namespace Common.ComponentModel
{
    /// <remarks>
    ///     Code imported from ResourceEnumConverter from Microsoft.Visual.Design.BackendStore.Utils.
    ///     This code has basically been rewritten because the resources to Zenrolio are in a different assembly than the
    ///     enum class being accessed.
    /// </remarks>
    public class EnumConverter : System.ComponentModel.EnumConverter
    {
        /// <summary>
        /// Marker searched for in the assembly's manifest resource names to locate the string
        /// resource file.
        /// </summary>
        private const string StringResource = "Resources";
        private Type m_Type;

        private System.Resources.ResourceManager m_RM;
        /// <summary>
        /// Filled on the first GetStandardValues call and reused afterwards.
        /// </summary>
        private TypeConverter.StandardValuesCollection m_Collection;
        /// <summary>
        /// For each culture, maps an enum value to its resolved display name; only names actually
        /// found in resources are stored.
        /// </summary>
        private IDictionary<CultureInfo, IDictionary<object, string>> m_DisplayNameCache = new Dictionary<CultureInfo, IDictionary<object, string>>();


        public EnumConverter(Type enumType)
            : base(enumType)
        {
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("The given type must be of type System.Enum.", "enumType");
            }
            m_Type = enumType;
        }


        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Besides the enum type itself and string, int is accepted as a target.
            if ((destinationType == m_Type) || (destinationType == typeof(string)))
            {
                return true;
            }
            else if (destinationType == typeof(int))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null)
            {
                Type type = value.GetType();
                if (type.IsEnum)
                {
                    return GetDisplayName(value, culture);
                }
            }
            else if (destinationType == typeof(int))
            {
                // The unbox to int succeeds only when the value's underlying type is int; any
                // other value throws InvalidCastException.
                return (int)value;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        /// <remarks>
        ///     Rewritten to convert return null if it doesn't convert correctly...
        /// </remarks>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value == null)
            {
                return null;
            }

            string s = value as string;
            if (s != null)
            {
                // Each standard value is rendered with the given culture and compared exactly, so
                // the text must match that culture's display name, including the " (NiR)" suffix
                // for names missing from resources.
                foreach (object enumValue in GetStandardValues(context))
                {
                    if (GetDisplayName(enumValue, culture) == s)
                    {
                        return enumValue;
                    }
                }
                return null;
            }
            else if (value is int)
            {
                int intVal = (int)value;
                foreach (object enumValue in GetStandardValues(context))
                {
                    // Unboxing each value to int requires the enum's underlying type to be int.
                    if (intVal == (int)enumValue)
                    {
                        return enumValue;
                    }
                }
                return null;
            }
            return base.ConvertFrom(context, culture, value);
        }


        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }


        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            if (m_Collection == null)
            {
                // Enum.GetValues returns the values in order of their underlying numbers.
                m_Collection = new TypeConverter.StandardValuesCollection(Enum.GetValues(m_Type));
            }
            return m_Collection;
        }



        private string GetDisplayName(object enumValue, CultureInfo culture)
        {
            string returnValue = null;
            string cachedValue = null;

            // The lock covers only the cache lookup. The resource lookup below runs outside it, so
            // two threads may resolve the same name; the second add is then skipped by the
            // ContainsKey check.
            lock (m_DisplayNameCache)
            {
                // A null culture is never looked up in or added to the cache, so every call with
                // it goes to the resource manager.
                if (culture != null)
                {
                    if (m_DisplayNameCache.ContainsKey(culture))
                    {
                        IDictionary<object, string> map = m_DisplayNameCache[culture];
                        if (map.TryGetValue(enumValue, out cachedValue))
                        {
                            return cachedValue;
                        }
                    }
                }
            }

            // A value that is not an Enum skips all lookups and returns null.
            if (enumValue is Enum)
            {
                // The manager is created once, from the assembly of the first value seen, and
                // reused for every later call on this converter.
                if (m_RM == null)
                {
                    Type enumType = enumValue.GetType();
                    System.Reflection.Assembly assembly = enumType.Assembly;
                    string resourceFile = string.Empty;

                    // Use the first manifest resource name of the enum's assembly that contains the
                    // string resource marker, cut off right after that marker.
                    var names = assembly.GetManifestResourceNames();
                    foreach (string name in names)
                    {
                        int ndx = name.IndexOf(StringResource, StringComparison.Ordinal);
                        if (ndx >= 0)
                        {
                            // Example: for a resource named Sample.Properties.Resources.resources
                            // the marker starts at index 18, and Substring(0, 27) yields
                            // Sample.Properties.Resources.
                            resourceFile = name.Substring(0, ndx + StringResource.Length);
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(resourceFile))
                    {
                        throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "String resources not found in assembly {0}", assembly.FullName));
                    }
                    m_RM = new System.Resources.ResourceManager(resourceFile, assembly);
                }

                string resKey = null;
                // Only KeyPrefix is used from the attribute here; its resource file and assembly
                // names are not consulted.
                object[] attributes = enumValue.GetType().GetCustomAttributes(typeof(EnumResourcePrefixAttribute), false);
                if (attributes.Length == 1)
                {
                    EnumResourcePrefixAttribute prefixAttribute = (EnumResourcePrefixAttribute)attributes[0];
                    // Concatenating the value appends its member name, so prefix Color_ with value
                    // Red gives the key Color_Red.
                    resKey = prefixAttribute.KeyPrefix + enumValue;
                    returnValue = m_RM.GetString(resKey, culture);
                }
                else
                {
                    if (m_Type.DeclaringType != null)
                    {
                        // DeclaringType is concatenated through ToString, which gives its full
                        // name; for an enum Mode nested in App.Ui.Panel, the value On starts as
                        // App.Ui.Panel_Mode_On.
                        resKey = m_Type.DeclaringType + "_" + m_Type.Name + "_" + enumValue;
                    }
                    else
                    {
                        resKey = m_Type.Namespace + "_" + m_Type.Name + "_" + enumValue;
                    }

                    // the MapConverter now takes the names of the resource from the String in all resources
                    resKey = resKey.Replace(".", "_");
                    // if we use nested enum data types, the name of the resource contains the "Plus" sign,
                    // that "+" will be displaced with an underscore "_" when constructing the name of the
                    // string resource
                    resKey = resKey.Replace("+", "_");

                    // After both replacements that example becomes App_Ui_Panel_Mode_On; a
                    // top-level enum Color in namespace App.Ui with value Red gives
                    // App_Ui_Color_Red.
                    returnValue = m_RM.GetString(resKey, culture);
                }

                if (returnValue == null)
                {
                    // Missing names get a visible marker and are not cached, so they are looked up
                    // again on every call.
                    returnValue = enumValue + " (NiR)";
                }
                else
                {
                    //save this in the cache
                    lock (m_DisplayNameCache)
                    {
                        if (culture != null)
                        {
                            IDictionary<object, string> includeMap;
                            if (m_DisplayNameCache.ContainsKey(culture))
                            {
                                includeMap = m_DisplayNameCache[culture];
                            }
                            else
                            {
                                includeMap = new Dictionary<object, string>();
                                m_DisplayNameCache.Add(culture, includeMap);
                            }

                            // The check skips the add when another thread has already cached the
                            // same value.
                            if (!includeMap.ContainsKey(enumValue))
                            {
                                includeMap.Add(enumValue, returnValue);
                            }
                        }
                    }
                }
            }
            return returnValue;
        }

        public static string GetEnumStringForCulture(Enum value, CultureInfo culture)
        {
            // A new converter is built on every call, so nothing cached by one call is reused by
            // the next.
            EnumConverter converter = new EnumConverter(value.GetType());
            return converter.GetDisplayName(value, culture);
        }
    }
}
