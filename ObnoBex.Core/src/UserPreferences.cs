using System.Text.Json;

namespace ObnoBex.Core;

/// <summary>Вибір гравця: папка встановлення і папка GTA V. Зберігається в папці даних лаунчера.</summary>
public sealed class UserPreferences
{
    public string? InstallDir { get; set; }
    public string? GtaPath { get; set; }

    public static string FilePath => Path.Combine(LauncherPaths.LauncherData, "preferences.json");

    /// <summary>Відсутній або пошкоджений файл дає типові значення.</summary>
    public static UserPreferences Load()
    {
        try { return JsonSerializer.Deserialize<UserPreferences>(File.ReadAllBytes(FilePath), LauncherSettings.Json) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(LauncherPaths.LauncherData);
        File.WriteAllBytes(FilePath, JsonSerializer.SerializeToUtf8Bytes(this, LauncherSettings.Json));
    }
}
