using System.Xml.XPath;

namespace Common.Logging
{
    /// <summary>
    /// Decides which entries read back from a log file are kept.
    /// </summary>
    public interface IXmlFilter
    {
        bool Allows(IXPathNavigable node);
    }
}
