using Briraria.Delo.Common;

namespace Briraria.Delo.Example;

public static partial class ExampleJobs
{
    /// <summary>
    /// Loads the document with the given key, gives it a new name, saves it and prints it loaded again.
    /// </summary>
    public static void EditEntity(long isnDoc, string name)
    {
        var refa = new EXM_DOC_Ref(isnDoc);
        var doc = EntityHelper.Load<EXM_DOC_Entity>(refa);
        if (doc == null)
        {
            Console.WriteLine($"{refa} not found");
            return;
        }
        PrintDoc("loaded", doc);

        var changes = new Changes();
        var edit = changes.StartEdit<EXM_DOC_Entity>(refa, original => true);
        edit.NAME = name;
        changes.Save();

        PrintDoc("saved", EntityHelper.Load<EXM_DOC_Entity>(refa));
    }

    static void PrintDoc(string title, EXM_DOC_Entity doc)
    {
        Console.WriteLine($"{title}: {doc.Ref} NAME={doc.NAME} DOC_DATE={doc.DOC_DATE:yyyy-MM-dd}");
        foreach (var item in doc.EXM_DOC_ITEM_List)
            Console.WriteLine($"  {item.Ref} {item.ORDERNUM}. {item.NOTE}");
    }
}
