using System.Xml.Serialization;

namespace Briraria.Delo.SearchEngine.Dictionary.Xml
{
    /// <summary>
    /// Maps a "critery" element.
    /// </summary>
    [System.Serializable]
    public class CriteryElem
    {
        /// <summary>
        /// One or more names separated by ";".
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// ValueType flag names, for example "Many, Range, Null".
        /// </summary>
        [XmlAttribute("mask")]
        public string Mask { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("route")]
        public string Route { get; set; }

        [XmlAttribute("enumeration")]
        public string Enumeration { get; set; }

        [XmlAttribute("substitution")]
        public string Substitution { get; set; }

        /// <summary>
        /// The element's text, used when the substitution attribute is empty.
        /// </summary>
        [XmlText]
        public string SubstitutionText { get; set; }

        [XmlAttribute("onParse")]
        public string OnParse { get; set; }
    }
}
