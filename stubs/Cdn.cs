// Stand-in for the file CDN and its publishing tool: publishes a folder as a signed manifest with
// its objects, and serves that output over HTTP on 127.0.0.1.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObnoBex.Stubs;

public static class Cdn
{
    /// <summary>
    /// Writes out/manifest.json, out/manifest.json.sig and out/objects/ab/abcd…, signed with the key
    /// kept in out/signing.key (made on the first run). Returns the public key for launcher.json.
    /// </summary>
    public static string Publish(string folder, string output, string version, string? launcherExe = null, string? launcherVersion = null)
    {
        Directory.CreateDirectory(output);
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(path => new { path = Path.GetRelativePath(folder, path).Replace('\\', '/'), size = new FileInfo(path).Length, sha256 = Store(output, path) })
            .ToList();
        object? launcher = launcherExe is null ? null
            : new { version = launcherVersion ?? "99.0.0", sha256 = Store(output, launcherExe), size = new FileInfo(launcherExe).Length };
        return WriteSigned(output, JsonSerializer.SerializeToUtf8Bytes(new { version, files, launcher }));
    }

    /// <summary>Writes out/manifest.json and its signature; returns the public key.</summary>
    public static string WriteSigned(string output, byte[] manifest)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keyFile = Path.Combine(output, "signing.key");
        if (File.Exists(keyFile)) key.ImportPkcs8PrivateKey(Convert.FromBase64String(File.ReadAllText(keyFile)), out _);
        else File.WriteAllText(keyFile, Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
        File.WriteAllBytes(Path.Combine(output, "manifest.json"), manifest);
        File.WriteAllText(Path.Combine(output, "manifest.json.sig"), Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256)));
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    static string Store(string output, string path)
    {
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        var target = Path.Combine(output, "objects", sha[..2], sha);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(path, target, overwrite: true);
        return sha;
    }

    /// <summary>Serves the published output (never the signing key); the query string is ignored.</summary>
    public static Task Serve(string output, int port) => Program.Listen(port, async context =>
    {
        var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
        var path = Path.GetFullPath(Path.Combine(output, relative));
        if (!path.StartsWith(Path.GetFullPath(output)) || path.EndsWith(".key") || !File.Exists(path))
        {
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            return;
        }
        context.Response.ContentLength64 = new FileInfo(path).Length;
        await using var file = File.OpenRead(path);
        await file.CopyToAsync(context.Response.OutputStream);
    });
}
