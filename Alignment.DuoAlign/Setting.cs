using System;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// This data type represents a setting that can be externally viewed and modified.
    /// </summary>
    /// <typeparam name="T">The type of the setting.</typeparam>
    public class Setting<T> : ISetting<T>
    {
        /// <summary>
        /// The value is read once and cached, so later edits to the file are not seen until Save is
        /// called on this instance.
        /// </summary>
        private Func<T, string> toString;
        private Func<string, T> parse;
        private string key;
        private bool hasAlternateKey;
        private string alternateKey;
        private bool hasCached;
        private T cached;

        /// <summary>
        /// Initializes a new instance of the <see cref="Setting&lt;T&gt;"/> class given a function to convert the setting into a string, a function to parse the setting, a key, and a default value.
        /// </summary>
        /// <param name="toString">The function to convert the value into a string.</param>
        /// <param name="parse">The function to take the value that resides as a string and make it a value of type T.  No exceptions will cause a crash; a missing value or an exception of type FormatException will trigger the default value.</param>
        /// <param name="key">The key in a key value pair.</param>
        /// <param name="defaultValue">The default value for the setting; this is used when the file cannot be found.</param>
        public Setting(Func<T, string> toString, Func<string, T> parse, string key, T defaultValue)
        {
            // The alternate-key constructor chains through here and then sets hasAlternateKey to
            // true afterwards.
            this.DefaultValue = defaultValue;
            this.toString = toString;
            this.parse = parse;
            this.key = key;
            this.hasAlternateKey = false;
            this.hasCached = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Setting&lt;T&gt;"/> class given a function to parse the setting and a default value.
        /// ToString is supposed to produce the exact string that is recognized by the parse function.
        /// </summary>
        /// <param name="parse">The function to take the value that resides as a string and make it a value of type T.  No exceptions will cause a crash; a missing value or an exception of type FormatException will trigger the default value.</param>
        /// <param name="key">The key in a key value pair.</param>
        /// <param name="defaultValue">The default value for the setting; this is used when the file cannot be found.</param>
        public Setting(Func<string, T> parse, string key, T defaultValue) :
            this(v => v.ToString(), parse, key, defaultValue)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Setting&lt;T&gt;"/> class given two keys, a function to parse the setting and a default value.
        /// ToString is supposed to produce the exact string that is recognized by the parse function.
        /// </summary>
        /// <param name="parse">The function to take the value that resides as a string and make it a value of type T.  No exceptions will cause a crash; a missing value or an exception of type FormatException will trigger the default value.</param>
        /// <param name="key">The key in a key value pair.</param>
        /// <param name="alternateKey">The "legacy" key in a key value pair.</param>
        /// <param name="defaultValue">The default value for the setting; this is used when the file cannot be found.</param>
        public Setting(Func<string, T> parse, string key, string alternateKey, T defaultValue) :
            this(parse, key, defaultValue)
        {
            this.hasAlternateKey = true;
            this.alternateKey = alternateKey;
        }

        /// <summary>
        /// Gets the value used when the file cannot be found.
        /// </summary>
        public T DefaultValue
        {
            get;
            private set;
        }

        /// <summary>
        /// Saves the setting file.
        /// </summary>
        /// <param name="value">The new value to store.</param>
        public void Save(T value)
        {
            // The cache is updated before the write, so Load returns the new value even if the
            // save to the file throws.
            this.cached = value;
            this.hasCached = true;

            SettingsStore.Save(key, toString(this.cached));
        }

        /// <summary>
        /// Loads the setting file.
        /// </summary>
        /// <returns>The current value found from the setting file or the default value.</returns>
        public T Load()
        {
            // Lookup order is the primary key, then the alternate key, then DefaultValue.
            // Whichever succeeds is cached for good.
            if (!this.hasCached)
            {
                this.TryLoad(key);

                // A primary key that is missing or fails with FormatException falls through to the
                // alternate key. A value found under the alternate key is not rewritten under the
                // primary key.
                if (!this.hasCached)
                {
                    if (this.hasAlternateKey)
                    {
                        this.TryLoad(this.alternateKey);
                    }

                    if (!this.hasCached)
                    {
                        this.cached = this.DefaultValue;
                        this.hasCached = true;
                    }
                }
            }

            return this.cached;
        }

        private void TryLoad(string key)
        {
            T newCached;
            string input;

            if (SettingsStore.Load(out input, key))
            {
                try
                {
                    // Only FormatException is caught. Any other exception thrown by parse reaches
                    // the caller, and nothing is cached.
                    newCached = this.parse(input);
                    this.cached = newCached;
                    this.hasCached = true;
                }
                catch (FormatException)
                {
                    // The value remains undefined; the default will be used
                }
            }
        }
    }
}
