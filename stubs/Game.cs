// Stand-ins for the game: the mod client that the launcher starts from the client folder (it
// reports its stages on its console, one JSON line each, as GameLauncher reads them, then stays
// running like a game until it is ended), and the game server's status endpoint.
using System.Text.Json;

namespace ObnoBex.Stubs;

public static class Game
{
    /// <summary>client (-connect address | -editor) [-assets dir] [--connect-error text] [--step-ms 300]</summary>
    public static async Task<int> Client(string[] args)
    {
        var step = int.Parse(Program.Option(args, "--step-ms") ?? "300");
        async Task Say(object line)
        {
            Console.WriteLine(JsonSerializer.Serialize(line));
            await Task.Delay(step);
        }

        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZENLERA_TOKEN")))
        {
            await Say(new { stage = "error", error = "No session token: start the game from the launcher." });
            return await Forever();
        }
        foreach (var percent in new[] { 0, 50, 100 })
            await Say(new { stage = "gamedata", percent, text = "Verifying game content..." });
        await Say(new { stage = "gamedata", percent = 40, text = "Updating game storage", phase = "Downloaded 12.3 / 30.0 MB (41.00%, 8.21 MB/s)" });
        await Say(new { stage = "rockstar" });
        await Say(new { stage = "game" });

        if (!args.Contains("-editor"))
        {
            var address = Program.Option(args, "-connect") ?? "";
            await Say(new { stage = "connecting", text = "Fetching info from server..." });
            var error = Program.Option(args, "--connect-error");
            try { if (error is null) await new HttpClient().GetStringAsync($"http://{address}/status.json"); }
            catch (HttpRequestException e) { error = $"Could not connect to {address}: {e.Message}"; }
            if (error is not null)
            {
                await Say(new { stage = "error", error });
                return await Forever();
            }
            await Say(new { stage = "connecting", text = "Handshaking with game server...", count = 1, total = 3 });
            await Say(new { stage = "connecting", text = "Requesting server variables...", count = 2, total = 3 });
            foreach (var (phase, count) in new[] { ("download", 1), ("download", 2), ("verify", 3), ("mount", 4) })
                await Say(new { stage = "resources", phase, count, total = 4, mb = phase == "download" ? 3.5 * count : 0 });
        }
        await Say(new { stage = "done" });
        return await Forever();
    }

    static async Task<int> Forever()
    {
        await Task.Delay(Timeout.Infinite);
        return 0;
    }

    /// <summary>server [--port 30120] [--players n] [--max m]: GET /status.json answers the counts it is given.</summary>
    public static Task Server(string[] args) => Program.Listen(int.Parse(Program.Option(args, "--port") ?? "30120"), async context =>
    {
        if (context.Request.Url!.AbsolutePath != "/status.json") { context.Response.StatusCode = 404; return; }
        var body = JsonSerializer.SerializeToUtf8Bytes(new { players = int.Parse(Program.Option(args, "--players") ?? "0"), maxPlayers = int.Parse(Program.Option(args, "--max") ?? "128") });
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(body);
    });
}
