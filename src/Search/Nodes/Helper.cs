/*
 * Maps each comparison operator to its logical negation; OperatorNode uses it to render a node
 * whose IsNegative flag is set. The table is built once by the static field initializer and is
 * only read after that.
 */
using System.Collections.Generic;

namespace Search.Nodes
{
  /// <summary>
  /// Данный класс содержит вспомогательные функции
  /// </summary>
  internal class Helper
  {
    private static Dictionary<OperatorType, OperatorType> _codes = InitializeCodes();

    private static Dictionary<OperatorType, OperatorType> InitializeCodes()
    {
      var codes = new Dictionary<OperatorType, OperatorType>();
      codes.Add(OperatorType.Undefine, OperatorType.Undefine);
      // And and Or map to themselves, so a negated And still renders as And over children that are
      // rendered unchanged.
      codes.Add(OperatorType.And, OperatorType.And);
      codes.Add(OperatorType.Or, OperatorType.Or);
      codes.Add(OperatorType.Equal, OperatorType.NoEqual);
      codes.Add(OperatorType.NoEqual, OperatorType.Equal);
      codes.Add(OperatorType.Like, OperatorType.NotLike);
      codes.Add(OperatorType.NotLike, OperatorType.Like);
      // Ordering operators map to their complements, not their mirrors: Less becomes GreatEqual
      // and LessEqual becomes Great, so a negated a < b gives a >= b.
      codes.Add(OperatorType.Less, OperatorType.GreatEqual);
      codes.Add(OperatorType.LessEqual, OperatorType.Great);
      codes.Add(OperatorType.Great, OperatorType.LessEqual);
      codes.Add(OperatorType.GreatEqual, OperatorType.Less);
      codes.Add(OperatorType.Between, OperatorType.NotBetween);
      codes.Add(OperatorType.NotBetween, OperatorType.Between);
      // Range maps to itself, so negation leaves it as it is.
      codes.Add(OperatorType.Range, OperatorType.Range);
      codes.Add(OperatorType.List, OperatorType.NotList);
      codes.Add(OperatorType.NotList, OperatorType.List);
      codes.Add(OperatorType.InSubQuery, OperatorType.NotInSubQuery);
      codes.Add(OperatorType.NotInSubQuery, OperatorType.InSubQuery);
      codes.Add(OperatorType.Exists, OperatorType.NotExists);
      codes.Add(OperatorType.NotExists, OperatorType.Exists);
      codes.Add(OperatorType.IsNull, OperatorType.IsNotNull);
      codes.Add(OperatorType.IsNotNull, OperatorType.IsNull);

      return codes;
    }

    /// <summary>
    /// Операция обратная заданной
    /// </summary>
    public static OperatorType RevertCode(OperatorType ot)
    {
      if (_codes.ContainsKey(ot))
      {
        return _codes[ot];
      }

      // Operators with no entry, such as Union, UnionAll and EmbeddedExpr, come back as Undefine,
      // which OperatorNode's switch does not handle, so they render as an empty string.
      return OperatorType.Undefine;
    }
  }
}
