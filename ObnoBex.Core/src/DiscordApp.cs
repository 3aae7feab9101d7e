/*
 * Runs an OAuth authorization through a locally running Discord client over its named-pipe IPC. It
 * probes numbered pipes, sends a handshake and waits for the READY event, then sends an AUTHORIZE
 * command and waits for the reply that carries the same nonce. Every message in both directions is
 * an 8-byte little-endian header (opcode, body length) followed by UTF-8 JSON; WriteRawAsync
 * builds these frames and ReadAsync parses them. Ping frames are echoed back as pong at both
 * stages. Most failures become either AuthException, for refusals and timeouts, or
 * DiscordAppUnavailableException, when the pipe cannot be reached or breaks.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace ObnoBex.Core;

/// <summary>
/// OAuth через Discord-клієнт по локальному IPC-каналу <c>\\.\pipe\discord-ipc-*</c>:
/// лаунчер відкриває канал, запитує дозвіл "identify", і Discord віддає одноразовий код.
/// </summary>
public sealed class DiscordApp(string pipePrefix = "discord-ipc-")
{
    /// <summary>
    /// Opcodes for the first header field. Only close and ping get special handling when reading;
    /// any other incoming opcode, pong included, is parsed as an ordinary JSON frame.
    /// </summary>
    const int OpHandshake = 0, OpFrame = 1, OpClose = 2, OpPing = 3, OpPong = 4;

    readonly string _pipePrefix = pipePrefix;

    /// <summary>
    /// Повідомлення для випадку, коли Discord не впізнав Client ID застосунку.
    /// </summary>
    public const string Rejected =
        "Discord не впізнав застосунок Sample Server: вхід через Discord ще не налаштовано." +
        " Повідомте адміністрацію сервера.";

    /// <param name="onConnected">Викликається після READY від Discord, перед запитом дозволу.</param>
    public async Task<Result> AuthorizeAsync(string clientId, TimeSpan timeout, CancellationToken ct,
                                             Action? onConnected = null)
    {
        // A null from ConnectAsync means no slot answered, and this is reported before the timeout
        // starts. If ct is cancelled during probing, that cancellation propagates unchanged.
        await using var pipe = await ConnectAsync(ct)
            ?? throw new DiscordAppUnavailableException("Discord не запущено.");

        // The linked source fires on either the caller's token or the timeout, so the catch filter
        // below can tell the two apart by checking ct alone.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        var giveUp = cts.Token;

        // Discord рве з'єднання без жодного слова пояснення, якщо рукостискання не зійшлося. Тут це
        // зводиться до одного з двох рядків: застосунок не впізнано (Rejected) або повторити (retriable).
        var ready = false;
        try
        {
            // The handshake carries protocol version 1 and the client id; a close frame in reply
            // is treated as Rejected.
            await WriteAsync(pipe, OpHandshake, new { v = 1, client_id = clientId }, giveUp);
            string? discordId = null, username = null;
            while (true)
            {
                var (op, json) = await ReadAsync(pipe, giveUp);
                if (op == OpClose)
                    throw new AuthException(Rejected, new InvalidOperationException("Discord: " + Message(json)));
                // The ping body is sent back unchanged as a pong, and reading continues.
                if (op == OpPing) { await WriteRawAsync(pipe, OpPong, json, giveUp); continue; }

                using var frame = JsonDocument.Parse(json);
                // Frames whose evt is not READY are skipped until READY arrives. The user fields
                // are optional, so discordId and username may stay null.
                if (Str(frame.RootElement, "evt") == "READY")
                {
                    ready = true;
                    if (frame.RootElement.TryGetProperty("data", out var data) &&
                        data.TryGetProperty("user", out var user))
                    {
                        discordId = Str(user, "id");
                        // global_name is preferred; when it is missing or not a string, Str
                        // returns null and the plain username is used.
                        username = Str(user, "global_name") ?? Str(user, "username");
                    }
                    break;
                }
            }

            // Runs only after READY has arrived and before the AUTHORIZE command is written.
            onConnected?.Invoke();

            // A fresh GUID in N format, 32 hex digits, ties the reply to this request.
            var nonce = Guid.NewGuid().ToString("N");
            await WriteAsync(pipe, OpFrame, new
            {
                cmd = "AUTHORIZE",
                nonce,
                args = new { client_id = clientId, scopes = new[] { "identify" } },
            }, giveUp);

            while (true)
            {
                var (op, json) = await ReadAsync(pipe, giveUp);
                if (op == OpClose)
                    throw new DiscordAppUnavailableException("Discord закрив підключення: " + Message(json));
                if (op == OpPing) { await WriteRawAsync(pipe, OpPong, json, giveUp); continue; }

                using var frame = JsonDocument.Parse(json);
                // Replies without this exact nonce, including events that carry no nonce at all,
                // are dropped and reading continues.
                if (Str(frame.RootElement, "nonce") != nonce) continue;

                if (Str(frame.RootElement, "evt") == "ERROR")
                {
                    // The error is classified by substring: "denied" or "cancel" in any letter
                    // case means the user declined, and anything else asks for a retry.
                    var error = Message(json);
                    throw new AuthException(
                        error.Contains("denied", StringComparison.OrdinalIgnoreCase) ||
                        error.Contains("cancel", StringComparison.OrdinalIgnoreCase)
                            ? "Вхід скасовано в Discord."
                            : "Discord не підтвердив вхід. Спробуйте ще раз.");
                }

                // A non-empty string code under data is the success result. Any other reply that
                // matches the nonce ends the loop with an exception instead of waiting further.
                if (frame.RootElement.TryGetProperty("data", out var data) &&
                    Str(data, "code") is { Length: > 0 } code)
                    return new Result(code, discordId, username);

                throw new AuthException("Discord повернув неочікувану відповідь. Спробуйте ще раз.");
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new AuthException("Час на підтвердження в Discord минув. Натисніть «Увійти через Discord» ще раз.");
        }
        // Обрив каналу ще до READY: Discord закриває pipe без кадра, коли не впізнав застосунок.
        catch (Exception ex) when (!ready && ex is EndOfStreamException)
        {
            throw new AuthException(Rejected, ex);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            throw new DiscordAppUnavailableException("Зв'язок з Discord перервався.", ex);
        }
    }

    /// <returns>Відкритий pipe або null, коли жодного з десяти слотів Discord не відповів.</returns>
    async Task<NamedPipeClientStream?> ConnectAsync(CancellationToken ct)
    {
        // Slots 0 to 9 are tried in order and the first to connect wins. A slot that times out,
        // does not exist or refuses access is disposed and skipped.
        for (var index = 0; index < 10; index++)
        {
            var pipe = new NamedPipeClientStream(".", _pipePrefix + index, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { await pipe.ConnectAsync(150, ct); return pipe; }      // 150 мс на слот: 10 х 150 мс до 1,5 с очікування
            catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
                { await pipe.DisposeAsync(); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); throw; }
        }
        return null;
    }

    static Task WriteAsync(Stream pipe, int op, object payload, CancellationToken ct) =>
        WriteRawAsync(pipe, op, JsonSerializer.Serialize(payload), ct);

    static async Task WriteRawAsync(Stream pipe, int op, string json, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(json);
        // Layout: bytes 0-3 hold the opcode, bytes 4-7 the body length in bytes (not chars), then
        // the body; a 20-byte body gives a 28-byte array.
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await pipe.WriteAsync(frame, ct);
        await pipe.FlushAsync(ct);
    }

    static async Task<(int Op, string Json)> ReadAsync(Stream pipe, CancellationToken ct)
    {
        var header = new byte[8];
        // ReadExactlyAsync throws EndOfStreamException if the pipe closes mid-frame, and
        // AuthorizeAsync relies on that to detect a drop before READY.
        await pipe.ReadExactlyAsync(header, ct);
        var op = BinaryPrimitives.ReadInt32LittleEndian(header);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // Lengths outside 0 to 1,048,576 bytes are rejected before any allocation, so a corrupt
        // header becomes an IOException.
        if (length < 0 || length > 1 << 20) throw new IOException("Bad Discord IPC frame.");
        var body = new byte[length];
        await pipe.ReadExactlyAsync(body, ct);
        return (op, Encoding.UTF8.GetString(body));
    }

    /// <summary>Людяне message із кадра закриття, а не сиру JSON-відповідь.</summary>
    static string Message(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // message is looked up under data when present, otherwise at the root. If it is
            // absent, or the body is not JSON, the raw text is returned.
            return Str(root.TryGetProperty("data", out var data) ? data : root, "message") ?? json;
        }
        catch (JsonException) { return json; }
    }

    /// <summary>
    /// Yields a value only for a string property of an object; missing properties, non-objects and
    /// non-string values all give null rather than throwing.
    /// </summary>
    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <param name="DiscordId">Id користувача Discord з кадра READY.</param>
    public sealed record Result(string Code, string? DiscordId, string? Username);
}
