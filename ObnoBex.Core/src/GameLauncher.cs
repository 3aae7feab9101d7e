using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace ObnoBex.Core;

public enum LaunchStage { Starting, GameData, Rockstar, Game, Connecting, Resources, Done }

/// <summary>Що клієнт повідомив у рядку стану; відсутні числа — 0, відсутній відсоток — -1.</summary>
public sealed record GameStatus(double Percent, string? Text, string? Phase, long Count, long Total, double Mb);

/// <param name="Status">Подробиці для GameData, Connecting і Resources.</param>
public sealed record LaunchProgress(LaunchStage Stage, GameStatus? Status = null);

/// <summary>Гра не дійшла до сервера: помилка підключення від клієнта, або клієнт закрився.</summary>
public sealed class GameLaunchException(string message, string? connectError = null) : Exception(message)
{
    public string? ConnectError { get; } = connectError;
}

/// <summary>
/// Запускає клієнт гри з папки клієнта (він сам запускає GTA V) і стежить за ним, доки гравець не
/// опиниться на сервері. Клієнт звітує в консоль рядок на звіт, JSON:
/// <c>{"stage":"gamedata","percent":2.4,"text":"…","phase":"…","count":0,"total":0,"mb":0}</c>;
/// стадії — як у <see cref="LaunchStage"/>, а <c>{"stage":"error","error":"…"}</c> — помилка підключення.
/// </summary>
public sealed class GameLauncher(string clientDir)
{
    public const string ClientExe = "SunvaleRP.exe";

    sealed record Line(string? Stage, double Percent = -1, string? Text = null, string? Phase = null, long Count = 0, long Total = 0, double Mb = 0, string? Error = null);

    string PidFile => Path.Combine(clientDir, ClientSync.StateFolderName, "game.pid");

    /// <summary>Чи ще працює клієнт, запущений з цієї папки.</summary>
    public bool IsRunning()
    {
        try
        {
            using var process = Process.GetProcessById(int.Parse(File.ReadAllText(PidFile)));
            return !process.HasExited;
        }
        catch (Exception e) when (e is IOException or FormatException or ArgumentException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Запускає клієнт: на сервер <paramref name="serverAddress"/>, або в Rockstar Editor. Завершується,
    /// коли гравець у грі (Done); гра працює далі. Скасування закриває клієнт.
    /// </summary>
    public async Task RunAsync(string serverAddress, string assetsDir, string token, bool editor, Action<LaunchProgress> report, CancellationToken ct)
    {
        var info = new ProcessStartInfo(Path.Combine(clientDir, ClientExe))
        {
            WorkingDirectory = clientDir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            CreateNoWindow = true,
        };
        if (editor) info.ArgumentList.Add("-editor");
        else { info.ArgumentList.Add("-connect"); info.ArgumentList.Add(serverAddress); }
        if (assetsDir.Length > 0) { info.ArgumentList.Add("-assets"); info.ArgumentList.Add(assetsDir); }
        // The token goes in the environment, where other users' processes can't read it.
        info.Environment["ZENLERA_TOKEN"] = token;

        report(new LaunchProgress(LaunchStage.Starting));
        var process = Process.Start(info) ?? throw new GameLaunchException("Не вдалося запустити гру.");
        Directory.CreateDirectory(Path.GetDirectoryName(PidFile)!);
        File.WriteAllText(PidFile, process.Id.ToString());
        try
        {
            while (await process.StandardOutput.ReadLineAsync(ct) is { } text)
            {
                if (Parse(text) is not { } line) continue;
                if (line.Stage == "error") throw new GameLaunchException("Не вдалося підключитися до сервера.", line.Error ?? "");
                if (!Enum.TryParse<LaunchStage>(line.Stage, true, out var stage)) continue;
                report(new LaunchProgress(stage, stage is LaunchStage.GameData or LaunchStage.Connecting or LaunchStage.Resources
                    ? new GameStatus(line.Percent, line.Text, line.Phase, line.Count, line.Total, line.Mb) : null));
                if (stage != LaunchStage.Done) continue;
                // The game keeps writing to its console: keep reading it, or it would block.
                _ = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null, CancellationToken.None);
                return;
            }
            await process.WaitForExitAsync(ct);
            throw new GameLaunchException($"Гра закрилася до входу на сервер (код {process.ExitCode}).");
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
    }

    static Line? Parse(string text)
    {
        if (!text.TrimStart().StartsWith('{')) return null;
        try { return JsonSerializer.Deserialize<Line>(text, LauncherSettings.Json); }
        catch (JsonException) { return null; }
    }
}
