/*
 * Publishes a source folder to a CDN folder served on a loopback port, then syncs a third folder
 * from it and checks what the client downloads, keeps and removes. Each Publish stores the
 * returned key, and every ClientSync built afterwards verifies the manifest with it, so Publish
 * must come before Run. Run fetches and verifies the manifest first and only then syncs against
 * it. Resign rewrites the manifest and signs it again, so its tests get past the signature check
 * to the checks that follow it.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ObnoBex.Core;
using ObnoBex.Stubs;

namespace ObnoBex.Tests;

public sealed class ClientSyncTests
{
    readonly string _source = Directory.CreateTempSubdirectory().FullName;
    readonly string _cdn = Directory.CreateTempSubdirectory().FullName;
    readonly string _client = Directory.CreateTempSubdirectory().FullName;
    readonly int _port = Sandbox.FreePort();
    string _key = "";

    public ClientSyncTests() => _ = Cdn.Serve(_cdn, _port);

    void Write(string relative, string text)
    {
        var path = Path.Combine(_source, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    void Publish() => _key = Cdn.Publish(_source, _cdn, "1.0");

    ClientSync Sync() => new(new HttpClient(), _client, new Uri($"http://127.0.0.1:{_port}/manifest.json"), _key);

    async Task<SyncResult> Run(bool forceRehash = false)
    {
        var sync = Sync();
        return await sync.SyncAsync(await sync.FetchManifestAsync(default), null, forceRehash, default);
    }

    /// <summary>Changes the published manifest and signs it again with the publisher's key.</summary>
    void Resign(Action<JsonNode> change)
    {
        var path = Path.Combine(_cdn, "manifest.json");
        var manifest = JsonNode.Parse(File.ReadAllBytes(path))!;
        change(manifest);
        Cdn.WriteSigned(_cdn, System.Text.Encoding.UTF8.GetBytes(manifest.ToJsonString()));
    }

    [Fact]
    public async Task SyncFillsUpdatesAndCleansTheClientFolder()
    {
        Write("a.txt", "alpha");
        Write("data/b.bin", new string('b', 100_000));
        Publish();

        var first = await Run();
        Assert.Equal(2, first.FilesDownloaded);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(_client, "a.txt")));
        Assert.Equal(new string('b', 100_000), File.ReadAllText(Path.Combine(_client, "data", "b.bin")));

        // Nothing changed, so the second run matches every file and downloads none.
        Assert.Equal(0, (await Run()).FilesDownloaded);

        File.Delete(Path.Combine(_source, "a.txt"));
        Publish();
        // a.txt is gone from the new manifest, so the client copy is deleted and counted as
        // removed.
        Assert.Equal(1, (await Run()).FilesRemoved);
        Assert.False(File.Exists(Path.Combine(_client, "a.txt")));

        // One trailing space leaves the JSON meaning the same, yet the bytes no longer match their
        // signature, so the manifest is refused.
        File.AppendAllText(Path.Combine(_cdn, "manifest.json"), " ");
        var refused = await Assert.ThrowsAsync<SyncException>(() => Sync().FetchManifestAsync(default));
        Assert.Contains("не пройшов перевірку підпису", refused.Message);
    }

    [Fact]
    public async Task PathsThatLeaveTheFolderAreNeverUsed()
    {
        Write("a.txt", "alpha");
        Publish();
        // This file sits beside the client folder, not inside it, and its name is built from the
        // folder's own name.
        var outside = Path.Combine(Path.GetDirectoryName(_client)!, Path.GetFileName(_client) + "-outside.txt");
        File.WriteAllText(outside, "keep");
        // A state key that leaves the folder is never resolved for deletion.
        Directory.CreateDirectory(Path.Combine(_client, ".royal"));
        File.WriteAllText(Path.Combine(_client, ".royal", "state.json"),
            "{\"version\":\"0\",\"files\":{\"../" + Path.GetFileName(outside) + "\":{\"size\":4,\"mtime\":0,\"sha256\":\"x\"}}}");
        // The state lists ../name as a file that the manifest does not have, so a sync that
        // deleted stale entries by that key would remove the outside file.
        await Run();
        Assert.True(File.Exists(outside));

        // A signed manifest naming such a path is refused.
        Resign(m => m["files"]![0]!["path"] = "../evil.txt");
        var refused = await Assert.ThrowsAsync<SyncException>(() => Sync().FetchManifestAsync(default));
        Assert.Contains("../evil.txt", refused.Message);
    }

    [Fact]
    public async Task ACorruptedDownloadIsRefused()
    {
        Write("a.txt", "alpha");
        Publish();
        var sha = Convert.ToHexString(SHA256.HashData("alpha"u8)).ToLowerInvariant();
        // Objects are stored under objects/<first two hex chars>/<sha256>. The body is swapped for
        // other bytes, so the download no longer hashes to its name.
        File.WriteAllText(Path.Combine(_cdn, "objects", sha[..2], sha), "omega");

        var error = await Assert.ThrowsAsync<SyncException>(() => Run());
        Assert.Contains("пошкоджено", error.Message);
        // The rejected download is not left in place under its final name.
        Assert.False(File.Exists(Path.Combine(_client, "a.txt")));
    }

    [Fact]
    public async Task ForceRehashFindsAFileChangedBehindTheState()
    {
        Write("a.txt", "alpha");
        Publish();
        await Run();
        var path = Path.Combine(_client, "a.txt");
        var stamp = File.GetLastWriteTimeUtc(path);
        // alpha and omega are both five bytes and the write time is put back, so size and mtime
        // still match the recorded state.
        File.WriteAllText(path, "omega");
        File.SetLastWriteTimeUtc(path, stamp);

        // Without a rehash the changed file goes unnoticed. Forcing one hashes it, finds the
        // mismatch and downloads the original again.
        Assert.Equal(0, (await Run()).FilesDownloaded);
        Assert.Equal(1, (await Run(forceRehash: true)).FilesDownloaded);
        Assert.Equal("alpha", File.ReadAllText(path));
    }
}
