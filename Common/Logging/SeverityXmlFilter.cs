namespace Common.Logging
{
    using System;
    using System.ComponentModel;
    using System.Xml.XPath;
    
    /// <summary>
    /// Class representing your basic log severity filter.
    /// </summary>
    public class SeverityXmlFilter : IXmlFilter
    {
        /// <summary>
        /// Filter Chain.
        /// </summary>
        private IXmlFilter m_FilterChain;

        /// <summary>
        /// Gets or sets the severity to log.
        /// NOTE: No setting for severity will log all messages.
        /// </summary>
        public int Severity { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SeverityXmlFilter"/> class.
        /// </summary>
        public SeverityXmlFilter()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SeverityXmlFilter"/> class.
        /// </summary>
        /// <param name="xmlFilter">XML filter.</param>
        public SeverityXmlFilter(IXmlFilter xmlFilter)
        {
            m_FilterChain = xmlFilter;
            // -1 means no severity is set, so every level passes.
            this.Severity = -1;
        }

        /////////////////////////////////////////////////////////////
        // Converters.
        /////////////////////////////////////////////////////////////
        /// <summary>
        /// LogSeverity to string.
        /// </summary>
        /// <param name="inLogSeverity">Incoming log severity.</param>
        /// <returns>String representing log severity.</returns>
        private string LogSeverityToString(int inLogSeverity)
        {
            string outLogString = null;
            
            // A negative level gives null instead of a name.
            if (inLogSeverity >= 0)
            {
                outLogString = LogSeverityToString((LogManager.Severity)inLogSeverity); 
            }

            return outLogString;
        }

        /// <summary>
        /// The LogSeverity converter.
        /// </summary>
        private static TypeConverter LogSeverityConverter
        {
            get
            {
                return TypeDescriptor.GetConverter(typeof(LogManager.Severity));
            }
        }

        /// <summary>
        /// LogSeverity to string.
        /// </summary>
        /// <param name="inLogSeverity">Enum log severity.</param>
        /// <returns>The log status as a string.</returns>
        private static string LogSeverityToString(LogManager.Severity inLogSeverity)
        {
            return LogSeverityConverter.ConvertToString(inLogSeverity);
        }
        
        /// <summary>
        /// Severity to level.
        /// </summary>
        /// <param name="inSeverity">Level from severity.</param>
        /// <returns>The severity level.</returns>
        private int SeverityToLevel(string inSeverity)
        {
            // Convert does not handle leading or trailing spaces so trim them first
            return (int)LogSeverityConverter.ConvertFrom(inSeverity.Trim());
        }

        /// <summary>
        /// Return whether the log item can be output by this filter.
        /// </summary>
        /// <param name="node">Node.</param>
        /// <returns>True if yes, false if not.</returns>
        public bool Allows(IXPathNavigable node)
        {
            bool retVal = true;

            // The chained filter is asked first; if it rejects, this filter is skipped.
            if (m_FilterChain != null)
            {
                // Recurse through the filter chain. Fail fast.
                retVal = m_FilterChain.Allows(node);
            }

            if (retVal)
            {
                try
                {
                    // Reads the severity child of the root element only.
                    string l_SeverityXPath = "/*/severity";

                    // Looking for items with a severity tag.
                    XPathNavigator navi = node.CreateNavigator().SelectSingleNode(l_SeverityXPath);

                    // An entry with no severity, or an empty one, passes.
                    if ((navi != null) && (!string.IsNullOrEmpty(navi.ToString())))
                    {
                        int severityLevel = this.SeverityToLevel(navi.ToString());

                        // Only log events of the specified severity level
                        if ((-1 == this.Severity) || (this.Severity == severityLevel))
                        {
                            retVal = true;
                        }
                        else
                        {
                            retVal = false;
                        }
                    }
                }
                catch (XPathException)
                {
                }
                catch (System.FormatException)
                {
                }
            }

            return retVal;
        }
    }
}
