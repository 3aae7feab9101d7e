using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ObnoBex.Core;

/// <summary>
/// Встановлення лаунчера й файлів гри в обрану папку, перенесення їх в іншу і видалення.
/// Ярлики й запис у «Програмах і засобах» — лише у Windows; решта працює будь-де.
/// </summary>
public static class Installer
{
    public const string ProductName = "ZenleRa";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName;

    /// <param name="Desktop">Ярлик на робочому столі.</param>
    /// <param name="StartMenu">Ярлик у меню «Пуск».</param>
    /// <param name="UninstallEntry">Запис у «Програмах і засобах», що запускає <c>--uninstall</c>.</param>
    public sealed record Options(bool Desktop, bool StartMenu, bool UninstallEntry);

    /// <summary>Папка клієнта гри під коренем встановлення.</summary>
    public static string ClientDir(string root) => Path.Combine(root, "client");

    /// <summary>Папка автопаку під коренем встановлення.</summary>
    public static string AssetsDir(string root) => Path.Combine(root, "assets");

    /// <summary>Типовий корінь; у пісочниці — всередині неї.</summary>
    public static string DefaultRoot => Path.Combine(LauncherPaths.Sandbox ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Programs"), ProductName);

    public static string CurrentRoot(UserPreferences prefs) => string.IsNullOrEmpty(prefs.InstallDir) ? DefaultRoot : prefs.InstallDir;

    /// <summary>Обрана папка стає коренем, якщо вона вже наша; інакше корінь — її підпапка ZenleRa.</summary>
    public static string ResolveRoot(string picked)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(picked));
        return string.Equals(Path.GetFileName(full), ProductName, StringComparison.OrdinalIgnoreCase) || Directory.Exists(ClientDir(full))
            ? full : Path.Combine(full, ProductName);
    }

    public static bool SamePath(string? a, string? b) =>
        a is not null && b is not null && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);

    static string LauncherIn(string root) => Path.Combine(root, ProductName + ".exe");

    /// <summary>Переносна копія: поруч із нею лежить файл <c>portable</c>.</summary>
    public static bool IsPortable(string? exePath) =>
        exePath is not null && File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(exePath))!, "portable"));

    public static bool IsRunningInstalled(UserPreferences prefs, string? exePath) =>
        !string.IsNullOrEmpty(prefs.InstallDir) && SamePath(exePath, LauncherIn(prefs.InstallDir));

    /// <summary>Встановлена копія, коли запущено іншу; інакше null.</summary>
    public static string? OtherInstalledExe(UserPreferences prefs, string exePath) =>
        !string.IsNullOrEmpty(prefs.InstallDir) && File.Exists(LauncherIn(prefs.InstallDir)) && !IsRunningInstalled(prefs, exePath)
            ? LauncherIn(prefs.InstallDir) : null;

    /// <summary>Чому в цю папку не можна встановити, або null.</summary>
    public static string? CheckRoot(string root, UserPreferences prefs)
    {
        if (!Path.IsPathFullyQualified(root)) return "Оберіть папку на диску.";
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
        {
            var system = Environment.GetFolderPath(folder);
            if (system.Length > 0 && IsInside(root, system))
                return "Ця папка потребує прав адміністратора. Оберіть іншу, наприклад D:\\Games.";
        }
        if (!string.IsNullOrEmpty(prefs.GtaPath) && IsInside(root, prefs.GtaPath))
            return "Не встановлюйте Sunvale RP у папку GTA V — оберіть окрему папку.";
        try { Directory.CreateDirectory(root); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return NoWrite; }
        return ClientSync.CanWriteTo(root) ? null : NoWrite;
    }

    const string NoWrite = "Немає дозволу на запис у цю папку. Оберіть іншу.";

    static bool IsInside(string path, string folder) =>
        SamePath(path, folder) || Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Вільне місце на диску кореня; від'ємне, коли невідомо.</summary>
    public static long FreeBytes(string root)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace; }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException) { return -1; }
    }

    /// <summary>Чи вже є завантажені файли гри в цьому корені (однаково для будь-яких налаштувань гравця).</summary>
    public static bool HasFilesFor(string root, UserPreferences prefs) =>
        File.Exists(ClientSync.StateFileIn(ClientDir(root)));

    /// <summary>Скільки байтів файлів гри перейде з поточного кореня в <paramref name="root"/>.</summary>
    public static long BytesToCopy(string root, UserPreferences prefs)
    {
        var current = CurrentRoot(prefs);
        if (SamePath(root, current) || HasFilesFor(root, prefs)) return 0;
        return Content(current).Sum(dir => Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0);
    }

    static string[] Content(string root) => [ClientDir(root), AssetsDir(root)];

    /// <summary>
    /// Копіює лаунчер у корінь, переносить уже завантажені файли гри (спершу копія з прогресом,
    /// потім видалення старих), робить ярлики і запис для видалення, записує корінь у
    /// <paramref name="prefs"/> (зберігає викликач). Після збою файли лишаються на старому місці.
    /// </summary>
    /// <returns>Шлях до встановленого лаунчера.</returns>
    public static string Install(string root, string currentExe, UserPreferences prefs, Options options,
                                 Action<string> log, Action<long, long> progress)
    {
        root = Path.GetFullPath(root);
        Directory.CreateDirectory(root);
        var launcher = LauncherIn(root);
        if (!SamePath(launcher, currentExe)) File.Copy(currentExe, launcher, overwrite: true);

        var old = CurrentRoot(prefs);
        if (!SamePath(old, root) && !HasFilesFor(root, prefs))
        {
            var total = BytesToCopy(root, prefs);
            long done = 0;
            var moves = Content(old).Zip(Content(root)).Where(m => Directory.Exists(m.First)).ToList();
            try
            {
                foreach (var (from, to) in moves)
                    foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
                    {
                        var target = Path.Combine(to, Path.GetRelativePath(from, file));
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        File.Copy(file, target, overwrite: true);
                        // The copy keeps the write time, so the sync's (size, mtime) check still trusts it.
                        File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(file));
                        progress(done += new FileInfo(file).Length, total);
                    }
            }
            catch
            {
                foreach (var (_, to) in moves) TryDeleteDirectory(to);
                throw;
            }
            foreach (var (from, to) in moves)
            {
                log($"moved {from} -> {to}");
                TryDeleteDirectory(from);
            }
        }

        if (OperatingSystem.IsWindows())
        {
            if (options.Desktop) Shortcut(Environment.SpecialFolder.DesktopDirectory, launcher, log);
            if (options.StartMenu) Shortcut(Environment.SpecialFolder.Programs, launcher, log);
            if (options.UninstallEntry)
            {
                using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
                key.SetValue("DisplayName", "Sunvale RP");
                key.SetValue("DisplayIcon", launcher);
                key.SetValue("Publisher", ProductName);
                key.SetValue("InstallLocation", root);
                key.SetValue("UninstallString", $"\"{launcher}\" --uninstall");
                key.SetValue("NoModify", 1);
                key.SetValue("NoRepair", 1);
            }
        }
        prefs.InstallDir = root;
        log("installed into " + root);
        return launcher;
    }

    /// <summary>Ярлики, запис для видалення, лаунчер і файли гри в корені. Саму GTA V не зачіпає.</summary>
    public static void Uninstall(UserPreferences prefs, Action<string> log)
    {
        var root = CurrentRoot(prefs);
        if (OperatingSystem.IsWindows())
        {
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
                File.Delete(Path.Combine(Environment.GetFolderPath(folder), ProductName + ".lnk"));
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        }
        foreach (var dir in Content(root))
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        var launcher = LauncherIn(root);
        if (SamePath(launcher, Environment.ProcessPath)) RemoveLauncherLater(launcher);
        else File.Delete(launcher);
        prefs.InstallDir = null;
        prefs.Save();
        log("uninstalled from " + root);
    }

    /// <summary>Видаляє копію лаунчера, щойно цей процес завершиться (у Windows запущений файл не видалити).</summary>
    public static void RemoveLauncherLater(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.Delete(path);
            return;
        }
        var quoted = path.Replace("'", "''");
        Process.Start(new ProcessStartInfo("powershell.exe",
            $"-NoProfile -WindowStyle Hidden -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '{quoted}' -Force\"")
        { UseShellExecute = false, CreateNoWindow = true });
    }

    [SupportedOSPlatform("windows")]
    static void Shortcut(Environment.SpecialFolder folder, string launcher, Action<string> log)
    {
        try
        {
            // WScript.Shell is Windows' own way to write a .lnk.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            var link = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(folder), ProductName + ".lnk"));
            link.TargetPath = launcher;
            link.WorkingDirectory = Path.GetDirectoryName(launcher);
            link.Save();
        }
        catch (Exception e) { log("shortcut failed: " + e.Message); }
    }

    static void TryDeleteDirectory(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
