using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

namespace ObnoBex.Core;

/// <summary>
/// Оновлення самого лаунчера з пакета в маніфесті: завантажує новий файл, перевіряє розмір і
/// SHA-256, ставить його на місце запущеного (старий стає <c>.old</c>) і запускає з <c>--updated</c>.
/// </summary>
public static class SelfUpdater
{
    public static Version CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);

    public static bool IsNewer(LauncherPackage? package, Version current) =>
        package is not null && Full(package.Version) > Full(current);

    /// <summary>1.2 і 1.2.0.0 — одна версія.</summary>
    static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <param name="launcherPath">Файл, який замінюється; типово — запущений лаунчер.</param>
    public static async Task ApplyAsync(HttpClient http, Uri objectUri, LauncherPackage package, IProgress<double>? progress,
                                        CancellationToken ct, string? launcherPath = null)
    {
        var exe = launcherPath ?? Environment.ProcessPath ?? throw new InvalidOperationException("no process path");
        var fresh = exe + ".new";
        try
        {
            using (var response = await http.GetAsync(objectUri, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var output = File.Create(fresh);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[65536];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0 && done + read <= package.Size)
                {
                    sha.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    progress?.Report(package.Size > 0 ? (double)done / package.Size : 1);
                }
                if (read > 0 || done != package.Size || Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != package.Sha256)
                    throw new SyncException("Завантажений лаунчер пошкоджено. Спробуйте ще раз.");
            }
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(fresh, File.GetUnixFileMode(exe));
        }
        catch
        {
            File.Delete(fresh);
            throw;
        }

        // Windows lets a running program be renamed, not overwritten.
        File.Move(exe, exe + ".old", overwrite: true);
        File.Move(fresh, exe);
        Process.Start(new ProcessStartInfo(exe, "--updated") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
    }

    /// <summary>Прибирає <c>.old</c>, що лишився від попереднього оновлення.</summary>
    public static void CleanupOld()
    {
        try { if (Environment.ProcessPath is { } exe) File.Delete(exe + ".old"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
