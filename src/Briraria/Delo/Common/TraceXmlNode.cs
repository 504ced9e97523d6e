/*
 * Wraps an XmlNode so that converting it to text gives its outer XML, or a fixed placeholder
 * message when the node is null.
 */
namespace Briraria.Delo.Common
{
    using Microsoft.Extensions.Logging;
    using System.Xml;


    public class TraceXmlNode
    {
        XmlNode _node;
        public TraceXmlNode(XmlNode node)
        {
            _node = node;
        }
        public override string ToString()
        {
            if (_node != null)
                return _node.OuterXml;
            return "пустой узел";
        }
    }
}
