namespace Briraria.Delo.Example;

/// <summary>
/// The host's licence gate for the read-only copy (ConnectionStrings:Reports), set on every opened Head.
/// Stand-in: the example has no licence server, so the gate always refuses and commands stay on the main database.
/// </summary>
public partial class ExampleFacadeSpecific
{
    protected override void Open(string aliasName)
    {
        base.Open(aliasName);
        SetUseROByLicense(() => false);
    }
}
