/*
 * Covers the installer and the self-updater on real temporary folders. The first test installs a
 * downloaded launcher copy, fills the client folder, moves the whole install to a second root with
 * byte progress, and then uninstalls. One UserPreferences object is carried through these steps,
 * so each call sees where the previous one put things. The second test feeds SelfUpdater fixed
 * response bodies through a handler that never touches the network. It checks that a body whose
 * hash differs leaves the old launcher untouched.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ObnoBex.Core;

namespace ObnoBex.Tests;

public sealed class InstallerTests
{
    readonly string _temp = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void InstallMoveAndUninstall()
    {
        var prefs = new UserPreferences();
        var downloaded = Path.Combine(_temp, "Downloads", "ZenleRa.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(downloaded)!);
        File.WriteAllText(downloaded, "launcher");

        var first = Path.Combine(_temp, "A", Installer.ProductName);
        var installed = Installer.Install(first, downloaded, prefs, new Installer.Options(true, true, true), _ => { }, (_, _) => { });
        Assert.Equal("launcher", File.ReadAllText(installed));
        // Install records the chosen folder in the preferences it is given.
        Assert.Equal(first, prefs.InstallDir);
        // A copy started from elsewhere hands off to the installed one; the installed one runs itself.
        Assert.Equal(installed, Installer.OtherInstalledExe(prefs, downloaded));
        Assert.Null(Installer.OtherInstalledExe(prefs, installed));

        var state = Path.Combine(Installer.ClientDir(first), ".royal", "state.json");
        Directory.CreateDirectory(Path.GetDirectoryName(state)!);
        File.WriteAllText(state, "{}");
        File.WriteAllBytes(Path.Combine(Installer.ClientDir(first), "game.rpf"), new byte[5000]);

        // ResolveRoot appends the product name to the chosen folder, as the assertion below shows.
        var second = Installer.ResolveRoot(Path.Combine(_temp, "B"));
        var reports = new List<(long Done, long Total)>();
        // Installing to a new root with the installed exe as source carries the existing client
        // folder along and removes it from the old root.
        var moved = Installer.Install(second, installed, prefs, new Installer.Options(false, false, false), _ => { }, (d, t) => reports.Add((d, t)));
        Assert.Equal(Path.Combine(_temp, "B", Installer.ProductName), second);
        Assert.True(File.Exists(Path.Combine(Installer.ClientDir(second), "game.rpf")));
        Assert.False(Directory.Exists(Installer.ClientDir(first)));
        // The total is the 5000 bytes of game.rpf plus the 2 bytes of {} in state.json, so the
        // launcher's own 8 bytes are not in it. The last report has done equal to total.
        Assert.Equal((5002L, 5002L), reports[^1]);
        Assert.True(Installer.IsRunningInstalled(prefs, moved));

        Installer.Uninstall(prefs, _ => { });
        Assert.False(File.Exists(moved));
        Assert.False(Directory.Exists(Installer.ClientDir(second)));
        // Load reads the saved file again, so this checks that uninstall cleared the stored
        // install folder, not only the object in memory.
        Assert.Null(UserPreferences.Load().InstallDir);
    }

    /// <summary>
    /// Answers every request with the same body and status 200, so no request leaves the process
    /// and the cdn.test host is never resolved.
    /// </summary>
    sealed class BytesHandler(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    [Fact]
    public async Task SelfUpdateReplacesAndStartsTheLauncherOnlyWhenTheHashFits()
    {
        Assert.False(SelfUpdater.IsNewer(new LauncherPackage(new Version(1, 2), "", 0), new Version(1, 2, 0, 0)));
        Assert.True(SelfUpdater.IsNewer(new LauncherPackage(new Version(1, 3), "", 0), new Version(1, 2, 0, 0)));
        Assert.False(SelfUpdater.IsNewer(null, new Version(1, 2)));

        var exe = Path.Combine(_temp, "ZenleRa.exe");
        File.WriteAllText(exe, "#!/bin/sh\necho old\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var marker = Path.Combine(_temp, "started");
        var fresh = Encoding.ASCII.GetBytes($"#!/bin/sh\necho \"$1\" > '{marker}'\n");
        var package = new LauncherPackage(new Version(2, 0), Convert.ToHexString(SHA256.HashData(fresh)).ToLowerInvariant(), fresh.Length);

        // The body has the same length as the real file with only its last byte changed, so only
        // the hash can catch it.
        var tampered = new HttpClient(new BytesHandler([.. fresh.Take(fresh.Length - 1), (byte)'#']));
        await Assert.ThrowsAsync<SyncException>(() => SelfUpdater.ApplyAsync(tampered, new Uri("http://cdn.test/x"), package, null, default, exe));
        Assert.Equal("#!/bin/sh\necho old\n", File.ReadAllText(exe));
        // No .new file is left behind after the refusal.
        Assert.False(File.Exists(exe + ".new"));

        await SelfUpdater.ApplyAsync(new HttpClient(new BytesHandler(fresh)), new Uri("http://cdn.test/x"), package, null, default, exe);
        Assert.Equal(fresh, File.ReadAllBytes(exe));
        // The new launcher is started with --updated as its first argument and writes it to the
        // marker. The loop waits up to 50 × 100 ms for that.
        for (var i = 0; i < 50 && !File.Exists(marker); i++) await Task.Delay(100);
        Assert.Equal("--updated", File.ReadAllText(marker).Trim());
    }
}
