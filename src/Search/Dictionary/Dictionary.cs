/*
 * Builds an in-memory search dictionary from one or more XML-bound DictionaryElem objects:
 * entities with their columns, relations between entities, and named criterion descriptors.
 * LoadAll runs the load in a fixed order under dicLock. It loads all entities and columns first,
 * then relations, whose join conditions need the columns of both sides to exist already. Explicit
 * criteria come next, and LoadSimpleCriteria runs last, deriving Entity.Column and synonym
 * criteria for every column. Both the entity map and the criterion map ignore case under the
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Search.Criterion;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Briraria.Delo.SearchEngine.Dictionary.Xml;
using Search.Nodes;

namespace Search.Dictionary {
  [ClassInterface(ClassInterfaceType.None)]
  internal class Dictionary {

    #region Pattern

    /// <summary>
    /// IgnorePatternWhitespace makes the spaces inside the patterns below layout only, and
    /// ExplicitCapture leaves only the named groups capturing.
    /// </summary>
    private static RegexOptions _reo = RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant;


    /// <summary>
    /// Splits a list on semicolons and drops the whitespace around each one, so "a ; b;c" gives
    /// "a", "b", "c"; a trailing semicolon leaves an empty last item.
    /// </summary>
    private static Regex _reSemicolonSplit = new Regex("\\s*;\\s*", _reo);


    /// <summary>
    /// Built once from InitializeJoinPattern and used by ParseRelation to check each join
    /// condition.
    /// </summary>
    private static Regex _reJoinCondition = new Regex(InitializeJoinPattern(), _reo);

    /// <summary>
    /// Splits a relation filter's value list; each piece is then trimmed and rewritten by
    /// _reEscapedSemicolon.
    /// </summary>
    private static Regex _reFilterValueSplit = new Regex(Relation._Separator, _reo | RegexOptions.Compiled);

    private static Regex _reEscapedSemicolon = new Regex(Relation._Pattern, _reo | RegexOptions.Compiled);
    

    /// <summary>
    /// Matches one join condition such as "s.ISN_DOC eq t.ISN_DOC" or "t.ISN_DOC eq s.ISN_DOC".
    /// Column names allow word characters, $ and #. The conditional group (?(lpfx_s) t|s) makes the
    /// right prefix t when the left is s and s when the left is t, so "s.A eq s.B" fails to match.
    /// </summary>
    private static string InitializeJoinPattern() {
      StringBuilder sb = new StringBuilder();
      sb.Append(@"^\s*(?<lpfx> (?<lpfx_s> s)| t)\.(?<lpart> [\w\d_$#]+)");
      sb.Append(@"\s* (?<operation> eq|ne|le|ge|lt|gt|starts-with|ends-with|contains) \s*");
      sb.Append(@"(?<rpfx> (?(lpfx_s) t|s) )\.(?<rpart>[\w\d_$#]+)\s*$");

      return sb.ToString();
    }

    #endregion

    #region Members

    /// <summary>
    /// Keyed by entity name ignoring case, so "Doc" and "DOC" are one entry.
    /// </summary>
    private Dictionary<string, Entity> _entities = new Dictionary<string, Entity>(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// Holds explicit criteria under their own names and derived criteria under keys such as
    /// "DOC.ISN_DOC".
    /// </summary>
    private Dictionary<string, CriterionDescriptor> _criteria = new Dictionary<string, CriterionDescriptor>(StringComparer.InvariantCultureIgnoreCase);

    #endregion

    #region Construction

    internal Dictionary() {
    }
    #endregion

    #region Properties

    internal IDictionary<string, Entity> Entities {
      get {
        return _entities;
      }
    }

    internal IDictionary<string, CriterionDescriptor> Criteria {
      get {
        return _criteria;
      }
    }
    #endregion

    #region Initialization

    /// <summary>
    /// One element's Name may list several semicolon-separated names, and each name gets its own
    /// descriptor with the same settings. Route and EnumValue are set only when the element
    /// supplies them, so empty attributes leave the descriptor's own values. The Substitution
    /// attribute takes precedence over SubstitutionText.
    /// </summary>
    private void LoadCriterionDescriptor(CriteryElem el) {
      foreach(string name in _reSemicolonSplit.Split(el.Name)) {
        CriterionDescriptor cd = new CriterionDescriptor(this, name, el.Mask);
        cd.DataType = Type.GetType(el.Type);

        if(!string.IsNullOrEmpty(el.Route)) {
          cd.Route = el.Route;
        }
        if(!string.IsNullOrEmpty(el.Enumeration)) {
          cd.EnumValue = el.Enumeration;
        }
        cd.Substitution = !string.IsNullOrEmpty(el.Substitution) ? el.Substitution : el.SubstitutionText;
        cd.ParseFunctionName = el.OnParse;

        AddCriterionDescriptor(cd);
      }
    }

    /// <summary>
    /// Adding a name that already exists (ignoring case) replaces the stored entity instead of
    /// throwing, so the last one added wins.
    /// </summary>
    internal void AddEntity(Entity entity) {
      if(entity == null) {
        throw new ArgumentNullException("entity");
      }
      if(entity.Name == null || entity.Name.Length == 0) {
        throw new ArgumentException("Entity.Name is empty!", "entity");
      }

      if(_entities.ContainsKey(entity.Name)) {
        _entities[entity.Name] = entity;
        return;
      }
      _entities.Add(entity.Name, entity);
    }

    /// <summary>
    /// Same replace-on-duplicate rule as AddEntity: a later descriptor with an existing name
    /// overwrites the earlier one.
    /// </summary>
    internal void AddCriterionDescriptor(CriterionDescriptor criterionDescriptor) {
      if(criterionDescriptor == null) {
        throw new ArgumentNullException("criterionDescriptor");
      }
      if(criterionDescriptor.Name == null || criterionDescriptor.Name.Length == 0) {
        throw new ArgumentException("Criterion.Name is empty!", "entity");
      }

      if(_criteria.ContainsKey(criterionDescriptor.Name)) {
        _criteria[criterionDescriptor.Name] = criterionDescriptor;
        return;
      }
      _criteria.Add(criterionDescriptor.Name, criterionDescriptor);
    }
    #endregion

    #region Parsing methods


    /// <summary>
    /// LoadAll holds this lock for the entire load; it is internal, so other types in the assembly
    /// can reach it.
    /// </summary>
    internal readonly object dicLock = new object();

    /// <summary>
    /// The passes must run in this order. Relations look up Entities[name] and the column maps of
    /// both entities, which only works after every entity from every document is loaded.
    /// LoadSimpleCriteria must follow the explicit criteria so it can find them as templates.
    /// </summary>
    public void LoadAll(params DictionaryElem[] xds) {
      lock (dicLock)
      {
        foreach (EntityElem e in xds.SelectMany(xd => xd.Entities, (xd, ent) => ent))
        {
          LoadEntity(e);
        }

        // Flattens all documents into (owning entity name, relation element) pairs.
        foreach (var i in xds.SelectMany(xd => xd.Entities, (xd, ent) => new { xd, ent })
                     .SelectMany(a => a.ent.Relations, (a, rel) => new { a.ent.Name, rel }))
        {
          LoadRelation(Entities[i.Name], i.rel);
        }

        foreach(CriteryElem e in xds.SelectMany(xd => xd.Criteries, (xd, crit) => crit)) {
          LoadCriterionDescriptor(e);
        }
        // Derived keys are added only when absent, so explicit criteria loaded just above keep
        // their place.
        LoadSimpleCriteria();
      }
    }

    /// <summary>
    /// Capacity "1" becomes 1 and "*" becomes Int32.MaxValue. Null or empty leaves the relation's
    /// own value. Any other text throws; for example "2" fails.
    /// </summary>
    private void LoadRelation(Entity entity, RelationElem el) {
      // Make relation
      Relation relation = Relation.MakeRelation(this, el.Name);

      if(el.Capacity == "1") {
        relation.Capacity = 1;
      }
      else {
        if(el.Capacity == "*") {
          relation.Capacity = Int32.MaxValue;
        }
        else {
          if(!string.IsNullOrEmpty(el.Capacity)) {
            throw new InvalidOperationException(string.Format("Invalid value of 'capacity' [{0}]", el.Capacity));
          }
        }
      }

      ParseRelation(entity, relation, el);
    }

    private void ParseRelation(Entity entity, Relation relation, RelationElem el) {
      // A relation whose target entity is not loaded returns here, before AddRelation, so it never
      // reaches the entity.
      if(!Entities.ContainsKey(el.Target)) return;
      relation.Target = Entities[el.Target];

      // Parse join conditions
      string[] conditions = _reSemicolonSplit.Split(el.Join);
      // Every condition must match _reJoinCondition, or the whole load stops with "Invalid
      // syntax".
      foreach(string cond in conditions) {
        Match m = _reJoinCondition.Match(cond);

        if(!m.Success) {
          throw new InvalidOperationException(string.Format("Invalid syntax '{0}'", cond));
        }
        // Prefixes and operator are lowercased because the pattern ignores case, so "S.x EQ T.y"
        // matches and must compare equal to "s" and "eq".
        string lpfx = m.Groups["lpfx"].Value.ToLower();
        string lpart = m.Groups["lpart"].Value;
        string oper = m.Groups["operation"].Value.ToLower();
        string rpfx = m.Groups["rpfx"].Value.ToLower();
        string rpart = m.Groups["rpart"].Value;

        Entity lEntity;
        Entity rEntity;

        // Each column is checked against the entity its own prefix names: s is the source entity
        // and t is the relation target.
        lEntity = (lpfx == "s") ? entity : relation.Target;
        if(!lEntity.EntityColumns.ContainsKey(lpart)) {
          throw new InvalidOperationException(string.Format("Unknown column name {0} of {1}", lpart, lEntity.Name));
        }
        rEntity = (rpfx == "s") ? entity : relation.Target;
        if(!rEntity.EntityColumns.ContainsKey(rpart)) {
          throw new InvalidOperationException(string.Format("Unknown column name {0} of {1}", rpart, rEntity.Name));
        }

        // "eq" keeps this default; the chain below maps the other operator words.
        OperatorType operType = OperatorType.Equal;

        if(oper == "ne") {
          operType = OperatorType.NoEqual;
        }
        else if(oper == "lt") {
          operType = OperatorType.Less;
        }
        else if(oper == "le") {
          operType = OperatorType.LessEqual;
        }
        else if(oper == "gt") {
          operType = OperatorType.Great;
        }
        else if(oper == "ge") {
          operType = OperatorType.GreatEqual;
        }
        else if(oper == "starts-with") {
          operType = OperatorType.Equal;
        }
        else if(oper == "ends-with") {
          operType = OperatorType.Equal;
        }
        else if(oper == "contains") {
          operType = OperatorType.Equal;
        }

        // The left column is always taken from the source and the right from the target: the
        // pattern forces opposite prefixes, and the s side may be written first or second.
        EntityColumn leftColumn = entity.EntityColumns[lpfx == "s" ? lpart : rpart];
        EntityColumn rightColumn = relation.Target.EntityColumns[lpfx == "s" ? rpart : lpart];
        // JoinCondition takes the source column, then the target column, then the operator.
        relation.JoinConditions.Add(new JoinCondition(leftColumn, rightColumn, operType));
      }

      // The optional filter restricts the target. Its values are split, trimmed and rewritten, and
      // its columns must all exist on the target entity, or the load throws.
      if(el.Filter != null) {
        Filter filter = new Filter();

        string[] values = _reFilterValueSplit.Split(el.Filter.Values.Trim());
        for(int i = 0; i < values.Length; i++) {
          values[i] = _reEscapedSemicolon.Replace(values[i].Trim(), Relation._Replacement);
          filter.Values.Add(values[i]);
        }

        foreach(string column in _reSemicolonSplit.Split(el.Filter.Columns)) {
          if(!relation.Target.EntityColumns.ContainsKey(column)) {
            throw new InvalidOperationException(string.Format("Unknown column name {0}", column));
          }
          filter.Columns.Add(relation.Target.EntityColumns[column]);
        }
        relation.TargetFilter = filter;
      }
      // Add relation to entity
      entity.AddRelation(relation);
    }

    /// <summary>
    /// The same entity may appear in several documents. Columns from later documents merge into the
    /// entity created first. A new entity starts unquoted and typed as PersistanceTable.
    /// </summary>
    private void LoadEntity(EntityElem el) {
      Entity entity = null;
      if(!Entities.TryGetValue(el.Name, out entity)) {
        entity = Entity.MakeEntity(this, el.Name);
        entity.Quoted = false;
        entity.EntityType = EntityType.PersistanceTable;
        AddEntity(entity);
      }
      foreach(ColumnElem e in el.Columns) {
        LoadEntityColumn(entity, e);
      }
    }

    /// <summary>
    /// Upper-cased column names whose declared System.Int32 type LoadEntityColumn widens to
    /// System.Int64.
    /// </summary>
    public static string[] longFields = new string[]{"INS_WHO", "UPD_WHO", "DEL_WHO", "SECURLEVEL", "WEIGHT" };

    private void LoadEntityColumn(Entity entity, ColumnElem xe) {
      // The first definition of a column name wins, and later duplicates from other documents are
      // skipped.
      if(entity.EntityColumns.ContainsKey(xe.Name)) return;

      // The check uses the upper-cased name, so "isn_doc", "DOC_ISN_REF" or "weight" declared as
      // System.Int32 all become System.Int64. The new type is written back into xe.Type.
      if(xe.Type == "System.Int32") {
        var cname = xe.Name.ToUpper();
        if(cname.StartsWith("ISN_") || cname.Contains("_ISN") 
          || longFields.Contains(cname)
          ) {
          xe.Type = "System.Int64";;
        }
      }
      // Make entity column
      EntityColumn ec = EntityColumn.MakeEntityColumn(entity, xe.Name, Type.GetType(xe.Type));
      ec.Route         = xe.Route;
      ec.Mask          = xe.Mask;
      ec.Synonim       = xe.Synonim;
      ec.Sequence      = xe.Sequence;
      ec.Quoted        = xe.IsQuoted;
      ec.IsDynamic     = xe.IsDynamic;

      // Add entity column to entity
      entity.AddEntityColumn(ec, !string.IsNullOrEmpty(xe.PrimaryKey));
    }

    // Создает критерий под конкретную колонку
    CriterionDescriptor SpecCrit(EntityColumn col)
    {
      // Returns the explicit criterion for the column, or null when neither a synonym nor
      // "Entity.Column" names one.
      CriterionDescriptor cr;
      // use Explicit Synonim
      if(!string.IsNullOrEmpty(col.Synonim)) {
        // Each comma-separated synonym is tried bare first, then qualified by the entity name; the
        // plain Entity.Column key is the last resort.
        foreach(string s in col.Synonim.Split(',')) {
          if(Criteria.TryGetValue(s, out cr)) return cr;
          if(Criteria.TryGetValue(col.Entity.Name+"."+s, out cr)) return cr;
        }
      }

      // substitute for Entity.Column
      if(Criteria.TryGetValue(col.Entity.Name + "." + col.Name, out cr)) return cr;

      return null;
    }

    /// <summary>
    /// Each column uses its explicit criterion from SpecCrit as a template. Without one, it uses a
    /// fresh unnamed descriptor built from the column's Mask and DataType. From that template it
    /// registers "Entity.Column" and one key per synonym, skipping keys already present. A synonym
    /// that already contains a dot is used as is. Example: entity DOC, column ISN_DOC, synonym
    /// "DocId" gives the keys "DOC.ISN_DOC" and "DOC.DocId". Both get Route "DOC/ISN_DOC", or
    /// "DOC/" plus col.Route when the column has one.
    /// </summary>
    private void LoadSimpleCriteria() {
      foreach(Entity entity in Entities.Values) {
        foreach(EntityColumn col in entity.EntityColumns.Values) {
          CriterionDescriptor cd = SpecCrit(col);
          if(cd == null) {
            cd = new CriterionDescriptor(this, "", col.Mask);
            cd.DataType = col.DataType;
          }

          CriterionDescriptor template = cd;

          // Map Column name
          string key = entity.Name + "." + col.Name;
          // Add criteria for key
          if(!Criteria.ContainsKey(key)) {
            Criteria.Add(key, new CriterionDescriptor(template, key) {
              Route = entity.Name + "/" + (col.Route ?? col.Name)
            });
          }

          // Map Column synonims
          if(!string.IsNullOrEmpty(col.Synonim)) {
            foreach(string s in col.Synonim.Split(',')) {
              key = s;
              if(!key.Contains(".")) {
                key = entity.Name + "." + key;
              }

              if(!Criteria.ContainsKey(key)) {
                Criteria.Add(key, new CriterionDescriptor(template, key) {
                  Route = entity.Name + "/" + (col.Route ?? col.Name)
                });
              }
            }
          }


        }
      }
    }
    #endregion

    #region Serialization

    private static string SerializeDic(Dictionary dic) {
      StringBuilder sb = new StringBuilder();
      //Entities        
      foreach(Entity entity in dic.Entities.Values.OrderBy(v => v.Name)) {
        sb.Append(new {
          entity.Name,
          entity.EntityType,
          entity.Quoted
        } + Environment.NewLine);

        sb.Append("  Columns" + Environment.NewLine);
        foreach(EntityColumn column in entity.EntityColumns.Values.OrderBy(v => v.Name)) {
          sb.Append("    " + new {
            column.Name,
            column.DataType,
            column.Quoted,
            column.Mask,
            column.Route,
            column.Sequence,
            column.Synonim,
            column.IsDynamic

          } + Environment.NewLine);
        }

        sb.Append("  PrimaryKey" + Environment.NewLine);
        foreach(EntityColumn column in entity.PrimaryKey) {
          sb.Append("    " + new {
            column.Name
          } + Environment.NewLine);
        }

        sb.Append("  Relations" + Environment.NewLine);
        foreach(Relation relation in entity.Relations.Values.OrderBy(v => v.Name)) {
          sb.Append("    " + new {
            relation.Name,
            relation.Capacity,
            TargetEntity = relation.Target.Name
          } + Environment.NewLine);

          foreach(JoinCondition join in relation.JoinConditions) {
            sb.Append("      s." + join.SourceColumn.Name + " " + join.Operator.ToString() + " t." + join.TargetColumn.Name + Environment.NewLine);
          }
          if(relation.TargetFilter != null) {
            sb.Append("      filter columns='" + string.Join(";", relation.TargetFilter.Columns.Select(c => c.Name)) + "' values='" + string.Join(";", relation.TargetFilter.Values) + "'" + Environment.NewLine);
          }

        }
      }

      foreach(CriterionDescriptor cd in dic.Criteria.Values) {
        sb.Append(new {
          Name = cd.Name,
          ValueType = cd.ValueType,
          Substitution = cd.Substitution,
          ParseFunctionName = cd.ParseFunctionName,
          Route = cd.Route,
          EnumValue = cd.EnumValue,
          Enum = String.Join("|", cd.Enum.ToList().Select(kvp => kvp.Key + ":" + kvp.Value).ToArray()),
          DataType = cd.DataType
        } + Environment.NewLine);
      }
      return sb.ToString();
    }
    #endregion

  }
}
