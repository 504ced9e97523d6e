/*
 * Describes a kind of search criterion over a dictionary: a name, value type flags, a data type,
 * an optional substitution and parse function name, a route, and an optional enum map. Setting
 * Route walks the slash-separated path through the dictionary at once. It fills ParsedRoute with
 * one relation per step and EntityColumns with the column or columns at the end, and throws
 * InvalidOperationException on any unknown name. Setting non-empty EnumValue text rebuilds the
 * case-insensitive Enum map that Criterion.Value uses to translate inputs.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Search.Dictionary;

namespace Search.Criterion
{
  internal class CriterionDescriptor
  {
    private static RegexOptions _reo =
      RegexOptions.IgnoreCase |
      RegexOptions.Multiline |
      RegexOptions.ExplicitCapture |
      RegexOptions.Compiled |
      RegexOptions.IgnorePatternWhitespace;

    private static Regex reSlashSplit = new Regex(@"\s*\/\s*", _reo);
    private static Regex reCommaSplit = new Regex(@"\s*\,\s*", _reo);
    /// <summary>
    /// Splits only on commas or colons that are not preceded by a backslash, so an escaped \, stays
    /// inside a member.
    /// </summary>
    private static Regex reUnescapedCommaSplit = new Regex(@"\s*(?<!\\),\s*", _reo);
    private static Regex reEscapedComma = new Regex(@"\\(?<sym>,)", _reo);
    private static Regex reUnescapedColonSplit = new Regex(@"\s*(?<!\\)\:\s*", _reo);
    /// <summary>
    /// Greedily captures everything between the first '(' and the last ')' of a route part: (City,
    /// Zip) gives City, Zip.
    /// </summary>
    private static Regex reParenContent = new Regex(@"(?<=\()(?<sp>.+)(?=\))", _reo);

    private Search.Dictionary.Dictionary _dictionary;
    private string _name;
    private ValueType _valueType;
    private string _route;
    private string _enumValue;
    private string _parseFuncName;
    private string _substitution;
    /// <summary>
    /// Keys compare without regard to case under the invariant culture, so Open and OPEN count as
    /// one member.
    /// </summary>
    private Dictionary<string, string> _enum = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
    private List<Search.Dictionary.EntityColumn> _entityColumns = new List<Search.Dictionary.EntityColumn>();
    private Type _dataType = typeof (string);
    private List<Relation> _parsedRoute = new List<Relation>();

    public CriterionDescriptor(Search.Dictionary.Dictionary dictionary,
      string name)
    {
      this._dictionary = dictionary;
      this._name = name;
      this._parseFuncName = string.Empty;
    }

    public CriterionDescriptor(Search.Dictionary.Dictionary dictionary,
      string name,
      string valueType)
      : this(dictionary, name)
    {
      // Enum.Parse ignores case and accepts comma-separated names, combining their flags. An
      // unknown name throws ArgumentException.
      this._valueType = (ValueType) System.Enum.Parse(typeof (ValueType), valueType,
        true);
    }

    public CriterionDescriptor(Search.Dictionary.Dictionary dictionary,
      string name, ValueType valueType)
      : this(dictionary, name)
    {
      this._valueType = valueType;
    }

    /// <summary>
    /// Copies only the dictionary, value type and data type. The route, columns, enum map,
    /// substitution and parse function name all start fresh.
    /// </summary>
    public CriterionDescriptor(CriterionDescriptor from, string name)
      : this(from._dictionary, name, from.ValueType)
    {
      this._dataType = from._dataType;
    }

    public string Name
    {
      [DebuggerStepThrough]
      get { return this._name; }
      [DebuggerStepThrough]
      set { this._name = value; }
    }

    public Search.Dictionary.Dictionary Dictionary
    {
      [DebuggerStepThrough]
      get { return this._dictionary; }
    }

    public ValueType ValueType
    {
      [DebuggerStepThrough]
      get { return this._valueType; }
      [DebuggerStepThrough]
      set { this._valueType = value; }
    }

    public string Substitution
    {
      [DebuggerStepThrough]
      get { return this._substitution; }
      [DebuggerStepThrough]
      set { this._substitution = value; }
    }

    public string ParseFunctionName
    {
      [DebuggerStepThrough]
      get { return this._parseFuncName; }
      [DebuggerStepThrough]
      set { this._parseFuncName = value; }
    }

    public string Route
    {
      [DebuggerStepThrough]
      get { return this._route; }
      set
      {
        this._route = value;
        this.ParseRoute();
      }
    }

    public string EnumValue
    {
      [DebuggerStepThrough]
      get { return this._enumValue; }
      set
      {
        this._enumValue = value;
        // Null or empty text leaves the map built by an earlier assignment in place.
        if (this._enumValue != null && this._enumValue.Length > 0)
        {
          this.ParseEnum();
        }
      }
    }

    public IDictionary<string, string> Enum
    {
      [DebuggerStepThrough]
      get { return this._enum; }
    }

    public IList<Relation> ParsedRoute
    {
      [DebuggerStepThrough]
      get { return this._parsedRoute; }
    }

    public IList<Search.Dictionary.EntityColumn> EntityColumns
    {
      [DebuggerStepThrough]
      get { return this._entityColumns; }
    }

    public Type DataType
    {
      [DebuggerStepThrough]
      get { return this._dataType; }
      [DebuggerStepThrough]
      set { this._dataType = value; }
    }

    private void ParseRoute()
    {
      this._parsedRoute.Clear();
      this._entityColumns.Clear();

      Entity currentEntity = null;
      Relation relation = null;
      // The route has the shape Entity / Relation / ... / Column or Entity / ... / (ColA, ColB),
      // with optional spaces around each slash. The first part is always read as the entity, so a
      // one-part route gives one relation and no columns.
      string[] routeParts = reSlashSplit.Split(this._route);
      for (int i = 0; i < routeParts.Length; i++)
      {
        if (i == 0)
        {
          if (!this._dictionary.Entities.ContainsKey(routeParts[i]))
          {
            throw new InvalidOperationException(
              string.Format("Entity {0} has not found!",
                routeParts[i]));
          }

          currentEntity = this._dictionary.Entities[routeParts[i]];
          // The route starts with a relation made for the dictionary whose Target is the root
          // entity; later steps follow relations from there.
          relation = Relation.MakeRelation(this._dictionary);
          relation.Target = currentEntity;
          this._parsedRoute.Add(relation);
        }
        else if (i == routeParts.Length - 1)
        {
          //последняя запись
          //может или колонка или комбинация колонок
          if (currentEntity.EntityColumns.ContainsKey(routeParts[i]))
          {
            // The columns of an earlier route were cleared above, so setting the route again
            // replaces them.
            this.EntityColumns.Add(
              currentEntity.EntityColumns[routeParts[i]]);
          }
          else
          {
            // When the last part is not a single column name, it must be a parenthesised,
            // comma-separated list of the current entity's columns. Each name must exist, and the
            // columns are added in the order given.
            Match spm = reParenContent.Match(routeParts[i]);
            if (!spm.Success)
            {
              throw new InvalidOperationException(
                string.Format(
                  "Entity's column {0} has not found!", routeParts[i]));
            }

            string[] spt = reCommaSplit.Split(spm.Groups["sp"].Value);
            foreach (string sp in spt)
            {
              if (!currentEntity.EntityColumns.ContainsKey(sp))
              {
                throw new InvalidOperationException(
                  string.Format(
                    "Entity's column {0} has not found!",
                    sp));
              }

              this.EntityColumns.Add(
                currentEntity.EntityColumns[sp]);
            }
          }
        }
        else
        {
          // Middle parts name relations of the current entity; a clone of each is added and the
          // walk moves on to its target. For Person / Home / City, the route gets the Person root
          // relation and a clone of Home, and City is looked up on Home's target.
          if (!currentEntity.Relations.ContainsKey(routeParts[i]))
          {
            throw new InvalidOperationException(
              string.Format("Relation {0} has not found!",
                routeParts[i]));
          }

          Relation relMetadata = currentEntity.Relations[routeParts[i]];
          relation = relMetadata.Clone() as Relation;
          this._parsedRoute.Add(relation);
          currentEntity = relation.Target;
        }
      }
    }

    private void ParseEnum()
    {
      this._enum.Clear();
      // Members are separated by unescaped commas, and each is either key or key:value. For
      // example, Open:1, Closed:2, A\,B maps Open to 1, Closed to 2, and A,B to itself.
      string[] members = reUnescapedCommaSplit.Split(this._enumValue);
      if (members.Length == 0)
      {
        throw new InvalidOperationException(
          string.Format("Unknown enum format {0}", this._name));
      }

      foreach (string member in members)
      {
        string key, value;
        string enMember = reEscapedComma.Replace(member, "${sym}");
        // An escaped colon does not split and keeps its backslash. Any member that does not split
        // into exactly two parts maps its first part to itself.
        string[] keyValue = reUnescapedColonSplit.Split(enMember);
        if (keyValue.Length == 0)
        {
          throw new InvalidOperationException("Internal error");
        }

        key = reEscapedComma.Replace(keyValue[0].Trim(), "${sym}");

        if (keyValue.Length == 2)
        {
          value = reEscapedComma.Replace(keyValue[1].Trim(), "${sym}");
          // A key repeated without regard to case makes Add throw ArgumentException.
          this._enum.Add(key, value);
        }
        else
        {
          this._enum.Add(key, key);
        }
      }
    }
  }
}
