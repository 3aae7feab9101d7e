/*
 * Drives GameLauncher against a shell script placed as the client executable. The script records
 * its arguments, prints chosen console lines, then sleeps or exits. The launch tests check which
 * progress reports come out of those lines, when RunAsync returns, and how a connect error or an
 * early exit surfaces. The remaining tests cover CitizenIni key updates and ServerStatus against a
 * stub server and an empty port.
 */
using ObnoBex.Core;
using ObnoBex.Stubs;

namespace ObnoBex.Tests;

public sealed class GameTests
{
    readonly string _client = Directory.CreateTempSubdirectory().FullName;

    /// <summary>A client that prints <paramref name="lines"/> on its console, then does <paramref name="end"/>.</summary>
    GameLauncher Client(string end, params string[] lines)
    {
        var exe = Path.Combine(_client, GameLauncher.ClientExe);
        // args.txt is written with a relative path, so it lands in the client folder only if the
        // launcher starts the script there, which the first test relies on.
        File.WriteAllText(exe, "#!/bin/sh\necho \"$@ $ZENLERA_TOKEN\" > args.txt\n" + string.Concat(lines.Select(l => $"echo '{l}'\n")) + end + "\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new GameLauncher(_client);
    }

    [Fact]
    public async Task TheClientIsFollowedUntilItIsInTheGame()
    {
        var game = Client("sleep 5",
            """{"stage":"gamedata","percent":40,"text":"Updating game storage","phase":"Downloaded 12.3 / 30.0 MB (41.00%, 8.21 MB/s)"}""",
            "console noise",
            """{"stage":"rockstar"}""", """{"stage":"game"}""",
            """{"stage":"connecting","text":"Handshaking with game server...","count":1,"total":3}""",
            """{"stage":"resources","phase":"download","count":2,"total":4,"mb":3.5}""",
            """{"stage":"done"}""");
        var seen = new List<LaunchProgress>();
        await game.RunAsync("127.0.0.1:30120", "/assets", "token-1", false, seen.Add, default);

        // Starting comes before any script line, the console noise line yields no report, and each
        // JSON line yields one stage in order.
        Assert.Equal([LaunchStage.Starting, LaunchStage.GameData, LaunchStage.Rockstar, LaunchStage.Game, LaunchStage.Connecting, LaunchStage.Resources, LaunchStage.Done],
            seen.Select(p => p.Stage));
        // Fields that the gamedata line does not carry come out as zero.
        Assert.Equal(new GameStatus(40, "Updating game storage", "Downloaded 12.3 / 30.0 MB (41.00%, 8.21 MB/s)", 0, 0, 0), seen[1].Status);
        Assert.Equal(3.5, seen[5].Status!.Mb);
        // The token reaches the script either as the last argument or through ZENLERA_TOKEN, and
        // the trimmed line reads the same either way.
        Assert.Equal("-connect 127.0.0.1:30120 -assets /assets token-1", File.ReadAllText(Path.Combine(_client, "args.txt")).Trim());
        // The script is still in its five-second sleep, so RunAsync returned on the done stage
        // without waiting for the process to exit.
        Assert.True(game.IsRunning());
    }

    [Fact]
    public async Task AConnectErrorOrAnEarlyExitEndsTheLaunch()
    {
        var refused = await Assert.ThrowsAsync<GameLaunchException>(() =>
            Client("sleep 5", """{"stage":"game"}""", """{"stage":"error","error":"Server is full"}""").RunAsync("a", "", "t", false, _ => { }, default));
        // The text of the error stage ends up in ConnectError.
        Assert.Equal("Server is full", refused.ConnectError);

        // The script exits with code 3 after the game stage and before done, so the exception
        // carries no connect error and its message contains the exit code.
        var exited = await Assert.ThrowsAsync<GameLaunchException>(() => Client("exit 3", """{"stage":"game"}""").RunAsync("a", "", "t", true, _ => { }, default));
        Assert.Null(exited.ConnectError);
        Assert.Contains("3", exited.Message);
    }

    [Fact]
    public void TheClientIniKeepsItsOtherLines()
    {
        var ini = CitizenIni.PathIn(_client);
        File.WriteAllText(ini, "[Game]\nSavedBuildNumber=3095\n");
        CitizenIni.Write(ini, "IVPath", "/games/gta");
        // Read returns the second value, and the SavedBuildNumber line survives both writes.
        CitizenIni.Write(ini, "IVPath", "/games/gta5");
        Assert.Equal("/games/gta5", CitizenIni.Read(ini, "IVPath"));
        Assert.Equal("3095", CitizenIni.Read(ini, "SavedBuildNumber"));
        // A missing file reads as null rather than throwing.
        Assert.Null(CitizenIni.Read(Path.Combine(_client, "missing.ini"), "IVPath"));
    }

    [Fact]
    public async Task ServerStatusIsOfflineWhenNothingAnswers()
    {
        var port = Sandbox.FreePort();
        // The stub server runs in the background with 12 of 64 players. The second query goes to a
        // fresh port with no listener and comes back offline with zero counts.
        _ = Game.Server(["--port", port.ToString(), "--players", "12", "--max", "64"]);
        Assert.Equal(new ServerStatus(true, 12, 64), await ServerStatus.QueryAsync(new HttpClient(), $"127.0.0.1:{port}", default));
        Assert.Equal(new ServerStatus(false, 0, 0), await ServerStatus.QueryAsync(new HttpClient(), $"127.0.0.1:{Sandbox.FreePort()}", default));
    }
}
