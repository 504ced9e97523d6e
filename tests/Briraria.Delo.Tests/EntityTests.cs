/*
 * Exercises the example EXM_DOC model from end to end inside TestHost sessions. It covers batch
 * loading by reference with child item lists, the per-request and shared entity caches, and saving
 * through Changes with temporary keys that the save replaces with sequence values. The helpers
 * build documents in the Added state with a temporary key taken from the Changes, attach items as
 * children, and read results back with LoadOptions.Reload so that assertions see the database
 * rather than a cache. The static constructor registers two protocol builders once for the class.
 * Tests then plug in a protocol writer, a post-change action or save rules to observe what Save
 * does and in what order, including commit, rollback and a save the database refuses.
 */
using Briraria.Delo.Abstractions.ExtProt;
using Briraria.Delo.Common;
using Briraria.Delo.Example;
using Briraria.Delo.ExtProt;
using Briraria.Delo.Platform.Abstractions;
using System.Xml.Serialization;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// The example's model (EXM_DOC with its EXM_DOC_ITEM list) loaded by reference and saved through Changes.
/// </summary>
public class EntityTests
{
    /// <summary>
    /// Counts the invalidations that InvalidateCachingServices reaches (registered in TestHost).
    /// </summary>
    public sealed class CountingInvalidator : IGlobalDeloCacheInvalidator
    {
        /// <summary>
        /// Adds are locked, and so is the clear in the test that reads the list, because one static
        /// instance collects invalidations from every test's saves.
        /// </summary>
        public readonly List<string> Reasons = new();

