/*
 * Describes one table of the dictionary: its name, quoting flag, entity type, case-insensitive
 * maps of columns and relations, and an ordered primary-key list. Adding a column or relation
 * under an existing name replaces the old one. Two entities are equal when they share a dictionary
 * and their names match ignoring case.
 */
using System;
using System.Collections.Generic;

namespace Search.Dictionary {
  internal class Entity {
    #region Factories
    public static Entity MakeEntity(Dictionary dictionary) {
      return new Entity(dictionary);
    }

    public static Entity MakeEntity(Dictionary dictionary, string name) {
      return new Entity(dictionary, name);
    }
    #endregion

    #region Members
    private Dictionary _dictionary;
    private bool _quoted;
    private string _name;
    private EntityType _entityType;

    /// <summary>
    /// Both maps ignore case, so column or relation lookups by "isn_doc" and "ISN_DOC" find the
    /// same entry.
    /// </summary>
    private Dictionary<string, EntityColumn> _columns = new Dictionary<string, EntityColumn>(StringComparer.InvariantCultureIgnoreCase);
    private Dictionary<string, Relation> _relations = new Dictionary<string, Relation>(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// Kept in the order columns were first marked as key.
    /// </summary>
    private List<EntityColumn> _primaryKey = new List<EntityColumn>();

    #endregion

    #region Construction
    internal Entity(Dictionary dictionary) {
      this.Dictionary = dictionary;
    }

    internal Entity(Dictionary dictionary, string name)
      : this(dictionary) {
      this.Name = name;
    }
    #endregion

    #region Properties
    public Dictionary Dictionary {
      get {
        return _dictionary;
      }
      set {
        _dictionary = value;
      }
    }

    public IDictionary<string, EntityColumn> EntityColumns {
      get {
        return _columns;
      }
    }

    public IDictionary<string, Relation> Relations {
      get {
        return _relations;
      }
    }

    public string Name {
      get {
        return _name;
      }
      set {
        _name = value;
      }
    }

    public IList<EntityColumn> PrimaryKey {
      get { return _primaryKey; }
    }

    public bool Quoted {
      get {
        return _quoted;
      }
      set {
        _quoted = value;
      }
    }

    public EntityType EntityType { 
      get { return _entityType; }
      set { _entityType = value; }
    }

    #endregion

    #region Methods
    public void AddEntityColumn(EntityColumn entityColumn) {
      AddEntityColumn(entityColumn, false);
    }

    /// <summary>
    /// A same-named column replaces the stored one. A column is appended to PrimaryKey only when
    /// primaryKey is true and that instance is not already listed.
    /// </summary>
    public void AddEntityColumn(EntityColumn entityColumn, bool primaryKey) {
      if(entityColumn == null) {
        throw new ArgumentNullException("entityColumn");
      }
      if(entityColumn.Name == null || entityColumn.Name.Length == 0) {
        throw new ArgumentException("EntityColumn.Name is empty!", "entityColumn");
      }

      if(_columns.ContainsKey(entityColumn.Name)) {
        _columns[entityColumn.Name] = entityColumn;
      }
      else {
        _columns.Add(entityColumn.Name, entityColumn);
      }

      if(primaryKey && !PrimaryKey.Contains(entityColumn)) {
        PrimaryKey.Add(entityColumn);
      }
    }

    public void AddRelation(Relation relation) {
      if(relation == null) {
        throw new ArgumentNullException("relation");
      }
      if(relation.Name == null || relation.Name.Length == 0) {
        throw new ArgumentException("Relation.Name is empty!", "relation");
      }

      if(_relations.ContainsKey(relation.Name)) {
        _relations[relation.Name] = relation;
        return;
      }
      _relations.Add(relation.Name, relation);
    }
    #endregion

    #region Overrides

    /// <summary>
    /// Names are compared ignoring case, matching how the dictionary keys entities; the owning
    /// dictionary is compared with object.Equals.
    /// </summary>
    public override bool Equals(object obj) {
      var target = obj as Entity;
      if(target == null) return false;
      if(!object.Equals(_dictionary, target.Dictionary)) return false;
      if(string.Compare(target.Name, _name, true) != 0) return false;
      return true;
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }

    #endregion
  }
}
