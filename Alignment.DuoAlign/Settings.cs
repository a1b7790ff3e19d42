using System;
using System.Collections.Generic;

namespace Alignment.DuoAlign
{
    /// <summary>
    /// The settings for Duo-Align.
    /// </summary>
    public class Settings
    {
        private const string fixedString = "Fixed";
        private const string unfixedString = "Unfixed";
        private const string seperator = "_";
        private const string ipString = "IP";
        private const string nameString = "Name";

        /// <summary>
        /// These field initializers run before the constructor body. Each dictionary holds
        /// Verification, Alignment and Black; any other identifier makes the getters throw
        /// KeyNotFoundException.
        /// </summary>
        private readonly IDictionary<TestPatternIdentifier, ISetting<string>> fixedTestPatterns = CreateTestPatternDictionary(fixedString, "DC4K Framing Green");
        private readonly IDictionary<TestPatternIdentifier, ISetting<string>> unfixedTestPatterns = CreateTestPatternDictionary(unfixedString, "DC4K Framing Red");

        /// <summary>
        /// Initializes a new instance of the <see cref="Settings"/> class.
        /// </summary>
        public Settings()
        {
            // The empty default means a missing Fixed_IP key gives an empty address.
            this.FixedIPAddress = new Setting<string>(s => s, "Fixed_IP", "");
            this.UnfixedIPAddresses = new StringCollectionSetting("Unfixed_IP");

            // TimeSpan.Parse reads the "hh:mm:ss" form, so "00:00:04" matches the default of four
            // seconds.
            this.TestPatternDelay = new Setting<TimeSpan>(TimeSpan.Parse, "Delay", TimeSpan.FromSeconds(4));

            // Boolean.Parse accepts only "True" or "False", ignoring case and surrounding
            // whitespace. Any other text throws FormatException, and the default true is used.
            this.LocalLoggingIsEnabled = new Setting<bool>(Boolean.Parse, "LocalLoggingIsEnabled", true);
            this.ProjectorLoggingIsEnabled = new Setting<bool>(Boolean.Parse, "ProjectorLoggingIsEnabled", true);
            this.TpcMessagingIsEnabled = new Setting<bool>(Boolean.Parse, "TpcMessagingIsEnabled", true);
        }

        /// <summary>
        /// Gets the IP address of the fixed projector.
        /// </summary>
        public ISetting<string> FixedIPAddress
        {
            get;
            private set;
        }

        public ISetting<ICollection<string>> UnfixedIPAddresses
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the delay between test patterns.
        /// </summary>
        public ISetting<TimeSpan> TestPatternDelay
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets an object that represents if local logging.
        /// </summary>
        public ISetting<bool> LocalLoggingIsEnabled
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets an object that represents if projector logging is enabled.
        /// </summary>
        public ISetting<bool> ProjectorLoggingIsEnabled
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets an object that represents if TPC messaging is enabled.
        /// </summary>
        public ISetting<bool> TpcMessagingIsEnabled
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the name of the test pattern currently used on the fixed projector given the test pattern identifier.
        /// </summary>
        /// <param name="testPatternIdentifier">The identifier that represents this test pattern.</param>
        /// <returns>The test pattern name used on the fixed projector.</returns>
        public ISetting<string> GetFixedTestPattern(TestPatternIdentifier testPatternIdentifier)
        {
            return this.fixedTestPatterns[testPatternIdentifier];
        }

        /// <summary>
        /// Gets the name of the test pattern currently used on the unfixed projectors given the test pattern identifier.
        /// </summary>
        /// <param name="testPatternIdentifier">The identifier that represents this test pattern.</param>
        /// <returns>The test pattern name used on the unfixed projectors.</returns>
        public ISetting<string> GetUnfixedTestPattern(TestPatternIdentifier testPatternIdentifier)
        {
            return this.unfixedTestPatterns[testPatternIdentifier];
        }

        /// <summary>
        /// The legacy key is the primary key with "_Name" appended. For example, "Fixed_Alignment"
        /// falls back to "Fixed_Alignment_Name".
        /// </summary>
        private static Setting<string> CreateTestPatternSetting(string key, string defaultValue)
        {
            return new Setting<string>(s => s, key, key + "_Name", defaultValue);
        }

        private static IDictionary<TestPatternIdentifier, ISetting<string>> CreateTestPatternDictionary(string fixedUnfixed, string verificationDefault)
        {
            IDictionary<TestPatternIdentifier, ISetting<string>> dictionary = new SortedDictionary<TestPatternIdentifier, ISetting<string>>();

            // Keys come from the enum names, so renaming an enum member changes the key in the
            // file and the stored value stops being found.
            dictionary.Add(TestPatternIdentifier.Verification, CreateTestPatternSetting(fixedUnfixed + "_" + TestPatternIdentifier.Verification.ToString(), verificationDefault));
            dictionary.Add(TestPatternIdentifier.Alignment, CreateTestPatternSetting(fixedUnfixed + "_" + TestPatternIdentifier.Alignment.ToString(), "DC4K DuoAlign"));
            dictionary.Add(TestPatternIdentifier.Black, CreateTestPatternSetting(fixedUnfixed + "_" + TestPatternIdentifier.Black.ToString(), "RGB-12bit-Full Screen Black"));

            return dictionary;
        }
    }
}