        public Task InvalidateAsync(string reason)
        {
            lock (Reasons)
                Reasons.Add(reason);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A single static instance, so the registration and the assertions see the same list; any test
    /// that reads it clears it first.
    /// </summary>
    public static readonly CountingInvalidator Invalidations = new();

    sealed class DocProt : ExtProtInfo
    {
        public long Isn;
        public ExtProtOperation Oper;
    }

    /// <summary>
    /// The caller's protocol builder: one record per saved document, with its key after the save.
    /// </summary>
    sealed class DocProtBuilder : ExtProtInfoBuilder
    {
        public override void AddProtInfo(ExtProtBuffer buffer)
        {
            // Only EXM_DOC_Entity entries in Proposed get a record, so the items saved with a
            // document add none. That is why the protocol test expects exactly one record for a
            // document that has one item.
            foreach (var doc in buffer.Changes.Proposed.OfType<EXM_DOC_Entity>())
                buffer.Add(new DocProt { Isn = FixIsn(doc.ISN_DOC, buffer), Oper = ExtProtBuffer.Oper(doc) });
        }
    }

    sealed class ProtWriter : IExtProtWrite
    {
        public readonly List<(ExtProtInfo[] Buf, OperResult Result)> Written = new();

        /// <summary>
        /// The comment argument is dropped; each call stores its buffer and result so a test can
        /// count the writes.
        /// </summary>
        public void WriteBuf(ExtProtInfo[] buf, OperResult result, string comment) => Written.Add((buf, result));
    }

    /// <summary>
    /// A later builder that asks for documents to be rendered; DocProtBuilder has no opinion.
    /// </summary>
    sealed class RenderBuilder : ExtProtInfoBuilder
    {
        /// <summary>
        /// Returns true for documents and false for any other entity; the protocol test expects
        /// true for a saved document.
        /// </summary>
        public override bool? NeedProtRender(EntityBase entity) => entity is EXM_DOC_Entity;
    }

    static EntityTests()
    {
        // Runs once, before the class is first used, and the builders stay registered for every
        // later save in the process.
        ExtProtBuffer.Register(new DocProtBuilder());
        ExtProtBuffer.Register(new RenderBuilder());
    }

    /// <summary>
    /// A caller's TRIT helper that numbers items through the base class.
    /// </summary>
    sealed class ItemsTrit : EntityTRIT
    {
        /// <summary>
        /// The class is never instantiated; the constructor exists only to satisfy the base so that
        /// the static Number1 can call the inherited AdjustOrdernum1.
        /// </summary>
        ItemsTrit() : base(null, null)
        {
        }

        public static void Number1(List<EXM_DOC_ITEM_Entity> items) => AdjustOrdernum1(items, nameof(EXM_DOC_ITEM_Entity.ORDERNUM));
    }

    public class XmlHolder
    {
        public XmlAnyElement Data;
    }

    /// <summary>
    /// Records whether the document's temporary key is already replaced when the rule saves.
    /// </summary>
    class LogRule : SaveRule
    {
        public List<string> Log;
        public long TempIsn;

        /// <summary>
        /// LogRule has no prefix and LateRule logs "Z". Each entry records whether SequenceMap
        /// already maps the document's temporary key to a non-null fixed key when this rule's Save
        /// runs.
        /// </summary>
        public override void Save() =>
            Log.Add(OrderKey + (TIL.SequenceMap.TryGetFixed(TempIsn, out var isn) && isn != null ? ":fixed" : ":temp"));
    }

    class LateRule : LogRule
    {
        public override string OrderKey => "Z";
    }

    static EXM_DOC_Entity NewDoc(Changes changes, string name, params string[] notes)
    {
        var doc = EntityUpdateHelper.CreateEmpty<EXM_DOC_Entity>();
        // The Added state and a temporary key from this Changes are what make the save insert the
        // document and later map its key through SequenceMap.
        doc._State = EntityStateEnum.Added;
        doc.ISN_DOC = changes.CreateTempISN();
        doc.NAME = name;
        foreach (var note in notes)
            AddItem(doc, note);
        // Put comes after the items are appended, so the items go into the save together with
        // their owner.
        changes.Put(doc);
        return doc;
    }

    static void AddItem(EXM_DOC_Entity doc, string note)
    {
        // Items get no key, owner key or ORDERNUM here; the save-order test shows that the save
        // fills in all three.
        var item = EntityUpdateHelper.AppendChild<EXM_DOC_ITEM_Entity>(doc);
        item._State = EntityStateEnum.Added;
        item.NOTE = note;
    }

    /// <summary>
    /// Saves a new document with items in the current session and returns its key.
    /// </summary>
    static long SaveNewDoc(string name, params string[] notes)
    {
        var changes = new Changes();
        var doc = NewDoc(changes, name, notes);
        changes.Save();
        // Translates the temporary key into the sequence key the save assigned, which is the key
        // the database row has.
        return changes.SequenceMap.GetFixed(doc.ISN_DOC);
    }

    /// <summary>
    /// Reload reads around the caches, and the result is null once the row has been deleted.
    /// </summary>
    static EXM_DOC_Entity FromDb(long isn) => EntityHelper.Load<EXM_DOC_Entity>(new EXM_DOC_Ref(isn), LoadOptions.Reload);

    [Fact]
    public void Load_SeveralRefsInOneBatchWithChildren_ThenFromCaches()
    {
        EXM_DOC_Entity shared;
        using (TestHost.Session())
        {
            // Documents 1 and 2 must already exist in the test database with these items. They
            // come back in the order the refs were given (2, then 1), not in key order.
            var docs = EntityHelper.Load<EXM_DOC_Entity>(new EntityBaseRef[] { new EXM_DOC_Ref(2), new EXM_DOC_Ref(1) }).ToList();
            Assert.Equal(new long[] { 2, 1 }, docs.Select(d => d.ISN_DOC));
            Assert.Equal(new[] { "Send" }, docs[0].EXM_DOC_ITEM_List.Select(i => i.NOTE));
            Assert.Equal(new[] { "Draft", "Sign" }, docs[1].EXM_DOC_ITEM_List.Select(i => i.NOTE));

            // A second Load in the same request returns the same instance. LoadForEdit returns a
            // separate copy that SameAs still finds equal by value.
            Assert.Same(docs[1], EntityHelper.Load<EXM_DOC_Entity>(new EXM_DOC_Ref(1)));
            var forEdit = EntityHelper.LoadForEdit<EXM_DOC_Entity>(new EXM_DOC_Ref(1));
            Assert.NotSame(docs[1], forEdit);
            Assert.True(forEdit.SameAs(docs[1]));
            // The reference is kept beyond the session so the next request can compare instances.
            shared = docs[0];
        }
        // EXM_DOC has a cache rule, so another request gets the same instance from the shared cache.
        using (TestHost.Session())
            Assert.Same(shared, EntityHelper.Load<EXM_DOC_Entity>(new EXM_DOC_Ref(2)));
    }

    [Fact]
    public void SharedCache_SkipsReadNearChange_KeepsLaterRead()
    {
        long isn;
        // The document is saved in its own request, so both loads below run in new requests
        // shortly after the change.
        using (TestHost.Session())
            isn = SaveNewDoc("Cached later");
        static EXM_DOC_Entity LoadInNewRequest(long isn)
        {
            using (TestHost.Session())
                return EntityHelper.Load<EXM_DOC_Entity>(new EXM_DOC_Ref(isn));
        }
        // a read within ExpirationSeconds of the change stays out of the shared cache
        Assert.NotSame(LoadInNewRequest(isn), LoadInNewRequest(isn));

        // Sleeps just past the expiration window so the next read may enter the shared cache; the
        // extra half second absorbs timing slack.
        Thread.Sleep(TimeSpan.FromSeconds(Briraria.Delo.Entities.EntitiesCache.EntitiesCachePrevent.ExpirationSeconds + 0.5));
        var later = LoadInNewRequest(isn);
        Assert.Same(later, LoadInNewRequest(isn));
    }

    [Fact]
    public void Put_NewDocWithTwoItems_SavedWithSequenceKeys_TritAndRulesInOrder()
    {
        using var session = TestHost.Session();
        var changes = new Changes();
        var doc = NewDoc(changes, "New order", "first", "second");
        var log = new List<string>();
        // The rules are put in reverse of their log order, which shows that Save runs them by
        // OrderKey and not in the order they were put.
        changes.Put(new LateRule { Log = log, TempIsn = doc.ISN_DOC });
        changes.Put(new LogRule { Log = log, TempIsn = doc.ISN_DOC });
        changes.Save();

        // The rule ordered before the document's TRIT ("S" + ref) sees the temporary key, the one after it the real one.
        Assert.Equal(new[] { ":temp", "Z:fixed" }, log);
        var isn = changes.SequenceMap.GetFixed(doc.ISN_DOC);
        Assert.True(isn > 0);
        var saved = FromDb(isn);
        Assert.Equal("New order", saved.NAME);
        // The TRIT gave the items their keys, the owner's key and their numbers.
        Assert.Equal(new[] { (1, "first"), (2, "second") }, saved.EXM_DOC_ITEM_List.Select(i => (i.ORDERNUM.Value, i.NOTE)));
        // Every item carries a real key and its owner's sequence key, not the temporary one it was
        // created under.
        Assert.All(saved.EXM_DOC_ITEM_List, i => Assert.True(i.ISN_ITEM > 0 && i.ISN_DOC == isn));
    }

    [Fact]
    public void StartEdit_SaveWritesField_RemovedIsNotSaved_DeletedGoes()
    {
        using var session = TestHost.Session();
        var isn = SaveNewDoc("Draft", "a", "b");
        var refa = new EXM_DOC_Ref(isn);

        var changes = new Changes();
        // The predicate accepts any original, so the edit always starts.
        var edit = changes.StartEdit<EXM_DOC_Entity>(refa, original => true);
        edit.NAME = "Signed";
        // Removes the first item by its own key; the reload then shows that only "b" remains.
        EntityUpdateHelper.DeleteChildren(edit, new EXM_DOC_ITEM_Ref(edit.EXM_DOC_ITEM_List[0].ISN_ITEM));
        changes.Save();
        var saved = FromDb(isn);
        Assert.Equal("Signed", saved.NAME);
        Assert.Equal(new[] { "b" }, saved.EXM_DOC_ITEM_List.Select(i => i.NOTE));

        changes = new Changes();
        changes.StartEdit<EXM_DOC_Entity>(refa, original => true).NAME = "Not saved";
        // Taking the merged edit back out of the Changes means this Save writes nothing, and the
        // name stays "Signed".
        changes.Remove(changes.GetMerged<EXM_DOC_Entity>(refa));
        changes.Save();
        Assert.Equal("Signed", FromDb(isn).NAME);

        // The same Changes is reused after the Remove. Marking the edit Deleted makes Save delete
        // the row, so Reload returns null.
        changes.StartEdit<EXM_DOC_Entity>(refa, original => true)._State = EntityStateEnum.Deleted;
        changes.Save();
        Assert.Null(FromDb(isn));
    }

    [Fact]
    public void PostChangeActions_RunAfterCommit_HeldByOuterTransaction()
    {
        // The handler reads the changed documents back, as a caller's action would.
        var calls = new List<(bool InTran, string[] Names)>();
        // The handler records whether a transaction is open and reloads each changed document's
        // name. The finally block registers an empty handler under the same key.
        PostChangeActions.Register(nameof(EntityTests), (context, refs) => calls.Add((context.Head.InDbTran,
            refs.OfType<EXM_DOC_Ref>().Select(r => EntityHelper.Load<EXM_DOC_Entity>(r, LoadOptions.Reload)?.NAME).ToArray())));
        try
        {
            using var session = TestHost.Session();
            var head = TestHost.Head;

            SaveNewDoc("Post", "a");
            Assert.Contains(calls, c => c.Names.Contains("Post"));
            // Without an outer transaction the actions run after the save's own commit, so none of
            // them sees an open transaction.
            Assert.All(calls, c => Assert.False(c.InTran));

            calls.Clear();
            head.BeginDbTran();
            SaveNewDoc("Post committed");
            // While the caller's transaction is open the actions are held back, and they run only
            // when Commit succeeds.
            Assert.Empty(calls);
            head.Commit();
            Assert.Contains(calls, c => c.Names.Contains("Post committed"));

            calls.Clear();
            head.BeginDbTran();
            var isn = SaveNewDoc("Post rolled back");
            head.Rollback();
            // A rollback discards the held actions together with the inserted row.
            Assert.Empty(calls);
            Assert.Null(FromDb(isn));
        }
        finally
        {
            PostChangeActions.Register(nameof(EntityTests), (context, refs) => { });
        }
    }

    [Fact]
    public void Save_WritesExtProtAndReachesCacheInvalidators()
    {
        using var session = TestHost.Session();
        var writer = new ProtWriter();
        // Routes this session's protocol output to the recording writer.
        WorkContext.Current.ExtProt = writer;
        // A marker entry in the per-request cache; the assertions below expect the save to clear
        // it.
        WorkContext.Current.Cache["EntityTests"] = "kept until a save";
        lock (Invalidations.Reasons)
            Invalidations.Reasons.Clear();

        var isn = SaveNewDoc("Protocol", "a");

        // One save produces exactly one WriteBuf call, here with Success and a single record
        // carrying the document's sequence key.
        var (buf, result) = Assert.Single(writer.Written);
        Assert.Equal(OperResult.Success, result);
        var prot = Assert.IsType<DocProt>(Assert.Single(buf));
        Assert.Equal((isn, ExtProtOperation.Add), (prot.Isn, prot.Oper));
        Assert.Contains("EXM_DOC", Invalidations.Reasons);
        Assert.Null(WorkContext.Current.Cache["EntityTests"]);
        // The answer comes from RenderBuilder, which is registered after DocProtBuilder.
        Assert.True(new ExtProtBuffer().NeedProtRender(FromDb(isn)));
    }

    [Fact]
    public void Save_RefusedByDatabase_RollsBackEveryItemAndKeepsCache()
    {
        using var session = TestHost.Session();
        var isn = SaveNewDoc("Kept", "one");
        var refa = new EXM_DOC_Ref(isn);
        var cached = EntityHelper.Load<EXM_DOC_Entity>(refa);

        var changes = new Changes();
        var edit = changes.StartEdit<EXM_DOC_Entity>(refa, original => true);
        edit.NAME = "Lost";
        AddItem(edit, "two");
        AddItem(edit, new string('x', 300)); // longer than exm_doc_item.note
        // The database rejects the over-long note, and Save rethrows the PostgresException.
        Assert.ThrowsAny<Npgsql.PostgresException>(() => changes.Save());

        // The failed save leaves no transaction open on the head.
        Assert.False(TestHost.Head.InDbTran);
        // The cached instance still shows the old name and one item because the edit was made on a
        // separate copy.
        Assert.Equal(("Kept", 1), (cached.NAME, cached.EXM_DOC_ITEM_List.Count));
        var loaded = EntityHelper.Load<EXM_DOC_Entity>(refa);
        Assert.Equal(("Kept", 1), (loaded.NAME, loaded.EXM_DOC_ITEM_List.Count));
        var saved = FromDb(isn);
        Assert.Equal("Kept", saved.NAME);
        Assert.Equal(new[] { "one" }, saved.EXM_DOC_ITEM_List.Select(i => i.NOTE));
    }

    [Fact]
    public void KeepPutOrder_MoveBefore_KeptOriginals_TempKeys()
    {
        using var session = TestHost.Session();
        // KeepPutOrder keeps Proposed in the order of the Put calls, which MoveBefore then
        // rearranges.
        var changes = new Changes { KeepPutOrder = true, KeepOriginals = true };
        // The Changes holds no original for a key it has never seen.
        Assert.Null(changes.Original<EXM_DOC_Entity>(new EXM_DOC_Ref(-1)));
        changes.SequenceMap.Register(-10001L);
        var docs = new[] { "a", "b", "c", "d" }.Select(name => NewDoc(changes, name)).ToArray();

        // Moves document d before c, so c is now last.
        changes.MoveBefore(docs[3], docs[2]);
        Assert.Equal(new[] { "a", "b", "d", "c" }, changes.Proposed.Cast<EXM_DOC_Entity>().Select(d => d.NAME));
        changes.Save();
        // an int-typed temporary key finds its fixed value too
        Assert.True(changes.SequenceMap.TryGetFixed((int)docs[3].ISN_DOC, out var isn));
        // After the save, Reload by the fixed key finds the row that was inserted for "d".
        Assert.Equal("d", FromDb((long)isn).NAME);
    }

    [Fact]
    public void Clone_HasOwnDirtyFields_SameAsComparesValues_IntOrderNumbers()
    {
        using var session = TestHost.Session();
        var doc = NewDoc(new Changes(), "Clone", "a", "b", "c");
        var clone = (EXM_DOC_Entity)doc.Clone();
        clone.DOC_DATE = new DateTime(2024, 5, 1);
        // The clone keeps its own dirty flags, so setting a field on it leaves the original's
        // flags clean.
        Assert.False(doc.IsDirty(nameof(EXM_DOC_Entity.DOC_DATE)));
        clone.DOC_DATE = null;
        // SameAs compares field values, so the clone matches again once DOC_DATE is back to null.
        Assert.True(clone.SameAs(doc));

        var items = doc.EXM_DOC_ITEM_List;
        (items[0].ORDERNUM, items[1].ORDERNUM, items[2].ORDERNUM) = (3, 2, 2);
        // Starting from ORDERNUM values 3,2,2, this call yields 3,1,2.
        ItemsTrit.Number1(items);
        Assert.Equal(new int?[] { 3, 1, 2 }, items.Select(i => i.ORDERNUM));
        // Starting from 1,1,2, the second call yields 1,2,2. The result depends on the existing
        // numbers rather than being a plain 1..n renumbering.
        items[0].ORDERNUM = 1;
        ItemsTrit.Number1(items);
        Assert.Equal(new int?[] { 1, 2, 2 }, items.Select(i => i.ORDERNUM));
    }

    [Fact]
    public void XmlAnyElement_RoundTripKeepsValue()
    {
        var serializer = new XmlSerializer(typeof(XmlHolder));
        var text = new StringWriter();
        // The XmlSerializer round trip goes through text and back into a new XmlHolder.
        serializer.Serialize(text, new XmlHolder { Data = new XmlAnyElement { Value = "<a>1</a>" } });
        var back = (XmlHolder)serializer.Deserialize(new StringReader(text.ToString()));
        Assert.Equal("<a>1</a>", back.Data.Value);
    }
}
