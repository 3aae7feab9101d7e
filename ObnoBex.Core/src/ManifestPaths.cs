namespace ObnoBex.Core;

/// <summary>
/// Шляхи з маніфесту і з state.json: завжди відносні, з "/", і ніколи не виходять за межі
/// папки клієнта.
/// </summary>
public static class ManifestPaths
{
    /// <summary>Ключ у state.json: роздільники "/", без порожніх частин і "./".</summary>
    public static string Normalize(string path) =>
        string.Join('/', path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).Where(p => p != "."));

    public static bool IsValidRelativePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.StartsWith('/') || path.StartsWith('\\'))
            return false;
        var parts = Normalize(path).Split('/');
        // ":" would name a drive or an alternate data stream on Windows.
        return parts.Length > 0 && parts[0].Length > 0 && parts.All(p =>
            p != ".." && !p.Contains(':') && p.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && p.Trim().Length > 0);
    }

    /// <summary>Повний шлях у папці <paramref name="root"/>; шлях, що виходить за неї, не розв'язується.</summary>
    public static string Resolve(string root, string relative)
    {
        var full = Path.GetFullPath(root);
        if (!IsValidRelativePath(relative)) throw new ManifestException($"Неприпустимий шлях у списку файлів: {relative}");
        var path = Path.GetFullPath(Path.Combine(full, Normalize(relative).Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(Path.TrimEndingDirectorySeparator(full) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ManifestException($"Неприпустимий шлях у списку файлів: {relative}");
        return path;
    }
}
