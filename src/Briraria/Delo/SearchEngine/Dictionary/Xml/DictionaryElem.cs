/*
 * XML-serialization model of a search dictionary fragment: the root dictionary element holds lists
 * of entity and critery items, and each entity has a name attribute plus lists of columns and
 * relations.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Briraria.Delo.SearchEngine.Dictionary.Xml
{
    [XmlRoot("dictionary")]
    [System.Serializable]
    public class DictionaryElem
    {
        [XmlArray("entities")]
        [XmlArrayItem("entity")]
        public List<EntityElem> Entities { get; set; }

        [XmlArray("criteries")]
        [XmlArrayItem("critery")]
        public List<CriteryElem> Criteries { get; set; }

        /// <summary>
        /// XmlSerializer fills the lists made here, so a section missing from the XML deserializes
        /// as an empty list rather than null.
        /// </summary>
        public DictionaryElem()
        {
            Entities = new List<EntityElem>();
            Criteries = new List<CriteryElem>();
        }
    }

    [System.Serializable]
    public class EntityElem
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlArray("columns")]
        [XmlArrayItem("column")]
        public List<ColumnElem> Columns { get; set; }

        [XmlArray("relations")]
        [XmlArrayItem("relation")]
        public List<RelationElem> Relations { get; set; }

        public EntityElem()
        {
            Columns = new List<ColumnElem>();
            Relations = new List<RelationElem>();
        }
    }
}
