namespace Briraria.Delo.Common
{
    using System;
    using System.Xml.Schema;
    using System.Xml.Serialization;


    /// <summary>
    /// Keeps an element's inner XML as raw text; the text is written back unchanged and is not
    /// escaped, inside the element that the serializer writes itself.
    /// </summary>
    [Serializable]
    public class XmlAnyElement : IXmlSerializable
    {
        public string Value { get; set; }
        public XmlSchema GetSchema()
        {
            return null;
        }
        public void ReadXml(System.Xml.XmlReader reader)
        {
            this.Value = reader.ReadInnerXml();
        }
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteRaw(this.Value);
        }
    }
}
