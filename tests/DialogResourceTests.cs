using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// SettingsWindow cannot open under Mono, but it needs these two resources of the built program to
/// open at all: the styles that Button and Toggle look up, and the logo.
/// </summary>
public sealed class DialogResourceTests
{
    static XElement Resource(string name)
    {
        Assembly program = typeof(LicenseAccount).Assembly;
        using (var stream = program.GetManifestResourceStream(name)) return XDocument.Load(stream).Root;
    }

    [Fact]
    public void ProgramCarriesStylesAndLogo()
    {
        XElement view = Resource("StyleView");
        Assert.Equal("Window", view.Name.LocalName);
        var styles = view.Descendants(view.Name.Namespace + "Style").ToDictionary(
            style => (string)style.Attribute(XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml") + "Key"),
            style => (string)style.Attribute("TargetType"));
        Assert.Equal("Button", styles["Primary"]);
        Assert.Equal("Button", styles["Quiet"]);
        Assert.Equal("ToggleButton", styles["Switch"]);
        Assert.Equal("DrawingImage", Resource("AppLogo").Name.LocalName);
    }
}
