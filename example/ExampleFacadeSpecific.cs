using Briraria.Delo.App;
using Briraria.Delo.Common;
using Briraria.Delo.DB;
using Briraria.Delo.SearchEngine.Dictionary;

namespace Briraria.Delo.Example;

/// <summary>
/// The host's own part of the facade: loads the dictionaries and registers the model once.
/// </summary>
public partial class ExampleFacadeSpecific : FacadeSpecificBase
{
    protected override void Init()
    {
        CmdDescManager.LoadFragmentRes(typeof(Facade).Assembly, "db.pgs.commands.xml");
        // The search dictionary (search.xml).
        CriteriesManager.LoadFragmentRes(typeof(ExampleFacadeSpecific).Assembly, "search.xml");
        // The entity model (ExampleModel.cs): types, then keys and sequences from its dictionary, which is
        // also the search fragment that EntityHelper.Load builds its commands from; documents are shared-cached.
        EntitiesFactory.RegisterAll(typeof(ExampleFacadeSpecific).Assembly);
        EntitiesFactory.RegisterColums(typeof(ExampleFacadeSpecific).Assembly, "entities.xml");
        CriteriesManager.LoadFragmentRes(typeof(ExampleFacadeSpecific).Assembly, "entities.xml");
        EntitiesFactory.RegisterCacheRules("600:EXM_DOC");
    }
}
