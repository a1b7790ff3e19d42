namespace Common.Logging
{
    using System;
    using System.Xml.XPath;

    /// <summary>
    /// Filters XML log entries by a date and time range.
    /// </summary>
    public class DateTimeXmlFilter : IXmlFilter
    {
        /// <summary>
        /// Filter Chain.
        /// </summary>
        private IXmlFilter m_FilterChain;

        /// <summary>
        /// Gets or sets the Start DateTime.
        /// </summary>
        public DateTime StartDateTime { get; set; }

        /// <summary>
        /// Gets or sets the Stop DateTime.
        /// </summary>
        public DateTime StopDateTime { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DateTimeXmlFilter"/> class.
        /// </summary>
        public DateTimeXmlFilter()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DateTimeXmlFilter"/> class.
        /// </summary>
        /// <param name="xmlFilter">XML Filter.</param>
        public DateTimeXmlFilter(IXmlFilter xmlFilter)
        {
            m_FilterChain = xmlFilter;

            // The default bounds cover every date, so all entries pass until a range is set.
            this.StartDateTime = DateTime.MinValue;
            this.StopDateTime = DateTime.MaxValue;
        }

        /// <summary>
        /// Indicates whether or not to write this element to the log.
        /// </summary>
        /// <param name="node">XML element.</param>
        /// <returns>True if it should be output.</returns>
        public bool Allows(IXPathNavigable node)
        {
            bool retVal = true;

            if (m_FilterChain != null)
            {
                // Recurse through the filter chain. Fail fast.
                retVal = m_FilterChain.Allows(node);
            }

            if (retVal)
            {
                try
                {
                    // Reads the time child of the root element only.
                    string l_TimeXPath = "/*/time";

                    // Looking for items with a time tag.
                    XPathNavigator navi = node.CreateNavigator().SelectSingleNode(l_TimeXPath);

                    // An entry with no time, or an empty one, passes.
                    if ((navi != null) && (!string.IsNullOrEmpty(navi.ToString())))
                    {
                        DateTime logDateTime;

                        string s = navi.ToString();
                        logDateTime = FormatDateTime.Parse(s);

                        // Is the log entry in our allowable range.
                        if ((this.StartDateTime <= logDateTime) && (logDateTime <= this.StopDateTime))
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
