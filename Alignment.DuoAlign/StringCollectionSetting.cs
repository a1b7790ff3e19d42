using System;
using System.Collections.Generic;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// The Setting class for storing strings.  This class handles storing lists of strings.  Note that you can never have delimiter
    /// in the input string.
    /// </summary>
    public class StringCollectionSetting : Setting<ICollection<string>>
    {
        private static char seperator = ',';

        /// <summary>
        /// Initializes a new instance of the <see cref="StringCollectionSetting"/> class given a key.
        /// </summary>
        /// <param name="key">The key in the key-value pair.</param>
        public StringCollectionSetting(string key) :
            base(CustomToString, CustomParse, key, new LinkedList<string>())
        {
        }

        private static string CustomToString(ICollection<string> c)
        {
            var result = "";
            var isFirst = true;

            foreach (var s in c)
            {
                if (!isFirst)
                {
                    result += seperator;
                }

                isFirst = false;
                result += s;
            }

            return result;
        }

        private static ICollection<string> CustomParse(string s)
        {
            // For example, "a,b," gives ["a","b"] and "" gives []. Only one trailing empty element
            // is removed; "a,,b" keeps its empty middle element.
            var result = new List<string>(s.Split(seperator));

            // An empty stored value splits into a single empty element, which is dropped.
            if (string.IsNullOrEmpty(result[result.Count - 1]))
            {
                result.RemoveAt(result.Count - 1);
            }

            return result;
        }
    }
}
