/*
 * The installer's silent mode through its own Main: an install into an empty folder and over an
 * installed one, and each refused folder, which exits 1 and leaves no temp folder behind; then the
 * window offers the installed folder. The install's registration is put back as it was after each
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace RaltaVo.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so the constructor and Dispose surround every test
/// with its own folder and registry snapshot.
/// </summary>
public sealed class InstallTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raltavo-test-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Single throws unless the installer assembly carries exactly one PackageId metadata
    /// attribute, so every test in the class depends on it.
    /// </summary>
    private static readonly string PackageId = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "PackageId").Value!;

    private static readonly string Registration = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + PackageId;

    /// <summary>
    /// Holds the InstallLocation found before the test, or null when none was registered, so that
    /// Dispose can put it back.
    /// </summary>
    private readonly object? installed;

    public InstallTests()
    {
        using var registration = Registry.CurrentUser.OpenSubKey(Registration);
        installed = registration?.GetValue("InstallLocation");
    }

    public void Dispose()
    {
        // Without an earlier value the whole key is removed, and false keeps a missing key from
        // throwing; otherwise only InstallLocation is written back.
        if (installed == null) Registry.CurrentUser.DeleteSubKeyTree(Registration, false);
        else using (var registration = Registry.CurrentUser.CreateSubKey(Registration)) registration.SetValue("InstallLocation", installed);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Main is non-public, so it is found by reflection, and its string array is wrapped in an
    /// object array so it arrives as one argument; the returned int is the exit code.
    /// </summary>
    private static int Silent(string location) => (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!
        .Invoke(null, [new[] { "--silent", "--installto", location }])!;

    private static string[] Temps() => Directory.GetDirectories(Path.GetTempPath(), "RaltaVo-*");

    [Fact]
    public void InstallsIntoAnEmptyFolderAndOverItsOwnInstall()
    {
        var target = Path.Combine(folder, "Game");
        Assert.Equal(0, Silent(target));
        Assert.True(File.Exists(Path.Combine(target, "Update.exe")));
        Assert.True(File.Exists(Path.Combine(target, "current", "ValraVan.exe")));
        Assert.Equal(PackageId, XDocument.Load(Path.Combine(target, "current", "sq.version")).Descendants("id").Single().Value);
        // The same folder with a trailing separator must be taken as the game's own install and
        // succeed again.
        Assert.Equal(0, Silent(target + Path.DirectorySeparatorChar));
    }

    [Fact]
    public void TheWindowOffersTheFolderOfAnEarlierInstall()
    {
        var target = Path.Combine(folder, "Game");
        Assert.Equal(0, Silent(target));
        using var window = new SetupWindow();
        Assert.Equal(target, window.Controls.OfType<TextBox>().Single().Text);
    }

    [Theory]
    [InlineData("relative", null)]
    [InlineData("root", null)]
    [InlineData("foreign", null)]
    [InlineData("installed", "<package><metadata><id>SomeoneElse</id></metadata></package>")]
    [InlineData("installed", "<package><metadata><id>")]
    public void RefusesAFolderThatIsNotTheGames(string kind, string? manifest)
    {
        var target = Path.Combine(folder, "Game");
        Directory.CreateDirectory(Path.Combine(target, "current"));
        File.WriteAllText(Path.Combine(target, "Update.exe"), "");
        if (manifest != null) File.WriteAllText(Path.Combine(target, "current", "sq.version"), manifest);
        var before = Temps();

        // "relative" passes a relative path and "root" the temp drive's root; "foreign" has
        // Update.exe but no manifest, and the two "installed" rows carry a manifest with another
        // id or a truncated one.
        Assert.Equal(1, Silent(kind switch { "relative" => "Games/Game", "root" => Path.GetPathRoot(folder)!, _ => target }));
        // An equal listing proves that a refused install leaves no RaltaVo temp folder behind.
        Assert.Equal(before, Temps());
    }
}
