/*
 * Marks an enum with a resource key prefix, a resource base name and a resource assembly file, and
 * builds maps from enum values to the localized texts found that way. GetStrings loads the named
 * assembly from the directory holding this class's assembly and reads one string per member under
 * KeyPrefix plus the member name, falling back to the bare name. The other helpers list those
 * texts or find the value whose text matches. Each helper that takes a Type rebuilds the map and
 * reloads the resources on every call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Resources;

namespace Common
{
    /// <summary>
    /// Attribute to additionally specify the string resource prefix necessary
    /// for DisplayEnumConverter.
    /// </summary>
    /// <remarks>
    /// This attribute can be added to enum classes to specify the prefix for the
    /// resource strings used by DisplayEnumConverter for processing the localization.
    /// If the attribute is not define for an enum class, the enum class it declared in nested class this
    /// class would be used
    /// </remarks>
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class EnumResourcePrefixAttribute : Attribute
    {
        /// <summary>
        /// EnumConverter reads only KeyPrefix from this attribute; ResourceFile and
        /// ResourceAssembly are read only by GetStrings.
        /// </summary>
        public EnumResourcePrefixAttribute (string inPrefix, string resourceFile, string assemblyFile)
        {
            KeyPrefix = inPrefix;
            ResourceFile = resourceFile;
            ResourceAssembly = assemblyFile;
        }

        public string KeyPrefix { get; private set; }
        public string ResourceFile { get; private set; }
        public string ResourceAssembly { get; private set; }

        private EnumResourcePrefixAttribute() { }

        public static Dictionary<Enum, string> GetStrings(Type enumType)
        {
            Dictionary<Enum, string> map = new Dictionary<Enum, string>();

            if (!enumType.IsEnum)
            {
                throw new InvalidOperationException("Not an enum");
            }

            object[] attributes = enumType.GetCustomAttributes(typeof (EnumResourcePrefixAttribute), false);
            // Exactly one attribute is required; these checks sit outside the try block, so their
            // exceptions are not wrapped.
            if ((attributes.Length == 0) || (attributes.Length > 1))
            {
                throw new InvalidOperationException("Bad EnumResourcePrefix on enum");
            }

            try
            {
                EnumResourcePrefixAttribute atr = (EnumResourcePrefixAttribute)attributes[0];

                // Load the necessary resources
                string filepath = Assembly.GetExecutingAssembly().Location;
                // If this class's assembly lies in directory D and ResourceAssembly is
                // Strings.dll, the file loaded is D followed by the separator and Strings.dll.
                string path = Path.GetDirectoryName(filepath) + Path.DirectorySeparatorChar + atr.ResourceAssembly;

                Assembly asm = Assembly.LoadFile(path);
                ResourceManager rm = new ResourceManager(atr.ResourceFile, asm);
                
                //start loading each of the string associated with this resource
                foreach (Enum enumValue in Enum.GetValues(enumType))
                {
                    string enumName = enumValue.ToString();
                    string key =  atr.KeyPrefix + enumName;
                    // Without a culture argument, GetString uses the current UI culture.
                    string text = rm.GetString(key);
                    if (text == null)
                    {
                        // A member with no resource text shows its own name instead, so Red
                        // appears as Red.
                        text = enumName;
                    }
                    // Members that share a value share one entry.
                    map[enumValue] = text;
                }
            }
            catch(Exception err)
            {
                // Any failure while loading or reading, such as a missing assembly or resource
                // file, surfaces as InvalidOperationException with the original as its inner
                // exception.
                throw new InvalidOperationException("Problem retrieving resources for type" + enumType.ToString(), err);
            }

            return map;
        }  

        public static IList<string> GetStringValues(Dictionary<Enum,string> map)
        {
            List<string> values = new List<string>();
            foreach (string text in map.Values)
            {
                values.Add(text);
            }

            // The texts come in the dictionary's enumeration order, and the returned list cannot
            // be modified.
            return new ReadOnlyCollection<string>(values);
        }

        public static IList<string> GetStringValues(Type enumType)
        {
            Dictionary<Enum, string> map = EnumResourcePrefixAttribute.GetStrings(enumType);
            return EnumResourcePrefixAttribute.GetStringValues(map);
        }

        public static bool ContainsValue(Dictionary<Enum, string> mapToLookup, string valueGiven)
        {
            return mapToLookup.ContainsValue(valueGiven);
        }

        public static System.Enum GetKeyForValue(Dictionary<Enum, string> mapToLookup, string valueGiven)
        {
            System.Enum returnValue = null;

            // Returns null when no text matches; when several members share a text, the first one
            // met in dictionary order wins.
            if (mapToLookup.ContainsValue(valueGiven))
            {
                foreach (KeyValuePair<Enum, string> entry in mapToLookup)
                {
                    if (entry.Value == valueGiven)
                    {
                        returnValue = entry.Key;
                        break;
                    }
                }
            }
            return returnValue;
        }

        public static System.Enum GetKeyForValue(Type enumType, string valueGiven)
        {
            Dictionary<Enum, string> map = EnumResourcePrefixAttribute.GetStrings(enumType);
            return EnumResourcePrefixAttribute.GetKeyForValue(map, valueGiven);
        }
    }
}
