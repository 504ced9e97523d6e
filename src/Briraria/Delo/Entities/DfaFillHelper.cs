/*
 * Loads database result sets into entity objects. DfaDBreader maps each reader column to a slot in
 * the entity's value array and to a conversion code. It is cached on the entity's EAD and reused
 * on later loads after a name check on the first row. DfaFillHelper reads the first result set
 * into the top-level buffer and each later set into child lists named by that set's result name.
 * It attaches those rows to owners through a cached key index or, failing that, a scan of the
 * buffer, and AfterLoad runs on top-level entities only after every set is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;

using Briraria.Delo.Common;

namespace Briraria.Delo.Entities
{
  internal class DfaDBreader
  {
    /// <summary>
    /// Per reader column: the slot in the entity's value array, -2 for a column whose name starts
    /// with DONT_LOAD__, or a negative lookup result for a column with no slot.
    /// </summary>
    int[] fPos;
    /// <summary>
    /// Per reader column: one of the SW_ codes chosen in Prepare, which tells ReadFields how to
    /// convert the raw value.
    /// </summary>
    int[] SW;

    const int SW_ORIG = 0;
    const int SW_INT = 1;
    const int SW_DEC = 2;
    const int SW_INT16 = 3;
    const int SW_INT64 = 4;

    const string DONT_LOAD = "DONT_LOAD__";

    /// <summary>
    /// Decides whether a cached mapping still fits this reader: the column count must match, each
    /// mapped column must have the same name ignoring case, and each -2 column must still start
    /// with DONT_LOAD__. Any mismatch is logged and returns false, so the caller builds a new
    /// mapping.
    /// </summary>
    internal bool CheckNames(DbDataReader rdr, EAD ead)
    {
      if (fPos.Length != rdr.FieldCount)
      {
        return false;
      }

      for (int i = 0; i < rdr.FieldCount; i++)
      {
        var p = fPos[i];
        if (p > -1 && string.Compare(rdr.GetName(i), ead._Names[p], true) != 0
        ||  p == -2 && !rdr.GetName(i).StartsWith(DONT_LOAD, StringComparison.OrdinalIgnoreCase))
        {
          AppTrace.Warn("Перестройка описания колонок {0}. Позиция {1}, колонка \"{2}\"{3}", ead.et.Name, i + 1, rdr.GetName(i), p > -1 ? $" несоответствует \"{ead._Names[p]}\"" : " не начинается с \"DONT_LOAD__\"");
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Prepare must have run for this column layout, since SW and fPos are indexed by column
    /// number.
    /// </summary>
    internal void ReadFields(DbDataReader rdr, IDirectFieldAccess dfa)
    {
      for (int i = 0; i < rdr.FieldCount; i++)
      {
        // Null values are skipped, so the entity slot keeps whatever value the constructor gave
        // it.
        if (!rdr.IsDBNull(i)) //перестраховать базовый случай
        {
          var val = rdr.GetValue(i);
          switch (SW[i])
          {
            // SW_INT16 also ends up as Int32; a bool column read as true becomes 1.
            case SW_INT:
            case SW_INT16:
              val = Convert.ToInt32(val);
              break;

            case SW_INT64:
              val = Convert.ToInt64(val);
              break;

            case SW_DEC:
              val = Convert.ToDecimal(val);
              break;
          }


          var position = fPos[i];
          if (position > -1) //позицию знаю
          {
            dfa.vals[position] = val;
          }
          else if (position != -2)//"DONT_LOAD__"
          {
            AppTrace.Verbose("ReadFields. лишняя колонка результата {0}.{1}", dfa.GetType().Name, rdr.GetName(i));
          }
        }
      }
    }

    /// <summary>
    /// Builds fPos and SW from the reader's column names and types, using the entity's public
    /// properties (matched by name, ignoring case) to pick the target type. The first check that
    /// matches decides, so the order of the checks below matters.
    /// </summary>
    internal void Prepare(DbDataReader rdr, IDirectFieldAccess dfa)
    {
      string eName = dfa.GetType().FullName;

      fPos = new int[rdr.FieldCount]; //[i]-позиция колонки в dfa или -1 
      SW = new int[rdr.FieldCount];   //[i]-код свитча для чтения

      for (int i = 0; i < rdr.FieldCount; i++)
      {
        string fldName = rdr.GetName(i);

        if (fldName.StartsWith(DONT_LOAD, StringComparison.OrdinalIgnoreCase))
        {
          fPos[i] = -2;
          continue;
        }

        int pos = dfa.FindPos(fldName);

        // For an unknown column, null is written through the EntityBase indexer under that name
        // and the lookup is repeated; the second result is stored even if it is still negative.
        if (pos < 0)
        {
          ((EntityBase)dfa)[fldName] = null;
          pos = dfa.FindPos(fldName);
        }

        fPos[i] = pos;

        var fieldType = rdr.GetFieldType(i);
        var pi = dfa.GetType().GetProperties().FirstOrDefault(p => { return string.Compare(p.Name, fldName, true) == 0; });
        var attrType = pi?.PropertyType;

        // Generic property types are reduced to their first type argument, so an int? property
        // counts as int.
        if (attrType != null && attrType.IsGenericType)
        {
          attrType = attrType.GenericTypeArguments[0];
        }

        // Int, long and decimal properties are excluded here so that they reach the explicit
        // conversions below, even when the column type already matches.
        if (attrType == fieldType && attrType != typeof(int) && attrType != typeof(long) && attrType != typeof(decimal))
        {
          SW[i] = SW_ORIG;
          continue;
        }

        // Example: an int? property over a decimal column gets SW_INT, and ReadFields calls
        // Convert.ToInt32 on the value.
        if (attrType == typeof(int))
        {
          SW[i] = SW_INT;
          continue;
        }

        if (attrType == typeof(long))
        {
          SW[i] = SW_INT64;
          continue;
        }

        // Columns prefixed ISL_ or ISN_ are read as Int64 when the property type did not already
        // decide.
        if (
        fldName.StartsWith("ISL_", StringComparison.OrdinalIgnoreCase) ||
        fldName.StartsWith("ISN_", StringComparison.OrdinalIgnoreCase))
        {
          SW[i] = SW_INT64;
          continue;
        }

        if (fieldType == typeof(string) || fieldType == typeof(DateTime) || fieldType == typeof(int) || fieldType == typeof(byte[]))
        {
          SW[i] = SW_ORIG;
          continue;
        }

        // For long, decimal, float and double columns, EntitiesFactory.DecimalIsInt chooses
        // between Int32 and decimal conversion.
        if (fieldType == typeof(long))
        {  // long бывает как целое бывает как decimal.
          if (EntitiesFactory.DecimalIsInt(eName, rdr, i)) SW[i] = SW_INT;
          else SW[i] = SW_DEC;
          continue;
        }

        if (fieldType == typeof(decimal))
        {
          if (EntitiesFactory.DecimalIsInt(eName, rdr, i)) SW[i] = SW_INT;
          else SW[i] = SW_DEC;
          continue;
        }
        if (fieldType == typeof(float) || fieldType == typeof(double))
        {
          if (EntitiesFactory.DecimalIsInt(eName, rdr, i)) SW[i] = SW_INT;
          else SW[i] = SW_DEC;
          continue;
        }

        if (fieldType == typeof(short) || fieldType == typeof(bool))
        {
          SW[i] = SW_INT16;
          continue;
        }

        // Any column type not listed above stops the whole load with an error.
        throw AppTrace.Err("Не поддерживаемый в системе тип данных. {0}, ({1})", fieldType.FullName, eName);
      }
    }
  }

  public class DfaFillHelper
  {
    Type _entityType;
    List<EntityBase> _buffer;
    long _count;

    public long Count { get { return _count; } }

    public DfaFillHelper(List<EntityBase> buffer, Type entityType, string loadCmdId)
    {
      _buffer = buffer;
      _entityType = entityType;
    }

    internal void SetEntityType(Type entityType)
    {
      _entityType = entityType;
    }

    /// <summary>
    /// Needs an empty buffer. The reader must have as many result sets as names has entries, and
    /// AfterLoad runs only once every set has been placed.
    /// </summary>
    public void TakeResult(DbDataReader reader, string[] names)
    {
      if (_buffer.Count > 0)
      {
        throw AppTrace.Err("Попытка загрузить сущности в не пустой буфер.");
      }

      Load(reader, names);
      foreach (var entity in _buffer)
      {
        entity.AfterLoad();
      }
    }

    internal TakeResult TakeResultChild()
    {
      // Child loads take exactly one result name; Single throws otherwise.
      return new TakeResult(
        (reader, resultNames) => { LoadReader(reader, resultNames.Single()); });
    }

    #region debug аксессорные
    public override string ToString()
    {
      var doc = new XmlDocument();
      doc.LoadXml(@"<buffer></buffer>");
      foreach (var ent in _buffer)
        ent.AppendToXmlElement(doc.DocumentElement);
      return doc.OuterXml;
    }
    #endregion

    #region чтение из базы
    void Load(DbDataReader reader, string[] names)
    {
      // The first result set always goes into the top-level buffer, so names[0] is never read; set
      // i (counting from 0) uses names[i] for i ≥ 1.
      LoadReader(reader, string.Empty);

      int i = 0;
      while (reader.NextResult())
      {
        i++;
        // Example: with three names, a fourth result set throws here, and only two sets throw at
        // the check below.
        if (i >= names.Length)
        {
          throw AppTrace.Err("Команда вернула больше наборов данных, чем ожидалось.");
        }
        LoadReader(reader, names[i]);
      }

      if (i < (names.Length - 1))
      {
        throw AppTrace.Err("Команда вернула меньше наборов данных, чем ожидалось.");
      }

      // _count covers rows from all result sets, not only top-level ones.
      if (_count >= UiTrace.WarnQuantityDfaRecords.GetValue())
        UiTrace.Warn("Загрузка сущности '{0}'. Количество записей = {1}.", _entityType.Name, _count);

    }

    List<DfaNdx> ndxs;
    /// <summary>
    /// Returns the key index for a result name, building it over the buffer on first use and
    /// caching it in ndxs. A failed build returns null and is not cached, so the next call tries
    /// again.
    /// </summary>
    private DfaNdx GetNdx(string resultName, DirectFieldAccess pke, int? lev1list = null)
    {
      if (ndxs == null) ndxs = new List<DfaNdx>(2);

      DfaNdx ndx = ndxs.FirstOrDefault(n => { return n.IndexName == resultName; });

      if (ndx != null) return ndx;

      ndx = new DfaNdx() { IndexName = resultName };

      bool builded = false;
      if (lev1list != null) builded = ndx.Build1lev(_buffer, pke, lev1list.Value);
      else if (pke.IsComposite) builded = ndx.BuildComposite(_buffer, pke);
      else builded = ndx.Build(_buffer, pke);

      if (!builded) return null;

      ndxs.Add(ndx);

      return ndx;
    }

    private static string[] PATH_SEPARATOR = new string[] { "__" };
    private void LoadReader(DbDataReader reader, string name)
    {
      // Example: "order__line" becomes ["ORDER","LINE"]; the entity type comes from the last
      // segment and the two segments select the grandchild case.
      var pathNames = name.ToUpper().Split(PATH_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
      Type eType = (name == string.Empty) ? _entityType : EntitiesFactory.GetEntityType(pathNames[pathNames.Length - 1]);

      string lev1Attr = null;
      string lev2Attr = null;
      IList lev3Ilist = null;
      DfaNdx lev1ndx = null;
      DirectFieldAccess pke = null;
      int pa = -1;

      var ead = EAD.GetEAD(eType);
      var fieldReader = ead.Reader;
      bool firstRec = fieldReader != null;

      long warnQuant = UiTrace.WarnQuantityDfaRecords.GetValue();

      switch (pathNames.Length)
      {
        // Top-level rows are added straight to the buffer.
        case 0: //полная сущность
          //недостаток. список атрибутов заново;
          lev3Ilist = _buffer;
          break;
        case 1: //child
          lev2Attr = EntitiesFactory.GetEntityListPropName(pathNames[0]);

          // With exactly one parent there is nothing to look up, so rows go straight into its
          // child list.
          if (_buffer.Count == 1)
          {
            lev3Ilist = (IList)_buffer[0][lev2Attr];
          }
          else
          {
            // With several parents, an index over the parents keyed by the relation's first source
            // column maps each row's foreign key to its owner; pa is the list property's slot on
            // the parent.
            EAD ced = EAD.GetEAD(_entityType);
            pa = ced.FindPos(lev2Attr);
            var poc = EntitiesFactory.Relation(EntitiesFactory.GetEntityName(ced.et), lev2Attr);
            if (poc != null)
            {
              pke = DirectFieldAccess.ForeignKey(ead, poc);
              DirectFieldAccess ndxPke = DirectFieldAccess.FromRel(ced, poc);
              lev1ndx = GetNdx(poc.JoinConditions[0].SourceColumn.Name, ndxPke);
            }
          }
          break;

        case 2:
          {
          // Grandchild rows: lev1Attr is the list on the top-level entity that holds the
          // intermediate owners, and lev2Attr is the list on those owners. The index is built over
          // the intermediate level through ndxPos, and its name is prefixed with the first path
          // segment so it does not collide with a child-level index.
          lev1Attr = EntitiesFactory.GetEntityListPropName(pathNames[0]);
            lev2Attr = EntitiesFactory.GetEntityListPropName(pathNames[1]);

          EAD ced = EAD.GetEAD(EntitiesFactory.GetEntityType(pathNames[0]));
            pa = ced.FindPos(lev2Attr);
            var poc = EntitiesFactory.Relation(pathNames[0], lev2Attr);
            if (poc != null)
            {
              pke = DirectFieldAccess.ForeignKey(ead, poc);
              DirectFieldAccess ndxPke = DirectFieldAccess.FromRel(ced, poc);
            int ndxPos = EAD.GetEAD(_entityType).FindPos(lev1Attr);
              lev1ndx = GetNdx(pathNames[0] + poc.JoinConditions[0].SourceColumn.Name, ndxPke, ndxPos);
            }
            break;
          }
      }


      // Any row that matches no placement branch below is still counted but is not attached
      // anywhere.
      while (reader.Read())
      {
        _count++;
        //чтение в поля
        if (_count == warnQuant)
          UiTrace.Warn("При загрузке сущности '{0}' количество записей не менее = {1}.", _entityType.Name, _count);

        var dfa = (IDirectFieldAccess)ead.Ctor();

        // The cached mapping is checked against the reader only on the first row. If the check
        // fails, a new mapping is prepared from that row's reader and published on the EAD, so
        // later loads of this entity type reuse it.
        if (firstRec)
        {
          if (!fieldReader.CheckNames(reader, ead)) fieldReader = null;
        }
        firstRec = false;

        if (fieldReader == null)
        {
          fieldReader = new DfaDBreader();
          fieldReader.Prepare(reader, dfa);
          ead = EAD.GetEAD(eType);
          Interlocked.Exchange(ref ead.Reader, fieldReader);
        }


        fieldReader.ReadFields(reader, dfa);

        // проставляем EntityState в unchgd
        ((EntityBase)dfa)._State = EntityStateEnum.Unchanged;
        AppTrace.Verbose("Загружена сущность: {0}", new TraceEnumerator(((EntityBase)dfa).GetEnumerator()));

        if (lev3Ilist != null)
        {
          lev3Ilist.Add(dfa);
        }
        else if (lev1ndx != null)
        {
          // The owner key is read from the row's own foreign-key slot, or composed from several
          // slots for a composite key. A row whose owner is missing from the index is logged and
          // dropped.
          object ownerKey = pke.IsComposite ? pke.Key(dfa) : dfa.vals[pke.pos1];
          IDirectFieldAccess owner;

          if (!lev1ndx._ndx.TryGetValue(ownerKey, out owner))
          {
            AppTrace.Warn("не найдена родительская сущность для {0} {1}", name, ownerKey);
          }
          else
          {
            ((IList)owner.vals[pa]).Add(dfa);    
          }

        }
        else // ищем владельца
        {
          // Fallback when no index exists: a linear search of the buffer for each row.
          EntityBase child = (EntityBase)dfa;
          EntityBase owner = FindOwner(child, lev1Attr);

          if (owner != null)
          {
            IList ilist = owner[lev2Attr] as IList;

            if (ilist != null)
            {
              ilist.Add(child);
            }
          }
        }

      }
    }

    /// <summary>
    /// Finds the entity whose reference matches the child's OwnerRef: among top-level entities when
    /// lev1AttrName is null, otherwise inside each top-level entity's lev1AttrName list. Returns
    /// the first match, or logs and returns null when there is none.
    /// </summary>
    internal EntityBase FindOwner(EntityBase dfa, string lev1AttrName)
    {
      EntityBase child = dfa;
      EntityBaseRef ownerRef = child.OwnerRef;
      for (int j = 0; j < _buffer.Count; j++)
      {
        EntityBase parent = _buffer[j];
        if (lev1AttrName == null)
        {
          if (ownerRef.SameAs(parent))
          {
            return parent;
          }
        }
        else
        {
          foreach (var p in (IList)parent[lev1AttrName])
          {
            EntityBase pi = p as EntityBase;

            if (ownerRef.SameAs(pi))
            {
              return pi;
            }
          }
        }

      }
      AppTrace.Warn("не загружена сущность {0}", ownerRef);
      return null;
    }
    #endregion чтение из базы

  }

}
