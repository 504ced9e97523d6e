using Briraria.Delo.App;
using Briraria.Delo.DB;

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
        Briraria.Delo.SearchEngine.Dictionary.CriteriesManager.LoadFragmentRes(typeof(ExampleFacadeSpecific).Assembly, "search.xml");
        // The entity model (ExampleModel.cs): types, then keys and sequences from its dictionary, which is
        // also the search fragment that EntityHelper.Load builds its commands from; documents are shared-cached.
        Briraria.Delo.Common.EntitiesFactory.RegisterAll(typeof(ExampleFacadeSpecific).Assembly);
        Briraria.Delo.Common.EntitiesFactory.RegisterColums(typeof(ExampleFacadeSpecific).Assembly, "entities.xml");
        Briraria.Delo.SearchEngine.Dictionary.CriteriesManager.LoadFragmentRes(typeof(ExampleFacadeSpecific).Assembly, "entities.xml");
        Briraria.Delo.Common.EntitiesFactory.RegisterCacheRules("600:EXM_DOC");
    }
}
