namespace ObnoBex.Core;

/// <summary>Папки самого лаунчера (не гри).</summary>
public static class LauncherPaths
{
    /// <summary>
    /// Папка пісочниці зі змінної середовища ZENLERA_SANDBOX, або null. Пісочниця має власний
    /// м'ютекс і власну папку даних, тож ніколи не зачіпає дані справжнього гравця.
    /// </summary>
    public static string? Sandbox =>
        Environment.GetEnvironmentVariable("ZENLERA_SANDBOX") is { Length: > 0 } dir ? Path.GetFullPath(dir) : null;

    /// <summary>session.dat, налаштування гравця і журнал.</summary>
    public static string LauncherData => Sandbox ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ZenleRa");

    public static string LogFile => Path.Combine(LauncherData, "launcher.log");
}
