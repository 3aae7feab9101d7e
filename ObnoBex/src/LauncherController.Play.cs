using System.Diagnostics;
using ObnoBex.Core;

namespace ObnoBex;

public sealed partial class LauncherController
{
    // --- play, Rockstar Editor and repair: sync, find GTA V, start the game and follow it in ---
    private async Task PlayAsync(bool launchGame, bool forceRehash, bool editor = false)
    {
        if (_launching || _installing) return;
        if (launchGame && _session is null)
        {
            _post(new { type = "notice", message = "Спершу увійдіть через Discord." });
            return;
        }

        _launching = true;
        _launchCts = new CancellationTokenSource();
        var ct = _launchCts.Token;
        CancellationTokenSource? watchdog = null;
        try
        {
            var clientDir = _settings.ResolvedClientDirectory;
            if (_settings.ManifestUrl.Length > 0) await SyncAsync(clientDir, forceRehash, ct);
            var assets = await SyncAssetsAsync(forceRehash, ct);
            if (!launchGame)
            {
                Launch("ready", percent: 100, message: "Файли гри перевірено — усе готово до гри.");
                return;
            }

            var ini = CitizenIni.PathIn(clientDir);
            var gta = GameLocator.Find(_prefs.GtaPath, CitizenIni.Read(ini, "IVPath"));
            if (gta is null)
            {
                Launch("failed", message: "Не знайдено GTA V. Вкажіть папку гри: «Налаштування» → «Папка GTA V».");
                return;
            }
            CitizenIni.Write(ini, "IVPath", gta);

            // The game has GameStartTimeout to show its first sign of life, then GameStallTimeout
            // between any two of its reports.
            watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);
            watchdog.CancelAfter(GameStartTimeout);
            var lastPost = Stopwatch.StartNew();
            _inGameStart = true;
            await new GameLauncher(clientDir).RunAsync(_settings.ServerAddress, assets, _session!.Token, editor,
                p => _window.Dispatcher.BeginInvoke(() =>
                {
                    if (p.Stage != LaunchStage.Starting) watchdog.CancelAfter(GameStallTimeout);
                    ReportGame(p, lastPost);
                }),
                watchdog.Token);
            watchdog.CancelAfter(Timeout.InfiniteTimeSpan);
            Log.Write(editor ? "Rockstar Editor started" : "in game on " + _settings.ServerAddress);
        }
        catch (GameLaunchException ex)
        {
            Log.Write("game start failed: " + ex.Message + (ex.ConnectError is { } c ? " / " + c : ""));
            Launch("failed", message: ex.ConnectError is { } error ? ConnectErrorText(error) : ex.Message);
        }
        catch (OperationCanceledException) when (watchdog?.IsCancellationRequested == true && !ct.IsCancellationRequested)
        {
            Log.Write("game start timed out");
            Launch("failed", message: "Гра не відповідає. Закрийте її і спробуйте запустити ще раз.");
        }
        catch (OperationCanceledException)
        {
            // Not cancelled by the player: the launcher is restarting after its own update.
            if (ct.IsCancellationRequested)
                Launch("cancelled", message: _inGameStart ? "Запуск гри скасовано." : "Оновлення зупинено.");
        }
        catch (SyncException ex)
        {
            Log.Write("sync failed: " + ex.Message + (ex.InnerException is null ? "" : " / " + ex.InnerException.Message));
            Launch("failed", message: ex.Message);
        }
        catch (Exception ex)
        {
            Log.Write("play failed: " + ex);
            Launch("failed", message: "Не вдалося запустити гру: " + ex.Message);
        }
        finally
        {
            _inGameStart = false;
            _launching = false;
            _launchCts.Dispose();
            _launchCts = null;
        }
    }
}
