/*
 * Describes one column of an entity: owner, name, CLR type, quoting, routing and synonym data,
 * plus a Mask that falls back to a default chosen by data type.
 */
using System;

namespace Search.Dictionary {
  internal class EntityColumn {
    #region Factories
    public static EntityColumn MakeEntityColumn(Entity entity) {
      return new EntityColumn(entity);
    }
    public static EntityColumn MakeEntityColumn(Entity entity, string name) {
      return new EntityColumn(entity, name);
    }
    public static EntityColumn MakeEntityColumn(Entity entity, string name, Type dataType) {
      return new EntityColumn(entity, name, dataType);
    }
    #endregion

    #region Members
    private Entity _entity;
    private string _name;
    /// <summary>
    /// Stays string when a constructor without a type is used.
    /// </summary>
    private Type _dataType = typeof(string);
    private bool _quoted;

    public string Route;
    private string _mask;
    public string Synonim;
    public string Sequence;

    public bool IsDynamic;

    #endregion

    #region Construction
    internal EntityColumn(Entity entity) {
      _entity = entity;
    }

    internal EntityColumn(Entity entity, string name)
      : this(entity) {
      this._name = name;
    }

    internal EntityColumn(Entity entity, string name, Type dataType)
      : this(entity, name) {
      this._dataType = dataType;
    }
    #endregion

    #region Properties
    public Entity Entity {
      get {
        return _entity;
      }
      set {
        _entity = value;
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

    public Type DataType {
      get {
        return _dataType;
      }
      set {
        _dataType = value;
      }
    }

    public bool Quoted {
      get { return _quoted; }
      set { _quoted = value; }
    }

    /// <summary>
    /// A non-empty explicit mask always wins; otherwise the default comes from DataType. A string
    /// column whose name contains "DUE" (case-sensitive) gets "Many,Like,Null", and other string
    /// columns get "Many,Like,UpperCase,Text,Null". Int, long, decimal and DateTime columns get
    /// "Many, Range, Null", byte[] gets "Many", and any other type gets "None".
    /// </summary>
    public string Mask {
      get {
        if(!string.IsNullOrEmpty(_mask)) {
          return _mask;
        }
        string result = "None";
        if(DataType == typeof(string)) {
          result = (this.Name != null && this.Name.Contains("DUE")) ? "Many,Like,Null" : "Many,Like,UpperCase,Text,Null";
        }
        else if(DataType == typeof(int)) {
          result = "Many, Range, Null";
        }
        else if(DataType == typeof(long)) {
          result = "Many, Range, Null";
        }
        else if(DataType == typeof(decimal)) {
          result = "Many, Range, Null";
        }
        else if(DataType == typeof(DateTime)) {
          result = "Many, Range, Null";
        }
        else if(DataType == typeof(byte[])) {
          result = "Many";
        }
        return result;
      }
      set {
        _mask = value;
      }
    }
    #endregion
  }
}
