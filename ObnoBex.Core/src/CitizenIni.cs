namespace ObnoBex.Core;

/// <summary>Налаштування клієнта гри (<c>CitizenFX.ini</c>): рядки <c>ключ=значення</c> у розділі [Game].</summary>
public static class CitizenIni
{
    const string Section = "[Game]";

    public static string PathIn(string clientDir) => Path.Combine(clientDir, "CitizenFX.ini");

    /// <summary>Значення ключа, або null, коли файлу чи ключа немає.</summary>
    public static string? Read(string path, string key)
    {
        try
        {
            return File.ReadLines(path).Select(l => l.Split('=', 2)).Where(p => p.Length == 2 && p[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1].Trim()).FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Замінює значення ключа або додає його в розділ [Game]; решта файлу лишається як була.</summary>
    public static void Write(string path, string key, string value)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var at = lines.FindIndex(l => l.Split('=', 2) is [var k, _] && k.Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) lines[at] = $"{key}={value}";
        else
        {
            var section = lines.FindIndex(l => l.Trim().Equals(Section, StringComparison.OrdinalIgnoreCase));
            if (section < 0) lines.Insert(section = 0, Section);
            lines.Insert(section + 1, $"{key}={value}");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, lines);
    }
}
