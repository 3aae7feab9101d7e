// Stand-in for the Discord client: a local pipe server (discord-ipc-0) speaking the client's
// framing — handshake, READY with a user, AUTHORIZE answered with a one-time code — and the
// codes it issued, which the site stand-in exchanges. Switches refuse the application id or deny.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObnoBex.Stubs;

public sealed class Discord(string appId, string userId, string username)
{
    const int OpHandshake = 0, OpFrame = 1, OpClose = 2;

    readonly ConcurrentDictionary<string, (string Id, string Name)> _codes = new();

    public string AppId => appId;
    public bool RefuseApp { get; set; }
    public bool Deny { get; set; }

    /// <summary>A one-time code for the player, as Discord gives after an approval.</summary>
    public string Issue()
    {
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        _codes[code] = (userId, username);
        return code;
    }

    /// <summary>Takes a code once; null when Discord never issued it or it was taken.</summary>
    public (string Id, string Name)? Redeem(string code) => _codes.TryRemove(code, out var user) ? user : null;

    public async Task ServePipe(string pipeName = "discord-ipc-0")
    {
        Console.WriteLine($"Discord stand-in on pipe {pipeName}");
        while (true)
        {
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            _ = Task.Run(async () =>
            {
                await using (pipe)
                {
                    try { await Talk(pipe); }
                    catch (Exception e) when (e is IOException or JsonException) { }
                }
            });
        }
    }

    async Task Talk(Stream pipe)
    {
        var (op, hello) = await Read(pipe);
        if (op != OpHandshake || RefuseApp || hello["client_id"]?.GetValue<string>() != appId)
        {
            await Write(pipe, OpClose, new { code = 4000, message = "Invalid Client ID" });
            return;
        }
        await Write(pipe, OpFrame, new { cmd = "DISPATCH", evt = "READY", data = new { v = 1, user = new { id = userId, username, global_name = username } } });
        while (true)
        {
            var (_, frame) = await Read(pipe);
            if (frame["cmd"]?.GetValue<string>() != "AUTHORIZE") continue;
            var nonce = frame["nonce"]?.GetValue<string>();
            if (Deny)
                await Write(pipe, OpFrame, new { cmd = "AUTHORIZE", evt = "ERROR", nonce, data = new { code = 5000, message = "OAuth2 Error: access_denied" } });
            else
                await Write(pipe, OpFrame, new { cmd = "AUTHORIZE", nonce, data = new { code = Issue() } });
        }
    }

    static async Task<(int Op, JsonNode Body)> Read(Stream pipe)
    {
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonNode.Parse(body)!);
    }

    static async Task Write(Stream pipe, int op, object payload)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(payload);
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await pipe.WriteAsync(frame);
        await pipe.FlushAsync();
    }
}
