/*
 * Checks how LauncherSettings lays a launch file over the bundled defaults and how an install root
 * moves the derived folders. It also checks that UserPreferences come back after a save and fall
 * back to defaults when the file is broken.
 */
using ObnoBex.Core;

namespace ObnoBex.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// The file is read from the test output folder, so launcher.default.json must be copied there
    /// with the build.
    /// </summary>
    static readonly string Defaults = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.default.json"));

    [Fact]
    public void LaunchJsonLaysOverTheDefaults()
    {
        // A path that does not exist leaves the defaults as they are, and no default link resolves
        // to a value.
        var none = LauncherSettings.LoadLayered(Defaults, "/nonexistent/launcher.json");
        Assert.Equal("", none.ManifestUrl);
        Assert.DoesNotContain(none.Links.Keys, k => none.GetLink(k) is not null);

        var path = Path.GetTempFileName();
        File.WriteAllText(path, """{ "serverAddress": "127.0.0.1:4000", "links": { "site": "https://site.test/" } }""");
        var settings = LauncherSettings.LoadLayered(Defaults, path);
        Assert.Equal("127.0.0.1:4000", settings.ServerAddress);
        // Keys absent from the file keep their default, and links merge per key: site is set while
        // discord stays null.
        Assert.Equal(none.AuthUrl, settings.AuthUrl);
        Assert.Equal("https://site.test/", settings.GetLink("site"));
        Assert.Null(settings.GetLink("discord"));
    }

    [Fact]
    public void InstallRootMovesTheResolvedFolders()
    {
        // An empty path loads just the defaults here.
        var settings = LauncherSettings.LoadLayered(Defaults, "");
        Assert.StartsWith(LauncherPaths.LauncherData, settings.ResolvedClientDirectory);
        var root = Path.Combine(Path.GetTempPath(), "install-root");
        settings.InstallRoot = root;
        Assert.Equal(Installer.ClientDir(root), settings.ResolvedClientDirectory);
        Assert.StartsWith(root, settings.ResolvedAssetsDirectory);
    }

    [Fact]
    public void PreferencesComeBackAndACorruptFileGivesTheDefaults()
    {
        new UserPreferences { InstallDir = "/games/zenlera", GtaPath = "/games/gta" }.Save();
        var loaded = UserPreferences.Load();
        Assert.Equal("/games/zenlera", loaded.InstallDir);
        Assert.Equal("/games/gta", loaded.GtaPath);

        File.WriteAllText(UserPreferences.FilePath, "{ not json");
        // Unreadable JSON gives a default object instead of an exception.
        Assert.Null(UserPreferences.Load().InstallDir);
    }
}
