using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObnoBex.Core;

/// <summary>
/// Підписаний список файлів клієнта: версія, файли (шлях, розмір, SHA-256) і, за потреби,
/// пакет нового лаунчера. Об'єкти лежать поруч із маніфестом за своїм хешем.
/// </summary>
public sealed class ClientManifest
{
    public string Version { get; init; } = "";
    public IReadOnlyList<ManifestFile> Files { get; init; } = [];
    public LauncherPackage? Launcher { get; init; }

    public long TotalSize => Files.Sum(f => f.Size);

    /// <summary>Шлях об'єкта відносно адреси маніфесту: <c>objects/ab/abcdef…</c>.</summary>
    public static string ObjectPath(string sha256) => $"objects/{sha256[..2]}/{sha256}";

    public static ClientManifest Parse(byte[] bytes)
    {
        ClientManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<ClientManifest>(bytes, LauncherSettings.Json); }
        catch (JsonException e) { throw new ManifestException("Список файлів гри пошкоджено. Спробуйте ще раз пізніше.", e); }
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Files is null)
            throw new ManifestException("Список файлів гри неповний. Спробуйте ще раз пізніше.");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file is null || !ManifestPaths.IsValidRelativePath(file.Path) || !seen.Add(ManifestPaths.Normalize(file.Path)))
                throw new ManifestException($"Список файлів гри містить неприпустимий шлях: {file?.Path}");
            if (file.Size < 0 || !IsSha256(file.Sha256))
                throw new ManifestException($"Список файлів гри містить неправильний запис для {file.Path}.");
        }
        if (manifest.Launcher is { } l && (l.Version is null || l.Size < 0 || !IsSha256(l.Sha256)))
            throw new ManifestException("Список файлів гри містить неправильний запис лаунчера.");
        return manifest;
    }

    static bool IsSha256(string? hex) => hex is not null && Regex.IsMatch(hex, "^[0-9a-f]{64}$");
}

/// <param name="Sha256">SHA-256 вмісту, малими шістнадцятковими літерами.</param>
public sealed record ManifestFile(string Path, long Size, string Sha256);

/// <summary>Новий лаунчер у маніфесті: версія, хеш і розмір виконуваного файлу.</summary>
public sealed record LauncherPackage(Version Version, string Sha256, long Size);

public sealed class ManifestException(string message, Exception? inner = null) : Exception(message, inner);
