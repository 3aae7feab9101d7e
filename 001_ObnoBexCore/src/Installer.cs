namespace ObnoBex.Core;

/// <summary>Встановлення лаунчера й файлів гри в обрану папку.</summary>
public static class Installer
{
    /// <summary>Папка клієнта гри під коренем встановлення.</summary>
    public static string ClientDir(string root) => Path.Combine(root, "client");

    /// <summary>Папка автопаку під коренем встановлення.</summary>
    public static string AssetsDir(string root) => Path.Combine(root, "assets");
}
