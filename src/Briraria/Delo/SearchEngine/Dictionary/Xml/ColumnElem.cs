using System.Xml.Serialization;

namespace Briraria.Delo.SearchEngine.Dictionary.Xml
{
    /// <summary>
    /// Maps a "column" element of an entity.
    /// </summary>
    [System.Serializable]
    public class ColumnElem
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Full .NET type name, for example "System.Int64".
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("route")]
        public string Route { get; set; }

        /// <summary>
        /// ValueType flag names; empty means the mask follows from the type.
        /// </summary>
        [XmlAttribute("mask")]
        public string Mask { get; set; }

        [XmlAttribute("synonim")]
        public string Synonim { get; set; }

        [XmlAttribute("sequence")]
        public string Sequence { get; set; }

        /// <summary>
        /// Any non-empty value marks the column as part of the primary key.
        /// </summary>
        [XmlAttribute("primaryKey")]
        public string PrimaryKey { get; set; }

        [XmlAttribute("isQuoted")]
        public bool IsQuoted { get; set; }

        [XmlAttribute("isDynamic")]
        public bool IsDynamic { get; set; }
    }
}
