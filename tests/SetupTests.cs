/*
 * Two xUnit tests cover the setup program. One passes an installer-style argument list to
 * Options.Parse and checks each parsed switch. The other reads the Metadata.json, Brand.png and
 * Setup.xaml resources embedded in the assembly that defines Metadata.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using TalriLor;
using Xunit;

public class SetupTests {
    [Fact]
    public void ParsesTheInstallersCommandLine() {
        // The directory arrives split at its space into two arguments, and the directory assertion
        // below expects Parse to join them back with a space.
        var o = Options.Parse(new[] { "--backend", @"C:\Temp\WelteVik Setup.exe", "--parent-pid", "4242", "--updated", "--no-desktop-shortcut", "/CurrentUser", @"/D=C:\Program", @"Files\WelteVik" });
        Assert.Equal(@"C:\Temp\WelteVik Setup.exe", o.Backend);
        Assert.Equal(4242, o.ParentPid);
        Assert.True(o.Updated && o.NoDesktop && o.CurrentUser);
        Assert.False(o.AllUsers || o.ForceRun);
        Assert.Equal(@"C:\Program Files\WelteVik", o.Directory);
        Assert.True(Options.Parse(new[] { "/AllUsers" }).AllUsers);
        // Asking for an all-users and a current-user install together must throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "/allusers", "/currentuser" }));
    }

    [Fact]
    public void EmbedsTheResourcesThatMainAndTheWindowLoad() {
        var assembly = typeof(Metadata).Assembly;
        Metadata metadata;
        using (var input = assembly.GetManifestResourceStream("Metadata.json")) using (var reader = new StreamReader(input))
            metadata = new JavaScriptSerializer().Deserialize<Metadata>(reader.ReadToEnd());
        var version = Version.Parse(metadata.Version);
        Assert.True(version.Build >= 0 && version.Revision == -1);
        Assert.False(string.IsNullOrEmpty(metadata.Executable));
        using (var brand = assembly.GetManifestResourceStream("Brand.png")) Assert.NotNull(brand);
        // LocalName drops the XAML namespace, so only the root element's bare name has to be
        // Window.
        using (var xaml = assembly.GetManifestResourceStream("Setup.xaml")) Assert.Equal("Window", XDocument.Load(xaml).Root.Name.LocalName);
    }
}
