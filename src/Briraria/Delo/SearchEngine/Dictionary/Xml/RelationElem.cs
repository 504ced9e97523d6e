using System.Xml.Serialization;

namespace Briraria.Delo.SearchEngine.Dictionary.Xml
{
    /// <summary>
    /// Maps a "relation" element of an entity.
    /// </summary>
    [System.Serializable]
    public class RelationElem
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// "1", "*" or empty.
        /// </summary>
        [XmlAttribute("capacity")]
        public string Capacity { get; set; }

        /// <summary>
        /// Name of the target entity.
        /// </summary>
        [XmlAttribute("target")]
        public string Target { get; set; }

        /// <summary>
        /// Join conditions separated by ";", for example "s.ISN_DOC eq t.ISN_DOC".
        /// </summary>
        [XmlAttribute("join")]
        public string Join { get; set; }

        [XmlElement("filter")]
        public FilterElem Filter { get; set; }
    }

    /// <summary>
    /// Maps the "filter" element of a relation: target columns and their values.
    /// </summary>
    [System.Serializable]
    public class FilterElem
    {
        [XmlAttribute("columns")]
        public string Columns { get; set; }

        [XmlAttribute("values")]
        public string Values { get; set; }
    }
}
