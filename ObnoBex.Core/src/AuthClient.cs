/*
 * Signs in through Discord and checks or ends a site session. SignInAsync first fetches the
 * Discord client id from the site, then tries the Discord app. If the app is unavailable, it falls
 * back to BrowserCodeAsync, which waits for a loopback callback. Either way it posts the one-time
 * code to the site to get a session. SendAsync turns HTTP and JSON failures into AuthException
 * with a user-facing message. CheckDetailedAsync and LogoutAsync send the stored token as a Bearer
 * header.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace ObnoBex.Core;

/// <summary>
/// Вхід на сайт сервера через Discord. Спершу через Discord-клієнт (<see cref="DiscordApp"/>);
/// коли Discord не запущено — через браузер гравця: сторінка сайту сама повертає результат на
/// локальний сокет лаунчера (127.0.0.1), тож нічого не треба копіювати. Одноразовий код Discord
/// сайт обмінює на сесію.
/// </summary>
public sealed class AuthClient(HttpClient http, Uri authBase)
{
    /// <summary>
    /// Outcome of CheckDetailedAsync, mapped from the session endpoint's status code.
    /// </summary>
    public enum SessionStatus { Valid, Expired, Banned, NetworkError }

    /// <summary>Що сайт повідомив про чинну сесію; будь-яке поле може бути відсутнім.</summary>
    public sealed record SessionInfo(string? Username, DateTimeOffset? ExpiresAt);

    sealed record Config(string DiscordClientId);
    /// <summary>
    /// Body of the api/auth/exchange reply, copied field by field into RoyalSession.
    /// </summary>
    sealed record Issued(string Token, string? DiscordId, string? Username, DateTimeOffset ExpiresAt);

    const string Unreachable = "Сайт входу недоступний. Перевірте інтернет і спробуйте ще раз.";
    const string BannedText = "Цей обліковий запис Discord заблоковано на Sunvale RP.";

    public async Task<RoyalSession> SignInAsync(DiscordApp discord, Action<Uri> openBrowser, Action<string> onStep,
                                                TimeSpan timeout, CancellationToken ct)
    {
        // The config is fetched before any onStep call, so an unreachable site fails with
        // AuthException before "connecting" is reported.
        var config = await SendAsync<Config>(new HttpRequestMessage(HttpMethod.Get, new Uri(authBase, "api/auth/config")), ct);
        string code;
        try
        {
            onStep("connecting");
            code = (await discord.AuthorizeAsync(config.DiscordClientId, timeout, ct, () => onStep("discord"))).Code;
        }
        catch (DiscordAppUnavailableException)
        {
            onStep("browser");
            // Only DiscordAppUnavailableException switches to the browser; any other failure from
            // the Discord app propagates unchanged.
            code = await BrowserCodeAsync(openBrowser, timeout, ct);
        }

        var issued = await SendAsync<Issued>(new HttpRequestMessage(HttpMethod.Post, new Uri(authBase, "api/auth/exchange"))
        {
            Content = JsonContent.Create(new { code }, options: LauncherSettings.Json),
        }, ct);
        return new RoyalSession(issued.Token, issued.DiscordId, issued.Username, issued.ExpiresAt);
    }

    /// <summary>
    /// Слухає 127.0.0.1 на вільному порту, відкриває сторінку входу сайту і чекає, доки вона
    /// поверне <c>/callback?code=…&amp;state=…</c> (або <c>error=…</c>) на цей порт.
    /// </summary>
    async Task<string> BrowserCodeAsync(Action<Uri> openBrowser, TimeSpan timeout, CancellationToken ct)
    {
        // Linked so that either the caller's cancellation or the timeout stops the wait, the
        // accept loop and every pending Answer.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        // Port 0 lets the OS pick a free port, which is then passed to the login page in the URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // 16 random bytes give a 32-character lowercase hex state; a callback without this
            // exact value gets 404 and is ignored.
            var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // RunContinuationsAsynchronously keeps the awaiting sign-in code from running inline
            // inside an Answer call.
            var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Each connection is answered on its own: a browser may open idle ones ahead of time.
            async Task Answer(TcpClient client)
            {
                using (client)
                {
                    try
                    {
                        await using var stream = client.GetStream();
                        using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
                        // "GET /callback?code=…&state=… HTTP/1.1"; the headers that follow are not needed.
                        var target = (await reader.ReadLineAsync(cts.Token))?.Split(' ') is [_, var t, ..] ? t : "";
                        var query = HttpUtility.ParseQueryString(target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "");
                        // Ordinal match on the path prefix plus the exact state; other requests,
                        // such as a favicon fetch, are answered 404 and do not complete the task.
                        var ours = target.StartsWith("/callback", StringComparison.Ordinal) && query["state"] == state;
                        await Reply(stream, ours ? 200 : 404, ours ? "Готово. Поверніться до лаунчера." : "");
                        if (!ours) return;
                        // TrySet means the first matching callback wins; later ones are still
                        // answered 200 but change nothing.
                        if (query["code"] is { Length: > 0 } code) result.TrySetResult(code);
                        else result.TrySetException(new AuthException(query["error"] is "access_denied"
                            ? "Вхід скасовано в браузері." : "Сайт не підтвердив вхід. Спробуйте ще раз."));
                    }
                    catch (Exception e) when (e is IOException or OperationCanceledException) { }
                }
            }

            // Answer tasks are not awaited, so an idle or slow connection cannot block acceptance
            // of the real callback.
            _ = Task.Run(async () =>
            {
                try { while (true) _ = Answer(await listener.AcceptTcpClientAsync(cts.Token)); }
                catch (Exception e) when (e is SocketException or OperationCanceledException or ObjectDisposedException) { }
            }, CancellationToken.None);
            // Opened only after the listener has started, so the page can reach the port as soon
            // as it loads.
            openBrowser(new Uri(authBase, $"login?port={port}&state={state}"));
            return await result.Task.WaitAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only on timeout; the caller's own cancellation propagates as
            // OperationCanceledException.
            throw new AuthException("Час на вхід минув. Натисніть «Увійти через Discord» ще раз.");
        }
        finally
        {
            // Cancelling and stopping end the accept loop, whose exceptions are swallowed there,
            // and free the port.
            cts.Cancel();
            listener.Stop();
        }
    }

    static async Task Reply(Stream stream, int status, string text)
    {
        var body = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><p>{text}</p>");
        // Content-Length counts UTF-8 bytes, not characters, because Cyrillic letters take two
        // bytes each.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head);
        await stream.WriteAsync(body);
    }

    async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            using var response = await http.SendAsync(request, ct);
            // Checked before IsSuccessStatusCode so that 403 gets the ban message rather than the
            // generic rejection.
            if (response.StatusCode == HttpStatusCode.Forbidden) throw new AuthException(BannedText);
            if (!response.IsSuccessStatusCode)
                throw new AuthException((int)response.StatusCode >= 500 ? Unreachable : "Сайт не прийняв вхід. Спробуйте ще раз.");
            return await response.Content.ReadFromJsonAsync<T>(LauncherSettings.Json, ct)
                ?? throw new AuthException("Сайт повернув неочікувану відповідь. Спробуйте ще раз.");
        }
        catch (Exception e) when (e is HttpRequestException or JsonException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // A TaskCanceledException while ct is not cancelled comes from the HttpClient timeout
            // and is reported as unreachable.
            throw new AuthException(e is JsonException ? "Сайт повернув неочікувану відповідь. Спробуйте ще раз." : Unreachable, e);
        }
    }

    HttpRequestMessage WithToken(HttpMethod method, string path, string token)
    {
        var request = new HttpRequestMessage(method, new Uri(authBase, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    public async Task<(SessionStatus Status, SessionInfo? Info)> CheckDetailedAsync(string token, CancellationToken ct)
    {
        try
        {
            using var response = await http.SendAsync(WithToken(HttpMethod.Get, "api/auth/session", token), ct);
            // A 200 whose body is JSON null still yields Valid, with null Info. Any status not
            // listed, such as 500, counts as NetworkError.
            return response.StatusCode switch
            {
                HttpStatusCode.OK => (SessionStatus.Valid, await response.Content.ReadFromJsonAsync<SessionInfo>(LauncherSettings.Json, ct)),
                HttpStatusCode.Forbidden => (SessionStatus.Banned, null),
                HttpStatusCode.Unauthorized or HttpStatusCode.NotFound => (SessionStatus.Expired, null),
                _ => (SessionStatus.NetworkError, null),
            };
        }
        catch (Exception e) when (e is HttpRequestException or JsonException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // A network failure is reported as a status, never thrown, so a stored token is not
            // dropped just because the site is offline.
            return (SessionStatus.NetworkError, null);
        }
    }

    /// <summary>Завершує сесію на сайті; збій тут не заважає виходу.</summary>
    public async Task LogoutAsync(string token, CancellationToken ct)
    {
        // The response is disposed unread; only transport failures and timeouts are swallowed, and
        // any status code is accepted.
        try { using var _ = await http.SendAsync(WithToken(HttpMethod.Post, "api/auth/logout", token), ct); }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested) { }
    }
}
