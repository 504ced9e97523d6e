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
    }
}
