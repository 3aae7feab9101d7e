// Stand-in for the sign-in site: the API that the launcher's AuthClient calls (config, code
// exchange, session check, sign-out), the browser page that plays the player's approval and hands
// the result to the launcher's local socket, and the news feed.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObnoBex.Stubs;

public sealed class Site(Discord discord, IReadOnlySet<string> banned, TimeSpan sessionLife)
{
    readonly ConcurrentDictionary<string, (string Id, string Name, DateTimeOffset Expires)> _sessions = new();

    public Task Serve(int port) => Program.Listen(port, async context =>
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath;
        var token = request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
        switch (path)
        {
            case "/api/auth/config":
                await Json(response, new { discordClientId = discord.AppId });
                break;
            case "/api/auth/exchange":
                var code = JsonNode.Parse(request.InputStream)?["code"]?.GetValue<string>() ?? "";
                if (discord.Redeem(code) is not { } user) { response.StatusCode = 400; break; }
                if (banned.Contains(user.Id)) { response.StatusCode = 403; break; }
                var issued = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                var expires = DateTimeOffset.UtcNow.Add(sessionLife);
                _sessions[issued] = (user.Id, user.Name, expires);
                await Json(response, new { token = issued, discordId = user.Id, username = user.Name, expiresAt = expires });
                break;
            case "/api/auth/session":
                if (!_sessions.TryGetValue(token, out var session) || session.Expires <= DateTimeOffset.UtcNow) response.StatusCode = 401;
                else if (banned.Contains(session.Id)) response.StatusCode = 403;
                else await Json(response, new { username = session.Name, expiresAt = session.Expires });
                break;
            case "/api/auth/logout":
                _sessions.TryRemove(token, out _);
                response.StatusCode = 204;
                break;
            case "/api/news":
                await Json(response, new[] { new { title = "Сервер відкрито", text = "Ласкаво просимо!", date = DateTime.UtcNow.ToString("yyyy-MM-dd"), image = "welcome.png" } });
                break;
            case "/login":
                var back = $"port={request.QueryString["port"]}&state={request.QueryString["state"]}";
                await Send(response, "text/html; charset=utf-8", $"<!doctype html><meta charset=\"utf-8\"><h1>Вхід через Discord</h1>" +
                    $"<p><a href=\"/login/approve?{back}\">Дозволити</a> · <a href=\"/login/deny?{back}\">Відмовити</a></p>");
                break;
            case "/login/approve":
            case "/login/deny":
                // The page hands the result straight to the launcher's socket on this machine.
                var result = path.EndsWith("approve") ? "code=" + discord.Issue() : "error=access_denied";
                response.Redirect($"http://127.0.0.1:{int.Parse(request.QueryString["port"]!)}/callback?{result}&state={Uri.EscapeDataString(request.QueryString["state"] ?? "")}");
                break;
            default:
                response.StatusCode = 404;
                break;
        }
    });

    static Task Json(HttpListenerResponse response, object value) =>
        Send(response, "application/json", JsonSerializer.Serialize(value, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    static async Task Send(HttpListenerResponse response, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.ContentType = type;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }
}
