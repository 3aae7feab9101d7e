/*
 * Finds the game folder by walking a lazily produced sequence of candidate paths and returning the
 * first one that passes IsGtaFolder. Candidates come in a fixed order: the caller's preference,
 * the ini path, several registry values, Steam library folders parsed from libraryfolders.vdf, and
 * finally the install locations from Epic manifests. Because the sequence is an iterator, later
 * sources, such as file reads, run only when every earlier candidate fails the check. Null or
 * blank candidates are allowed, since the check rejects them.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ObnoBex.Core;

/// <summary>Пошук папки з встановленою GTA V.</summary>
[SupportedOSPlatform("windows")]
public static class GameLocator
{
    /// <summary>
    /// A folder qualifies only if both marker files sit directly in it; null or whitespace
    /// short-circuits before any file access.
    /// </summary>
    public static bool IsGtaFolder(string? path) =>
        !string.IsNullOrWhiteSpace(path) &&
        File.Exists(Path.Combine(path, "GTA5.exe")) &&
        File.Exists(Path.Combine(path, "x64a.rpf"));

    /// <summary>
    /// Перша папка з грою серед кандидатів: спершу <paramref name="preferred"/>, далі шлях з ini,
    /// записи реєстру, бібліотеки Steam і маніфести Epic.
    /// </summary>
    public static string? Find(string? preferred, string? iniPath) =>
        Candidates(preferred, iniPath).FirstOrDefault(IsGtaFolder);

    static IEnumerable<string?> Candidates(string? preferred, string? iniPath)
    {
        yield return preferred;
        yield return iniPath;
        // Registry.GetValue returns null when the key or value is missing, and the as string cast
        // also turns non-string values into null.
        yield return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V",
            "InstallFolder", null) as string;
        var steam = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Rockstar Games\GTAV",
            "InstallFolderSteam", null) as string;
        // Only this value is passed through TrimGtavSuffix before it is offered.
        yield return steam is null ? null : TrimGtavSuffix(steam);
        yield return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Rockstar Games\GTAV",
            "InstallFolderEpic", null) as string;
        yield return Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 271590",
            "InstallLocation", null) as string;

        // Each library contributes two possible folder names under steamapps\common.
        foreach (var library in SteamLibraries())
        {
            yield return Path.Combine(library, "steamapps", "common", "Grand Theft Auto V");
            yield return Path.Combine(library, "steamapps", "common", "Grand Theft Auto V Legacy");
        }

        foreach (var install in EpicInstalls())
            yield return install;
    }

    /// <summary>Шлях, що закінчується на "\GTAV", замінюємо на сусідню папку "Grand Theft Auto V".</summary>
    static string TrimGtavSuffix(string path) =>
        path.EndsWith(@"\GTAV", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(path) + @"\Grand Theft Auto V"
            : path;

    /// <summary>
    /// Бібліотеки Steam з libraryfolders.vdf. Розбір навмисно спрощений: регулярний вираз по
    /// "path" "...".
    /// </summary>
    static IEnumerable<string> SteamLibraries()
    {
        var steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
        if (string.IsNullOrEmpty(steam)) yield break;
        // Forward slashes in the registry value are normalised, and the Steam root itself is
        // yielded first as a library.
        steam = steam.Replace('/', '\\');
        yield return steam;

        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        string contents;
        // A missing vdf gives an empty string, so only the root is produced; an IOException ends
        // the enumeration.
        try { contents = File.Exists(vdf) ? File.ReadAllText(vdf) : ""; }
        catch (IOException) { yield break; }

        // Each "path" "value" pair yields its value with the file's doubled backslashes collapsed,
        // so D:\\SteamLibrary becomes D:\SteamLibrary.
        foreach (Match match in Regex.Matches(contents, @"""path""\s+""([^""]+)"""))
            yield return match.Groups[1].Value.Replace(@"\\", @"\");
    }

    /// <summary>Встановлення з маніфестів Epic Games Launcher.</summary>
    /// <remarks>
    /// Беремо лише маніфести, чия назва починається з "Grand Theft Auto V".
    /// </remarks>
    static IEnumerable<string> EpicInstalls()
    {
        // The manifests live under the common application data folder; if that folder is absent,
        // nothing is yielded.
        var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(manifests)) yield break;

        foreach (var file in Directory.EnumerateFiles(manifests, "*.item"))
        {
            string? location = null;
            try
            {
                // Each .item file is parsed as JSON; a file that cannot be read or parsed is
                // skipped without stopping the loop.
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                if (document.RootElement.TryGetProperty("DisplayName", out var name) &&
                    name.GetString()?.StartsWith("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase) == true &&
                    document.RootElement.TryGetProperty("InstallLocation", out var value))
                {
                    location = value.GetString();
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }

            // The yield sits outside the try, because C# does not allow yield return inside a try
            // block that has a catch clause.
            if (location is not null)
                yield return location;
        }
    }
}
