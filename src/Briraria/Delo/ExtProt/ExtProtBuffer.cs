/*
 * Collects protocol records about entity changes through a chain of registered builders shared by
 * all buffers. Builders are called in registration order: Fill lets each one add records for the
 * whole change set, and Add stops at the first one that returns a record. NeedProtRender takes the
 * first non-null answer. Write hands the collected records to a writer and clears the list.
 * Failures while filling, adding or writing are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Abstractions.ExtProt;

namespace Briraria.Delo.ExtProt
{
  /// <summary> Буфер из ExtProtInfo
  /// </summary>
  public class ExtProtBuffer : List<ExtProtInfo>
  {
    public Changes Changes { get; set; }
    //instance

    public Dictionary<EntityBaseRef, string> ObjDesc = new Dictionary<EntityBaseRef, string>();
    /// <summary>
    /// Parent descriptions keyed by entity reference, read by ParentDescribe before falling back to
    /// the decorator.
    /// </summary>
    public Dictionary<EntityBaseRef, string> ParentDesc = new Dictionary<EntityBaseRef, string>();
    public Dictionary<ExtProtInfo, EntityBase> EntityForItem = new Dictionary<ExtProtInfo, EntityBase>();

    /// <summary>
    /// A cached description is returned if present; otherwise the decorator's result is returned
    /// without being stored.
    /// </summary>
    public string Describe<T>(T ent, Func<T, ExtProtBuffer, string> decor) where T : EntityBase
    {
      string desc;
      return ObjDesc.TryGetValue(ent.Ref, out desc) ? desc : decor(ent, this);
    }

    public string ParentDescribe<T>(T ent, Func<T, ExtProtBuffer, string> decor) where T : EntityBase
    {
      string desc;
      return ParentDesc.TryGetValue(ent.Ref, out desc) ? desc : decor(ent, this);
    }

    /// <summary> Заполняем описания сущностей по переданным изменениям
    /// </summary>
    public void Fill()
    {
      try
      {
        // Every registered builder gets a turn; an exception from one skips all builders after it.
        for (var builder = Builder; builder != null; builder = builder.Next)
        {
          builder.AddProtInfo(this);
        }
      }
      catch (Exception ex)
      {
        AppTrace.Err("fill ExtProt {0}", ex);
      }
    }

    public static ExtProtOperation Oper(EntityBase entity)
    {
      switch (entity._State)
      {
        case EntityStateEnum.Added:
        {
          return ExtProtOperation.Add;
        }
        case EntityStateEnum.Modified:
        {
          return ExtProtOperation.Edit;
        }
        case EntityStateEnum.Deleted:
        {
          return ExtProtOperation.Delete;
        }
        // Any state other than Added, Modified or Deleted is reported as an edit.
        default:
        {
          return ExtProtOperation.Edit;
        }
      }
    }

    public void Add(EntityBase entity, ExtProtOperation oper, string operComment)
    {
      try
      {
        for (var builder = Builder; builder != null; builder = builder.Next)
        {
          var info = builder.AddProtInfo(this, entity, oper);
          // A non-null record means this builder handled the entity, so later builders are not
          // asked.
          if (info != null)
          {
            break;
          }
        }
      }
      catch (Exception ex)
      {
        AppTrace.Err("fill ExtProt {0}", ex);
      }
    }

    public bool NeedProtRender(EntityBase entity)
    {
      for (var builder = Builder; builder != null; builder = builder.Next)
      {
        var ret = builder.NeedProtRender(entity);
        if (ret != null) return ret.Value;
      }

      // When no builder answers, no rendering is needed.
      return false;
    }

    // static
    public static void Register(ExtProtInfoBuilder builder)
    {
      // Appends to the end of the static chain, so builders registered earlier are asked first.
      if (Builder == null)
      {
        Builder = builder;
      }
      else
      {
        var p = Builder;
        for (; p.Next != null; p = p.Next);
        p.Next = builder;
      }

    }

    private static ExtProtInfoBuilder Builder;

    /// <summary> Записать буфер
    /// </summary>
    public void Write(IExtProtWrite epw, Exception ex)
    {
      try
      {
        // The writer gets a snapshot array; a non-null exception marks the batch failed and
        // carries its message.
        if (ex != null)
        {                                            
          epw.WriteBuf(ToArray(), OperResult.Fail, ex.Message);
        }
        else
        {
          epw.WriteBuf(ToArray(), OperResult.Success, null);
        }
        // Clear runs only after WriteBuf returns, so a failed write leaves the records in the
        // buffer.
        Clear();
      }
      catch (Exception exa)
      {
        AppTrace.Err("write ExtProt {0}", exa);
      }
    }
  }

  /// <summary> Базовый класс для генераторов (билдеров) буфера ExtProtInfoBuffer
  /// </summary>
  public class ExtProtInfoBuilder
  {
    /// <summary>
    /// Link to the next builder in the static chain kept by ExtProtBuffer.
    /// </summary>
    internal ExtProtInfoBuilder Next;

    /// <summary> Добавить описание сущности в колекцию
    /// </summary>
    /// <param name="buffer">колекция изменений</param>
    public virtual ExtProtInfo AddProtInfo(ExtProtBuffer buffer, EntityBase entity, ExtProtOperation oper)
    {
      // Null means this builder does not handle the entity, so the next one is tried.
      return null;
    }

    /// <summary> Добавить описания изменённых сущностей в колекцию
    /// </summary>
    /// <param name="buffer">колекция изменений</param>
    public virtual void AddProtInfo(ExtProtBuffer buffer)
    {

    }

    /// <summary>
    /// Prefers the proposed version of the entity from the change set; falls back to the stored
    /// entity when changes is null or holds no match.
    /// </summary>
    public static T GetHead<T>(Changes changes, EntityLongRef<T> refa) where T : EntityBase
    {
      if (changes != null)
      {
        var e = changes.Proposed.OfType<T>().FirstOrDefault(e => { return refa.SameAs(e); });
        if (e != null) return e;
      }         
      return refa.Entity;
    }

    /// <summary>
    /// Searches the children of every proposed entity, nested children included when recursive is
    /// set, before falling back to the stored entity.
    /// </summary>
    public static T GetChild<T>(Changes changes, EntityLongRef<T> refa, bool recursive) where T : EntityBase
    {
      if (changes != null)
      {
        var e = changes.Proposed.OfType<EntityBase>().SelectMany<EntityBase, T>(e => e.Children<T>(recursive))
          .FirstOrDefault(e => { return refa.SameAs(e); });
        if (e != null) return e;
      }      
      return refa.Entity;
    }

    /// <summary> Получить "фиксированный" ISN
    /// </summary>
    public long FixIsn(long tempIsn, ExtProtBuffer buffer)
    {
      // Positive ISNs are returned unchanged. A non-positive one is mapped through the change
      // set's SequenceMap, or returned as is when there is no change set.
      if (tempIsn > 0) return tempIsn;
      if (buffer.Changes == null) return tempIsn;     
      
      return buffer.Changes.SequenceMap.GetFixed(tempIsn);
    }

    public virtual bool? NeedProtRender(EntityBase entity)
    {
      return null;
    }

  }
}
