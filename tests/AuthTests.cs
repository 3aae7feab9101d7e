/*
 * Runs the launcher's sign-in against the stub site and a stub Discord reached over named pipes.
 * One test signs in through the Discord app, one through the browser page when no pipe answers,
 * and one drives DiscordApp alone through refusal, denial and timeout. The constructor starts a
 * fresh site on a free loopback port and points an AuthClient at it. The ban set is passed to that
 * site by reference, so adding an id to it mid-test changes what the site answers.
 */
using System.IO.Pipes;
using ObnoBex.Core;
using ObnoBex.Stubs;

namespace ObnoBex.Tests;

public sealed class AuthTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own pipe prefix, site and
    /// port, and the random part keeps a pipe served by another test from being reached.
    /// </summary>
    readonly string _pipes = "test-ipc-" + Guid.NewGuid().ToString("N")[..8] + "-";
    readonly Discord _discord = new("app-1", "42", "Тарас");
    readonly HashSet<string> _banned = [];
    readonly AuthClient _auth;

    public AuthTests()
    {
        var port = Sandbox.FreePort();
        _ = new Site(_discord, _banned, TimeSpan.FromHours(1)).Serve(port);
        _auth = new AuthClient(new HttpClient(), new Uri($"http://127.0.0.1:{port}/"));
    }

    [Fact]
    public async Task SignInThroughDiscordThenCheckBanAndSignOut()
    {
        _ = _discord.ServePipe(_pipes + "0");
        var steps = new List<string>();
        // The browser opener throws, so this sign-in can only succeed through the pipe served just
        // above.
        var session = await _auth.SignInAsync(new DiscordApp(_pipes), _ => throw new InvalidOperationException("no browser"),
            steps.Add, TimeSpan.FromSeconds(10), default);
        Assert.Equal(("42", "Тарас"), (session.DiscordId, session.Username));
        Assert.Contains("discord", steps);

        var (status, info) = await _auth.CheckDetailedAsync(session.Token, default);
        Assert.Equal((AuthClient.SessionStatus.Valid, "Тарас"), (status, info?.Username));
        _banned.Add("42");
        // The session is still stored, but the site now answers 403 for the banned id, which the
        // client reports as Banned rather than Expired.
        Assert.Equal(AuthClient.SessionStatus.Banned, (await _auth.CheckDetailedAsync(session.Token, default)).Status);
        await _auth.LogoutAsync(session.Token, default);
        // Logout removed the token, so the site answers 401 and the client reports Expired.
        Assert.Equal(AuthClient.SessionStatus.Expired, (await _auth.CheckDetailedAsync(session.Token, default)).Status);

        // Nothing listens on this fresh free port, so the request cannot connect and the client
        // reports NetworkError instead of throwing.
        var offline = new AuthClient(new HttpClient(), new Uri($"http://127.0.0.1:{Sandbox.FreePort()}/"));
        Assert.Equal(AuthClient.SessionStatus.NetworkError, (await offline.CheckDetailedAsync(session.Token, default)).Status);
    }

    [Fact]
    public async Task WithoutDiscordTheBrowserPageHandsTheCodeBack()
    {
        var browser = new HttpClient();
        // No pipe is served in this test, so sign-in falls back to the browser. The opener
        // rewrites the login page address to its approve link and returns at once, and HttpClient
        // follows the site's redirect to the launcher's local callback, which delivers the code.
        var session = await _auth.SignInAsync(new DiscordApp(_pipes), uri => _ = browser.GetAsync(uri.AbsoluteUri.Replace("/login?", "/login/approve?")),
            _ => { }, TimeSpan.FromSeconds(10), default);
        Assert.Equal("42", session.DiscordId);
        Assert.Equal(AuthClient.SessionStatus.Valid, (await _auth.CheckDetailedAsync(session.Token, default)).Status);

        // The deny link makes the site redirect with error=access_denied, which SignInAsync turns
        // into an AuthException.
        var denied = await Assert.ThrowsAsync<AuthException>(() => _auth.SignInAsync(new DiscordApp(_pipes),
            uri => _ = browser.GetAsync(uri.AbsoluteUri.Replace("/login?", "/login/deny?")), _ => { }, TimeSpan.FromSeconds(10), default));
        Assert.Equal("Вхід скасовано в браузері.", denied.Message);
    }

    [Fact]
    public async Task DiscordRefusalDenialAndTimeoutReachThePlayer()
    {
        _ = _discord.ServePipe(_pipes + "0");
        var app = new DiscordApp(_pipes);
        // RefuseApp and Deny are flipped on the same pipe server, so the second call sees only the
        // denial.
        _discord.RefuseApp = true;
        Assert.Equal(DiscordApp.Rejected, (await Assert.ThrowsAsync<AuthException>(() => app.AuthorizeAsync("app-1", TimeSpan.FromSeconds(5), default))).Message);
        _discord.RefuseApp = false;
        _discord.Deny = true;
        Assert.Equal("Вхід скасовано в Discord.", (await Assert.ThrowsAsync<AuthException>(() => app.AuthorizeAsync("app-1", TimeSpan.FromSeconds(5), default))).Message);

        // A Discord that never answers: the timeout ends the wait.
        var silent = "test-ipc-" + Guid.NewGuid().ToString("N")[..8] + "-";
        // The pipe accepts one connection but never reads or writes, so only the 500 ms timeout
        // can end AuthorizeAsync.
        await using var pipe = new NamedPipeServerStream(silent + "0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        _ = pipe.WaitForConnectionAsync();
        var timedOut = await Assert.ThrowsAsync<AuthException>(() => new DiscordApp(silent).AuthorizeAsync("app-1", TimeSpan.FromMilliseconds(500), default));
        Assert.StartsWith("Час на підтвердження", timedOut.Message);
    }
}
