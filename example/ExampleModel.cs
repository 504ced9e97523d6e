using Briraria.Delo.Common;

namespace Briraria.Delo.Example;

// The example's entity model (tables EXM_DOC and EXM_DOC_ITEM of db/pgs/schema.sql, dictionary
// entities.xml): a document with a key from a sequence and its list of items. Entity names are the
// class names without "_Entity"; field positions follow the order of the properties.

/// <summary>
/// Документ примера: ключ ISN_DOC из последовательности exm_doc_seq, пункты в EXM_DOC_ITEM_List.
/// </summary>
public class EXM_DOC_Entity : EntityBase
{
    public override EntityBaseRef Ref => new EXM_DOC_Ref(ISN_DOC);

    public long ISN_DOC { get => Convert.ToInt64(_values[NextFldNum + 0]); set => SetVal(NextFldNum + 0, value); }

    public string NAME { get => (string)_values[NextFldNum + 1]; set => SetVal(NextFldNum + 1, value); }

    public DateTime? DOC_DATE { get => (DateTime?)_values[NextFldNum + 2]; set => SetVal(NextFldNum + 2, value); }

    public List<EXM_DOC_ITEM_Entity> EXM_DOC_ITEM_List => (List<EXM_DOC_ITEM_Entity>)_values[NextFldNum + 3];
}

[Serializable]
public class EXM_DOC_Ref : EntityLongRef<EXM_DOC_Entity>
{
    public EXM_DOC_Ref(long isnDoc) : base(isnDoc)
    {
    }
}

/// <summary>
/// Пункт документа: ключ ISN_ITEM из exm_doc_item_seq, владелец по ISN_DOC.
/// </summary>
public class EXM_DOC_ITEM_Entity : EntityBase
{
    public override EntityBaseRef Ref => new EXM_DOC_ITEM_Ref(ISN_ITEM);

    public override EntityBaseRef OwnerRef => new EXM_DOC_Ref(ISN_DOC);

    public long ISN_ITEM { get => Convert.ToInt64(_values[NextFldNum + 0]); set => SetVal(NextFldNum + 0, value); }

    public long ISN_DOC { get => Convert.ToInt64(_values[NextFldNum + 1]); set => SetVal(NextFldNum + 1, value); }

    public int? ORDERNUM { get => (int?)_values[NextFldNum + 2]; set => SetVal(NextFldNum + 2, value); }

    public string NOTE { get => (string)_values[NextFldNum + 3]; set => SetVal(NextFldNum + 3, value); }
}

[Serializable]
public class EXM_DOC_ITEM_Ref : EntityLongRef<EXM_DOC_ITEM_Entity>
{
    public EXM_DOC_ITEM_Ref(long isnItem) : base(isnItem)
    {
    }
}

/// <summary>
/// Сохранение документа: name required; a new document without a key and its new items get
/// temporary keys (replaced by sequence values on save), items get the owner's key, and items
/// without a number are numbered after the last one.
/// </summary>
public class EXM_DOC_TRIT : EntityTRIT
{
    public EXM_DOC_TRIT(EntityBase entity, EntityBase original) : base(entity, original)
    {
    }

    public override void BeforeSave()
    {
        var doc = (EXM_DOC_Entity)Entity;
        if (doc._State == EntityStateEnum.Deleted)
            return;
        ValidateValueRequired(doc.NAME, "Наименование", null);
        if (doc._State == EntityStateEnum.Added && doc.ISN_DOC == 0)
            doc.ISN_DOC = GetSeq();
        foreach (var item in doc.EXM_DOC_ITEM_List)
            ValidateChildKeys(doc, item, "Пункты", nameof(EXM_DOC_ITEM_Entity.ISN_ITEM), nameof(EXM_DOC_ITEM_Entity.ISN_DOC));
        AdjustOrdernumNull(doc.EXM_DOC_ITEM_List, nameof(EXM_DOC_ITEM_Entity.ORDERNUM));
    }
}
