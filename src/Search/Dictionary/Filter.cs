/*
 * Holds the columns and value strings that restrict a relation's target entity, and compares two
 * filters item by item.
 */
using System.Collections.Generic;

namespace Search.Dictionary {
  internal class Filter {

    #region Members
    private List<EntityColumn> _columns = new List<EntityColumn>();
    private List<string> _values = new List<string>();
    #endregion

    #region Properties
    public IList<EntityColumn> Columns {
      get { return _columns; }
    }

    public IList<string> Values {
      get { return _values; }
    }
    #endregion


    /// <summary>
    /// Equal only when both lists have the same length and match position by position, so order
    /// matters. Values are compared case-sensitively.
    /// </summary>
    public override bool Equals(object obj) {
      var target = obj as Filter;
      if(target == null) return false;
      if(Columns.Count != target.Columns.Count) return false;
      for(int i = 0; i < Columns.Count; i++) {
        if(!object.Equals(Columns[i], target.Columns[i])) return false;
      }
      if(Values.Count != target.Values.Count) return false;
      for(int i = 0; i < Values.Count; i++) {
        if(string.Compare(Values[i], target.Values[i], false) != 0) return false;
      }
      return true;
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }
}
