/*
 * Checks LogoManager's process-wide resources. A file read from a temp folder is replaced by a
 * web_logo_templates row after Refresh and comes back once the row is deleted. ReplaceResource
 * rereads a changed file, an XML resource gives a node's text, and the test shows what each getter
 * returns for an unknown name.
 */
using Briraria.Delo.Wapi;
using Xunit;

namespace Briraria.Delo.Tests;

/// <summary>
/// Logo and template resources from a temp folder and from web_logo_templates. Resource names are
/// fresh per test because LogoManager keeps them for the whole process.
/// </summary>
public class LogoManagerTests : IDisposable
{
    /// <summary>
    /// Deleted with all its contents in Dispose, so every test instance starts from an empty
    /// folder.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("briraria-logo-").FullName;
    readonly string _name = "logo_" + Guid.NewGuid().ToString("N") + ".png";

    [Fact]
    public void FileResource_IsOverriddenByItsDatabaseRowOnRefresh()
    {
        File.WriteAllBytes(Path.Combine(_dir, _name), [1, 2, 3]);
        LogoManager.AddResource(_name, _dir);
        Assert.Equal([1, 2, 3], LogoManager.GetImageItem(_name));
        var fileLink = LogoManager.GetImageLink(_name);
        Assert.StartsWith("CoreHost/FOP/Logo/" + _name + "/", fileLink);

        // The row is keyed by the upper-cased name and is still found on Refresh. Its link is
        // expected to differ from the file's.
        TestHost.Sql("insert into web_logo_templates (name, contents) values ($1, $2)", _name.ToUpper(), new byte[] { 4, 5 });
        LogoManager.Refresh();
        Assert.Equal([4, 5], LogoManager.GetImageItem(_name));
        Assert.NotEqual(fileLink, LogoManager.GetImageLink(_name));

        // Once the row is gone, Refresh brings back both the file's bytes and the very same link
        // as before.
        TestHost.Sql("delete from web_logo_templates where name = $1", _name.ToUpper());
        LogoManager.Refresh();
        Assert.Equal([1, 2, 3], LogoManager.GetImageItem(_name));
        Assert.Equal(fileLink, LogoManager.GetImageLink(_name));
    }

    [Fact]
    public void ReplaceResource_ReadsTheChangedFile()
    {
        var file = Path.Combine(_dir, _name);
        File.WriteAllBytes(file, [1]);
        LogoManager.AddResource(_name, _dir);
        File.WriteAllBytes(file, [2]);
        LogoManager.ReplaceResource(_name, _dir);
        Assert.Equal([2], LogoManager.GetImageItem(_name));
    }

    [Fact]
    public void XmlResource_GivesTheTextOfANode()
    {
        var name = "tpl_" + Guid.NewGuid().ToString("N") + ".xml";
        File.WriteAllText(Path.Combine(_dir, name), "<logo><title>Дело</title></logo>");
        LogoManager.AddResource(name, _dir, xml: true);
        Assert.Equal("Дело", LogoManager.GetXMLNode(name, "title"));
        // An unknown node gives null, while an unknown resource gives an empty string.
        Assert.Null(LogoManager.GetXMLNode(name, "subtitle"));
    }

    [Fact]
    public void MissingResourceName()
    {
        // For an unknown name the bytes throw, but the link is the name itself.
        Assert.Throws<KeyNotFoundException>(() => LogoManager.GetImageItem("no_such_logo"));
        Assert.Equal("no_such_logo", LogoManager.GetImageLink("no_such_logo"));
        Assert.Equal("", LogoManager.GetXMLNode("no_such_logo", "title"));
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }
}
