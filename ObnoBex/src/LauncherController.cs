/*
 * Connects the launcher's web page to sign-in, game-file syncing, launcher self-updates,
 * first-time install and status panels. The page sends action strings to Handle, which starts the
 * matching task. Every result goes back to the page as an anonymous object through the post
 * callback, each one tagged with a "type" field. Shared flags such as _launching and _installing
 * keep launching, installing and updating from overlapping. OnReadyAsync must run first: it starts
 * the server poll, loads news, and decides between the setup screen and session restore.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using ObnoBex.Core;

namespace ObnoBex;

public sealed partial class LauncherController : IDisposable
{
    /// <summary>
    /// Upper bound passed to the browser sign-in flow; when it runs out, the login ends like any
    /// other failure.
    /// </summary>
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(5);

    private readonly MainWindow _window;
    /// <summary>
    /// Delivers every message to the page; each call passes one anonymous object whose "type" field
    /// selects the handler on the page side.
    /// </summary>
    private readonly Action<object> _post;
    private readonly LauncherSettings _settings;
    private readonly UserPreferences _prefs;
    /// <summary>
    /// Shared by sign-in, manifest and file downloads, news, server status and the self-updater.
    /// </summary>
    private readonly HttpClient _http;
    private readonly AuthClient _auth;
    /// <summary>
    /// Polls server status every 30 seconds once OnReadyAsync starts it.
    /// </summary>
    private readonly DispatcherTimer _serverTimer;

    /// <summary>
    /// The signed-in player, or null when signed out; SendAuth and SendDiagnostics read it to show
    /// the account.
    /// </summary>
    private RoyalSession? _session;
    /// <summary>
    /// Non-null only while a sign-in runs, so it doubles as the guard against a second concurrent
    /// LoginAsync.
    /// </summary>
    private CancellationTokenSource? _loginCts;
    private CancellationTokenSource? _launchCts;
    /// <summary>
    /// Set while a launch or a launcher update is underway; setup and the background update check
    /// refuse to start while it is set.
    /// </summary>
    private bool _launching;
    private bool _inGameStart;
    /// <summary>
    /// Fixed at startup; a portable copy never shows the setup screen and cannot reopen it from
    /// settings.
    /// </summary>
    private readonly bool _portable;

    /// <summary>
    /// Builds settings, preferences and HTTP clients; no network call happens until the page
    /// reports "ready".
    /// </summary>
    public LauncherController(MainWindow window, Action<object> post)
    {
        _window = window;
        _post = post;

        // Falls back to the app base directory when the process path is unknown, so launcher.json
        // is still looked for somewhere.
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        // The embedded defaults are read first and launcher.json beside the exe is layered over
        // them, so a local file only needs the keys it changes.
        using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.default.json")!))
            _settings = LauncherSettings.LoadLayered(reader.ReadToEnd(), Path.Combine(exeDir, "launcher.json"));

        _prefs = UserPreferences.Load();
        _portable = Installer.IsPortable(Environment.ProcessPath);
        // The stored install root replaces the configured one when this copy is the installed one,
        // or when it is portable and the stored root already holds a client folder.
        if (Installer.IsRunningInstalled(_prefs, Environment.ProcessPath)
            || (_portable && _prefs.InstallDir is string dir && dir.Length > 0 && Directory.Exists(Installer.ClientDir(dir))))
            _settings.InstallRoot = _prefs.InstallDir;

        // Connections are recycled every five minutes, which keeps long-lived pooled sockets from
        // outliving DNS changes; each request, downloads included, may take up to 30 minutes.
        _http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        }) { Timeout = TimeSpan.FromMinutes(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"ObnoBex/{SelfUpdater.CurrentVersion}");
        _auth = new AuthClient(_http, _settings.AuthBaseUri);

        _serverTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The tick handler is async void in effect, so the timer never waits for a slow status
        // query before the next tick.
        _serverTimer.Tick += async (_, _) => await RefreshServerAsync();

        Log.Write($"server {_settings.ServerAddress}, auth {_settings.AuthUrl}, manifest {(_settings.ManifestUrl.Length > 0 ? _settings.ManifestUrl : "(none: dev client)")}, client {_settings.ResolvedClientDirectory}");
    }

    /// <summary>
    /// Async actions are started and their tasks discarded, so this method returns at once and
    /// exceptions inside those tasks do not reach it. Unknown action names are ignored.
    /// </summary>
    public void Handle(string action, string? value)
    {
        switch (action)
        {
            // The "play" and "editor" actions sync files and start the game, while "repair" forces
            // a full rehash and never launches.
            case "ready": _ = OnReadyAsync(); break;
            case "login": _ = LoginAsync(); break;
            case "cancelLogin": _loginCts?.Cancel(); break;
            case "logout": _ = LogoutAsync(); break;
            case "play": _ = PlayAsync(launchGame: true, forceRehash: false); break;
            case "editor": _ = PlayAsync(launchGame: true, forceRehash: false, editor: true); break;
            case "repair": _ = PlayAsync(launchGame: false, forceRehash: true); break;
            case "cancelLaunch": _launchCts?.Cancel(); break;
            case "pickGta": PickGtaFolder(); break;
            case "setupPick": PickInstallFolder(); break;
            case "setupInstall": _ = InstallAsync(value); break;
            case "setupOpen": OpenSetupFromSettings(); break;
            case "setupCancel": CancelSetup(); break;
            case "getDiagnostics": SendDiagnostics(); break;
            case "openLogs": MainWindow.OpenFolder(LauncherPaths.LauncherData); break;
            case "openClientFolder": MainWindow.OpenFolder(_settings.ResolvedClientDirectory); break;
            case "openLink": MainWindow.OpenExternal(value is null ? null : _settings.GetLink(value)); break;
            case "refreshServer": _ = RefreshServerAsync(); break;
            case "minimize": _window.WindowState = WindowState.Minimized; break;
            // Cancels any running launch before closing so the launch task can unwind.
            case "close": _launchCts?.Cancel(); _window.Close(); break;
            case "drag": _window.BeginDrag(); break;
        }
    }

    // --- page load: restore session, refresh server + news ---
    private async Task OnReadyAsync()
    {
        // Posts version, server and the link keys that resolve, then runs the server query and
        // news in parallel with the session or setup flow.
        Log.Write("ui ready");
        // Only link keys for which GetLink returns a value are listed, so the page never shows a
        // button without a target.
        _post(new
        {
            type = "info",
            version = SelfUpdater.CurrentVersion.ToString(3),
            server = _settings.ServerAddress,
            links = _settings.Links.Where(l => _settings.GetLink(l.Key) is not null).Select(l => l.Key).ToArray(),
        });

        _serverTimer.Start();
        var serverTask = RefreshServerAsync();
        var newsTask = LoadNewsAsync();

        // not installed yet: the setup screen comes first
        if (_settings.ManifestUrl.Length > 0 && !_portable
            && !Installer.IsRunningInstalled(_prefs, Environment.ProcessPath))
        {
            _setupRoot = Installer.CurrentRoot(_prefs);
            SendSetup();
            await Task.WhenAll(serverTask, newsTask);
            return;
        }

        // The "--setup" argument reopens the setup screen on an installed copy;
        // OpenSetupFromSettings still applies its own refusals.
        if (Environment.GetCommandLineArgs().Contains("--setup")) OpenSetupFromSettings();

        await CheckStoredSessionAsync();

        await Task.WhenAll(serverTask, newsTask);
        // Runs after the other startup work so an update check never races the first session
        // check.
        await CheckLauncherUpdateAsync();
    }

    /// <summary>
    /// Restores the saved session, checks it with the site, and posts signedIn or signedOut.
    /// </summary>
    private async Task CheckStoredSessionAsync()
    {
        var stored = SessionVault.Load();
        Log.Write(stored is not null
            ? $"saved login discord:{stored.DiscordId}, valid until {stored.ExpiresAt:u}"
            : $"no saved login{(SessionVault.LastLoadProblem is { } p ? $" (unreadable: {p})" : "")}");

        // A missing, unreadable or expired session is wiped so the next start does not try it
        // again.
        if (stored is null || stored.IsExpired(DateTimeOffset.UtcNow))
        {
            SessionVault.Clear();
            SendAuth("signedOut");
            return;
        }

        SendAuth("checking");
        var (status, info) = await _auth.CheckDetailedAsync(stored.Token, CancellationToken.None);
        switch (status)
        {
            case AuthClient.SessionStatus.Valid:
                // Keeps the stored token but takes the fresher name and expiry from the site when
                // it returns them, then saves the merged session.
                _session = stored with
                {
                    Username = info?.Username ?? stored.Username,
                    ExpiresAt = info?.ExpiresAt ?? stored.ExpiresAt,
                };
                SessionVault.Save(_session);
                SendAuth("signedIn");
                break;
            // Any other status (invalid, unknown) falls to the default branch and clears the saved
            // session.
            case AuthClient.SessionStatus.NetworkError:
                // can't reach the site right now: keep the saved session and let the player in
                _session = stored;
                SendAuth("signedIn");
                break;
            case AuthClient.SessionStatus.Banned:
                SessionVault.Clear();
                SendAuth("signedOut", message: "Цей обліковий запис Discord заблоковано на Sunvale RP.");
                break;
            default:
                SessionVault.Clear();
                SendAuth("signedOut", message: "Сесія завершилась — увійдіть ще раз.");
                break;
        }
    }

    /// <summary>
    /// Every auth message carries the current user, so _session must be updated before this is
    /// called.
    /// </summary>
    private void SendAuth(string state, string? message = null, string? mode = null)
    {
        _post(new
        {
            type = "auth",
            state,
            message,
            mode,
            user = _session is null ? null : new { id = _session.DiscordId, name = _session.Username },
        });
    }

    // --- login: open the player's browser, then talk to the site's local socket (no copy-paste) ---
    private async Task LoginAsync()
    {
        // A second login request while one is running is ignored; "cancelLogin" cancels the
        // running one instead.
        if (_loginCts is not null) return;
        _loginCts = new CancellationTokenSource();
        SendAuth("signingIn");
        try
        {
            // The step callback may arrive off the UI thread, so it is marshalled through the
            // dispatcher before posting.
            var session = await _auth.SignInAsync(
                new DiscordApp("discord-ipc-"),
                uri => MainWindow.OpenExternal(uri.AbsoluteUri),
                step => _window.Dispatcher.BeginInvoke(() => SendAuth("signingIn", mode: step)),
                LoginTimeout,
                _loginCts.Token);
            _session = session;
            SessionVault.Save(session);
            Log.Write("signed in as discord:" + session.DiscordId);
            SendAuth("signedIn");
            _window.BringToFront();
        }
        catch (AuthException ex)
        {
            // AuthException messages are shown to the player as they are; other failures get a
            // generic message and a full log line.
            Log.Write("login failed: " + ex.Message + (ex.InnerException is null ? "" : " / " + ex.InnerException.Message));
            SendAuth("signedOut", ex.Message);
            _window.BringToFront();
        }
        catch (OperationCanceledException)
        {
            // A cancel by the player or by Dispose returns to signedOut with no message.
            SendAuth("signedOut");
        }
        catch (Exception ex)
        {
            Log.Write("login error: " + ex);
            SendAuth("signedOut", "Не вдалося увійти. Спробуйте ще раз.");
        }
        finally
        {
            // Clearing the source here, whatever the outcome, is what allows the next login.
            _loginCts.Dispose();
            _loginCts = null;
        }
    }

    /// <summary>
    /// The server-side logout runs first, but the local session and vault are cleared whatever it
    /// returns.
    /// </summary>
    private async Task LogoutAsync()
    {
        if (_session is { } s)
            await _auth.LogoutAsync(s.Token, CancellationToken.None);
        _session = null;
        SessionVault.Clear();
        Log.Write("signed out by the player");
        SendAuth("signedOut");
    }

    // --- play: what the game reports while starting and connecting ---
    private void ReportGame(LaunchProgress p, Stopwatch lastPost)
    {
        switch (p.Stage)
        {
            case LaunchStage.Starting:
                Launch("starting");
                break;
            case LaunchStage.GameData when p.Status is { } status:
                // the in-between percentages come fast: throttle them, the ends always go through
                if (lastPost.ElapsedMilliseconds < 150 && status.Percent is > 0 and < 100) return;
                lastPost.Restart();
                Launch("gamedata",
                    percent: status.Percent >= 0 ? (int)Math.Clamp(status.Percent, 0, 100) : null,
                    message: GameDataText(status.Text),
                    detail: GameDataDetail(status.Phase));
                break;
            case LaunchStage.Rockstar:
                Launch("rockstar");
                break;
            case LaunchStage.Game:
                Launch("game");
                break;
            case LaunchStage.Done:
                Launch("done");
                break;
            case LaunchStage.Connecting when p.Status is { } status:
                // A Total of zero or less sends no percent; otherwise Count of Total goes through
                // Percent, so 3 of 12 shows 25.
                Launch("connect",
                    percent: status.Total > 0 ? Percent(status.Count, status.Total) : null,
                    message: ConnectText(status.Text));
                break;
            case LaunchStage.Resources when p.Status is { } status:
                // Resource updates are throttled to one per 120 ms, except the "mount" phase,
                // which always passes.
                if (lastPost.ElapsedMilliseconds < 120 && status.Phase != "mount") return;
                lastPost.Restart();
                var message = status.Phase switch
                {
                    "download" => "Завантажуємо оновлення ресурсів…",
                    "verify" => "Перевіряємо ресурси…",
                    _ => "Готуємо ресурси сервера…",
                };
                Launch("resources",
                    percent: Percent(status.Count, status.Total),
                    message: message,
                    detail: status.Mb > 0.05 ? "Оновлення: " + status.Mb.ToString("0.0", CultureInfo.InvariantCulture) + " МБ" : null);
                break;
        }
    }

    /// <summary>
    /// Fetches the client manifest and either updates the launcher or syncs the client folder,
    /// trying the fallback CDN on a SyncException.
    /// </summary>
    private Task SyncAsync(string clientDir, bool forceRehash, CancellationToken ct)
        => WithCdnFallback(_settings.ManifestUrl, _settings.ManifestFallbackUrl, async manifestUrl =>
        {
            var sync = new ClientSync(_http, clientDir, manifestUrl, _settings.ManifestPublicKey);
            Launch("sync", percent: 0, message: "Отримуємо список файлів…");
            var manifest = await sync.FetchManifestAsync(ct);
            // A newer launcher in the manifest takes priority: the files are not synced, and the
            // update ends by shutting the launcher down.
            if (SelfUpdater.IsNewer(manifest.Launcher, SelfUpdater.CurrentVersion))
            {
                await UpdateLauncherAsync(sync, manifest.Launcher!, ct);
                return;
            }
            var result = await sync.SyncAsync(manifest, SyncProgressReporter("Перевіряємо файли гри…", "Завантажуємо оновлення…", "Файли гри готові"), forceRehash, ct);
            Log.Write($"sync {result.Version} from {manifestUrl.Authority}: {result.FilesChecked} files, {result.FilesDownloaded} downloaded ({Mb(result.BytesDownloaded)} MB), {result.FilesRemoved} removed");
        }, ct);

    /// <summary>Syncs the car pack into its own folder.
    /// Returns the folder, or "" when this build has no pack; sync failures fall back to whatever is already there.</summary>
    private async Task<string> SyncAssetsAsync(bool forceRehash, CancellationToken ct)
    {
        // An empty assets manifest URL means this build has no pack, so nothing is synced and ""
        // is returned.
        if (_settings.AssetsManifestUrl.Length == 0) return "";
        var dir = _settings.ResolvedAssetsDirectory;
        try
        {
            await WithCdnFallback(_settings.AssetsManifestUrl, _settings.AssetsManifestFallbackUrl, async manifestUrl =>
            {
                var sync = new ClientSync(_http, dir, manifestUrl, _settings.ManifestPublicKey);
                Launch("sync", percent: 0, message: "Перевіряємо ресурси сервера…");
                var manifest = await sync.FetchManifestAsync(ct);
                var result = await sync.SyncAsync(manifest, SyncProgressReporter("Перевіряємо ресурси сервера…", "Завантажуємо ресурси сервера…", "Ресурси сервера готові"), forceRehash, ct);
                Log.Write($"assets {result.Version} from {manifestUrl.Authority}: {result.FilesChecked} files, {result.FilesDownloaded} downloaded ({Mb(result.BytesDownloaded)} MB), {result.FilesRemoved} removed");
            }, ct);
        }
        catch (Exception ex) when (ex is SyncException or IOException or UnauthorizedAccessException or HttpRequestException && !ct.IsCancellationRequested)
        {
            Log.Write("assets sync failed, cars will stream from the server: " + ex.Message);
        }
        // A failed sync still returns the folder when it exists, so any earlier copy keeps being
        // used.
        return Directory.Exists(dir) ? dir : "";
    }

    /// <summary>
    /// Each reporter has its own throttle stopwatch and speed meter, so the client and asset syncs
    /// do not share timing.
    /// </summary>
    private IProgress<SyncProgress> SyncProgressReporter(string checkMessage, string downloadMessage, string doneMessage)
    {
        var lastPost = Stopwatch.StartNew();
        var speed = new SpeedMeter();
        return new Progress<SyncProgress>(p =>
        {
            // hashing and downloading report for every single file — those would flood the WebView, so throttle them; "done" always goes through
            if (p.Phase is SyncPhase.Check or SyncPhase.Download && lastPost.ElapsedMilliseconds < 120) return;
            lastPost.Restart();

            switch (p.Phase)
            {
                case SyncPhase.Check:
                    // Check progress is measured in bytes hashed, not file count; the count
                    // appears only in the detail line.
                    Launch("sync", percent: Percent(p.BytesDone, p.BytesTotal),
                        message: checkMessage, detail: $"{p.FilesDone} з {p.FilesTotal} файлів");
                    break;
                case SyncPhase.Download:
                    // Speed comes from the rolling meter; a zero result (less than half a second
                    // of data) hides the speed part.
                    var bytesPerSecond = speed.Sample(p.BytesDone);
                    Launch("download", percent: Percent(p.BytesDone, p.BytesTotal),
                        message: downloadMessage,
                        detail: Mb(p.BytesDone) + " / " + Mb(p.BytesTotal) + " МБ"
                                + (bytesPerSecond > 0 ? $" · {bytesPerSecond / 1_048_576.0:0.0} МБ/с" : ""));
                    break;
                case SyncPhase.Done:
                    Launch("download", percent: 100, message: doneMessage);
                    break;
            }
        });
    }

    /// <summary>
    /// Downloads the launcher object named by its SHA-256 from the same store as the manifest,
    /// applies it and shuts the app down.
    /// </summary>
    private async Task UpdateLauncherAsync(ClientSync sync, LauncherPackage package, CancellationToken ct)
    {
        Log.Write($"launcher update {SelfUpdater.CurrentVersion} -> {package.Version}");
        Launch("launcherUpdate", percent: 0, message: $"Оновлюємо лаунчер до версії {package.Version}…");
        await SelfUpdater.ApplyAsync(
            _http, sync.ObjectUri(package.Sha256), package,
            new Progress<double>(f => Launch("launcherUpdate", percent: (int)(f * 100), message: $"Оновлюємо лаунчер до версії {package.Version}…")),
            ct);
        Log.Write("launcher updated, restarting");
        _window.Dispatcher.Invoke(() => Application.Current.Shutdown());
        // Thrown after shutdown so callers unwind as if cancelled instead of going on with the
        // sync or launch.
        throw new OperationCanceledException();
    }

    /// <summary>
    /// Background check for a newer launcher, run after startup and after an in-place install;
    /// skipped for dev builds and while launching or installing.
    /// </summary>
    private async Task CheckLauncherUpdateAsync()
    {
        if (_settings.ManifestUrl.Length == 0 || _launching || _installing) return;
        bool updating = false;
        try
        {
            var sync = new ClientSync(_http, _settings.ResolvedClientDirectory, new Uri(_settings.ManifestUrl), _settings.ManifestPublicKey);
            var manifest = await sync.FetchManifestAsync(CancellationToken.None);
            // The flags are checked again after the manifest fetch because a launch or install may
            // have started meanwhile.
            if (SelfUpdater.IsNewer(manifest.Launcher, SelfUpdater.CurrentVersion) && !_launching && !_installing)
            {
                // Setting _launching blocks launches and setup while the update runs.
                updating = _launching = true;
                await UpdateLauncherAsync(sync, manifest.Launcher!, CancellationToken.None);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Write("launcher update check: " + ex.Message);
            // an update that was already underway failed: release _launching, or the rest of the launcher would stay dead
            if (updating)
            {
                _launching = false;
                Launch("failed", message: ex is SyncException ? ex.Message : "Не вдалося оновити лаунчер. Спробуйте перезапустити його.");
            }
        }
    }

    /// <summary>
    /// Every launch-screen update passes through here; null fields are sent as null.
    /// </summary>
    private void Launch(string stage, int? percent = null, string? message = null, string? detail = null)
        => _post(new { type = "launch", stage, percent, message, detail });

    /// <summary>
    /// Integer percent clamped to 0..100, e.g. 512 of 2048 gives 25; a total of zero or less counts
    /// as complete and gives 100.
    /// </summary>
    private static int Percent(long done, long total) => total > 0 ? (int)Math.Clamp(done * 100 / total, 0, 100) : 100;

    /// <summary>
    /// Megabytes to one decimal with a dot, e.g. 1,572,864 bytes gives "1.5".
    /// </summary>
    private static string Mb(long bytes) => (bytes / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>Rolling download speed, bytes per second, averaged over ~4 seconds.</summary>
    private sealed class SpeedMeter
    {
        /// <summary>
        /// Pairs of timestamp and cumulative byte count, oldest first.
        /// </summary>
        private readonly Queue<(long Tick, long Bytes)> _samples = new();

        /// <summary>
        /// Takes the cumulative byte count, drops samples older than four seconds but keeps at
        /// least two, and divides bytes gained by the time since the oldest sample. For example, 0
        /// bytes at 0 s and 30 MB at 3 s gives 10 MB/s. It returns 0 until the window is longer
        /// than half a second.
        /// </summary>
        public double Sample(long bytes)
        {
            var now = Stopwatch.GetTimestamp();
            _samples.Enqueue((now, bytes));
            while (_samples.Count > 2 && Stopwatch.GetElapsedTime(_samples.Peek().Tick, now) > TimeSpan.FromSeconds(4))
                _samples.Dequeue();
            var (tick, taken) = _samples.Peek();
            var seconds = Stopwatch.GetElapsedTime(tick, now).TotalSeconds;
            return seconds <= 0.5 ? 0 : (bytes - taken) / seconds;
        }
    }

    // --- first start / moving the downloads to another place ---
    private string _setupRoot = Installer.DefaultRoot;
    /// <summary>
    /// True from the start of InstallAsync until it fails or finishes in place; most setup actions
    /// are refused while it is set.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Copy percent for the setup screen; -1 means no bar, which is the case for a fresh download.
    /// </summary>
    private int _installPercent = -1;
    private const double GiB = 1024.0 * 1024 * 1024;

    /// <summary>Bytes the current content takes, measured for <see cref="_copyBytesFor"/>.</summary>
    private long _copyBytes;
    /// <summary>
    /// The root that _copyBytes was measured for; null or another root means the figure is stale
    /// and SetupNeedBytes returns null.
    /// </summary>
    private string? _copyBytesFor;
    /// <summary>
    /// True only when setup was opened from settings, which is the only case where it can be
    /// cancelled.
    /// </summary>
    private bool _setupFromSettings;

    /// <summary>Reopens the screen from settings so the player can move to another drive. Refused while launching or installing, and for portable or dev builds.</summary>
    private void OpenSetupFromSettings()
    {
        // Dev builds have no manifest URL, so there is nothing to move.
        if (_portable || _launching || _installing || _settings.ManifestUrl.Length == 0) return;
        _setupFromSettings = true;
        _setupRoot = Installer.CurrentRoot(_prefs);
        SendSetup();
    }

    /// <summary>Leaves the screen without changing anything. It only exists here: the very first download cannot be skipped.</summary>
    private void CancelSetup()
    {
        // The very first setup (opened by OnReadyAsync) leaves this flag false, so it cannot be
        // cancelled.
        if (_installing || !_setupFromSettings) return;
        _setupFromSettings = false;
        _post(new { type = "setup", state = "done" });
    }

    /// <summary>Nothing downloaded yet at the chosen root, and there is content at the current one to copy over.</summary>
    private bool SetupNeedsCopy(string root)
        => !Installer.HasFilesFor(root, _prefs)
            && Directory.Exists(Installer.ClientDir(Installer.CurrentRoot(_prefs)));

    /// <summary>How much the chosen destination still has to receive: the content plus some headroom. Null while still measuring.</summary>
    private long? SetupNeedBytes(string root)
    {
        // Zero when files already exist at the root, 12 GiB for a fresh download, and null while
        // the copy size for this root is unknown. Otherwise it is the copy size plus 2 GiB, so a
        // 30 GiB copy needs 32 GiB.
        if (Installer.HasFilesFor(root, _prefs)) return 0;
        if (!SetupNeedsCopy(root)) return 12L * 1024 * 1024 * 1024;
        if (_copyBytesFor != root) return null;
        return _copyBytes + 2L * 1024 * 1024 * 1024;
    }

    /// <summary>
    /// Posts the whole setup screen state, and starts a size measurement when the copy size for the
    /// root is still unknown.
    /// </summary>
    private void SendSetup(string? error = null)
    {
        var root = _setupRoot;
        var free = Installer.FreeBytes(root);
        var installed = Installer.HasFilesFor(root, _prefs);
        var copy = SetupNeedsCopy(root);
        var need = SetupNeedBytes(root);
        // Not started during an install, because InstallAsync clears or relies on the measured
        // figure itself.
        if (need is null && !_installing) _ = MeasureCopyAsync(root);
        _post(new
        {
            type = "setup",
            state = _installing ? "installing" : "choose",
            target = root,
            drive = Path.GetPathRoot(root)?.TrimEnd('\\'),
            free = free < 0 ? (double?)null : Math.Round(free / GiB, 1),
            needed = need is > 0 ? (double?)Math.Ceiling(need.Value / GiB) : null,
            shortfall = free >= 0 && need is > 0 && free < need,
            installed,
            sizing = need is null,
            copying = copy && need is not null ? (double?)Math.Round(_copyBytes / GiB, 1) : null,
            progress = _installing && _installPercent >= 0 ? (int?)_installPercent : null,
            canCancel = _setupFromSettings && !_installing,
            error,
        });
    }

    /// <summary>
    /// Measures on a worker thread. It sets _copyBytesFor before refreshing, so the next SendSetup
    /// sees a known size and does not start another measurement.
    /// </summary>
    private async Task MeasureCopyAsync(string root)
    {
        _copyBytes = await Task.Run(() => Installer.BytesToCopy(root, _prefs));
        _copyBytesFor = root;
        // Skipped when the player has picked another root in the meantime; that root gets its own
        // measurement.
        if (_setupRoot == root && !_installing) SendSetup();
    }

    private void PickInstallFolder()
    {
        if (_installing) return;
        var dialog = new OpenFolderDialog { Title = "Куди встановити Sunvale RP (лаунчер і файли гри)", InitialDirectory = Directory.Exists(_setupRoot) ? _setupRoot : null };
        if (dialog.ShowDialog(_window) != true) return;
        // The picked folder is normalized by ResolveRoot before it becomes the target, so the
        // screen shows the resolved path.
        _setupRoot = Installer.ResolveRoot(dialog.FolderName);
        SendSetup();
    }

    /// <summary><paramref name="value"/> is the JSON body: { "desktop": false } turns the desktop option off.</summary>
    private async Task InstallAsync(string? value)
    {
        if (_installing) return;
        var desktop = true;
        try
        {
            // A missing or malformed body, or any desktop value except JSON false, leaves the
            // desktop option on.
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(value) ? "{}" : value);
            if (doc.RootElement.TryGetProperty("desktop", out var d) && d.ValueKind == JsonValueKind.False)
                desktop = false;
        }
        catch (JsonException) { }
        var root = _setupRoot;

        // A non-null problem text is shown on the setup screen and nothing is installed.
        var problem = Installer.CheckRoot(root, _prefs);
        if (problem is not null)
        {
            SendSetup(problem);
            return;
        }

        // moving an already-downloaded copy: the game has to let go of the files before anything is moved
        if (!Installer.SamePath(root, Installer.CurrentRoot(_prefs))
            && new GameLauncher(_settings.ResolvedClientDirectory).IsRunning())
        {
            SendSetup("Спершу закрийте гру Sunvale RP — її файли зараз зайняті.");
            return;
        }

        // check the space again rather than trust the figure the screen shows; still measuring counts as not ready
        var need = SetupNeedBytes(root);
        var free = Installer.FreeBytes(root);
        // Unknown size, or a known shortfall, only refreshes the screen; a negative free value
        // (unreadable drive) does not block.
        if (need is null || (need > 0 && free >= 0 && free < need))
        {
            SendSetup();
            return;
        }

        _installing = true;
        // The progress bar appears only when existing content is copied over.
        _installPercent = SetupNeedsCopy(root) ? 0 : -1;
        SendSetup();
        try
        {
            var current = Environment.ProcessPath ?? throw new InvalidOperationException("no process path");
            var movingInstall = Installer.IsRunningInstalled(_prefs, current);
            // The install runs off the UI thread and returns the path of the launcher to run
            // afterwards.
            var launcher = await Task.Run(() => Installer.Install(
                root, current, _prefs,
                new Installer.Options(desktop, true, true),
                Log.Write,
                (done, total) =>
                {
                    var p = Percent(done, total);
                    // The progress callback runs on the worker and compares against the last
                    // percent to skip repeats. The field update and the post are marshalled to the
                    // dispatcher, and skipped if the install has ended by then.
                    if (p != _installPercent) _window.Dispatcher.BeginInvoke(() => { _installPercent = p; if (_installing) SendSetup(); });
                }));

            // Preferences are saved only after Install returns, so a failed install keeps the old
            // location.
            _prefs.Save();
            _setupFromSettings = false;
            // the installed launcher moved elsewhere: the old copy is removed once it has exited
            if (movingInstall && !Installer.SamePath(launcher, current)) Installer.RemoveLauncherLater(current);
            // Same launcher path means this process stays: the new root takes effect at once, then
            // the session and update checks run.
            if (Installer.SamePath(launcher, current))
            {
                _installing = false;
                _settings.InstallRoot = root;
                _post(new { type = "setup", state = "done" });
                await CheckStoredSessionAsync();
                await CheckLauncherUpdateAsync();
            }
            else
            {
                // start the launcher from its new place and quit this one
                Process.Start(new ProcessStartInfo(launcher, "--updated") { UseShellExecute = false, WorkingDirectory = root });
                _window.Dispatcher.Invoke(() => Application.Current.Shutdown());
            }
        }
        catch (Exception ex)
        {
            _installing = false;
            _installPercent = -1;
            // Forces a fresh size measurement the next time setup is shown.
            _copyBytesFor = null; // measure the copy again next time
            Log.Write("install failed: " + ex);
            SendSetup("Не вдалося встановити: " + ex.Message + " Файли гри залишилися на старому місці.");
        }
    }

    /// <summary>
    /// Accepts only a folder that GameLocator recognises, saves it to preferences and refreshes the
    /// diagnostics panel.
    /// </summary>
    private void PickGtaFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Оберіть папку GTA V (у ній є GTA5.exe)" };
        if (dialog.ShowDialog(_window) != true) return;

        if (!GameLocator.IsGtaFolder(dialog.FolderName))
        {
            _post(new { type = "notice", message = "У цій папці немає GTA V (GTA5.exe). Оберіть папку, куди встановлено гру." });
            return;
        }

        _prefs.GtaPath = dialog.FolderName;
        _prefs.Save();
        Log.Write("GTA V folder set: " + dialog.FolderName);
        _post(new { type = "notice", message = "Папку GTA V збережено." });
        SendDiagnostics();
    }

    /// <summary>
    /// Sends online state and player counts; it is called by the timer, by startup and by
    /// "refreshServer".
    /// </summary>
    private async Task RefreshServerAsync()
    {
        var info = await ServerStatus.QueryAsync(_http, _settings.ServerAddress, CancellationToken.None);
        _post(new { type = "server", online = info.Online, players = info.Players, max = info.MaxPlayers });
    }

    // --- news: the site's feed, with a hard time budget so a slow site never delays the window ---
    private async Task LoadNewsAsync()
    {
        try
        {
            // Six-second budget for the whole fetch; a timeout raises TaskCanceledException, which
            // the filter below swallows.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            using var doc = JsonDocument.Parse(await _http.GetStringAsync(_settings.ResolvedNewsUrl, timeout.Token));
            // Accepts either a bare array or an object with an "items" array; any other shape
            // posts nothing.
            var items = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement
                : doc.RootElement.TryGetProperty("items", out var list) ? list : default;
            if (items.ValueKind != JsonValueKind.Array) return;

            // The first four entries are taken before the empty-title filter, so fewer than four
            // may be shown.
            var news = items.EnumerateArray().Take(4)
                .Select(n => new { title = Str(n, "title"), text = Str(n, "text"), date = Str(n, "date"), image = NewsImage(Str(n, "image")) })
                .Where(n => !string.IsNullOrWhiteSpace(n.title))
                .ToList();
            if (news.Count > 0)
                _post(new { type = "news", items = news });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException) { }
    }

    /// <summary>An https picture goes as it is; anything else only when it names one of the pictures built into the page.</summary>
    internal static string? NewsImage(string? image)
    {
        // An https address passes as is; any other value becomes a bare file name that must match
        // an embedded news picture. For example "img\pic.png?v=2" becomes "pic.png" and, if the
        // resource exists, "./assets/news/pic.png".
        if (string.IsNullOrWhiteSpace(image)) return null;
        if (image.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return image;

        var name = Path.GetFileName(image.Replace('\\', '/').Split('?')[0]);
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;

        var wanted = "WebUi/assets/news/" + name;
        if (!Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .Any(n => string.Equals(n.Replace('\\', '/'), wanted, StringComparison.OrdinalIgnoreCase)))
            return null;
        return "./assets/news/" + name;
    }

    /// <summary>
    /// Null when the element is not an object, lacks the property, or the value is not a JSON
    /// string.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static readonly TimeSpan GameStartTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan GameStallTimeout = TimeSpan.FromMinutes(3);

    /// <summary>Every GTA V stage merges into one readable phase; anything unknown shows as
    /// "Готуємо файли GTA V…".</summary>
    internal static string GameDataText(string? text)
    {
        // Checks prefixes without regard to case after trimming; null text becomes empty and falls
        // through to the generic line.
        var t = (text ?? "").Trim();
        if (t.StartsWith("Verifying game content", StringComparison.OrdinalIgnoreCase)) return "Перевіряємо файли GTA V…";
        if (t.StartsWith("Updating game storage", StringComparison.OrdinalIgnoreCase)) return "Оновлюємо файли GTA V…";
        if (t.StartsWith("Patching", StringComparison.OrdinalIgnoreCase)) return "Застосовуємо оновлення гри…";
        if (t.StartsWith("Extracting", StringComparison.OrdinalIgnoreCase)) return "Розпаковуємо файли гри…";
        return "Готуємо файли GTA V…";
    }

    /// <summary>The downloads report themselves, "Downloaded 12.3 / 456.0 MB (2.42%, 8.21 MB/s)";
    /// anything else gives null.</summary>
    internal static string? GameDataDetail(string? phase)
    {
        // Only the full pattern yields a result. "Downloaded 12.3 / 456.0 MB (2.42%, 8.21 MB/s)"
        // becomes "12.3 / 456.0 МБ · 8.2 МБ/с".
        var full = Regex.Match(phase ?? "", @"Downloaded\s+([\d.]+)\s*/\s*([\d.]+)\s*MB\s*\(\s*[\d.]+%\s*,\s*([\d.]+)\s*MB/s\)", RegexOptions.IgnoreCase);
        if (!full.Success) return null;
        // A captured value that does not parse as a number, such as "1.2.3", is shown unchanged.
        static string F(string v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n.ToString("0.0", CultureInfo.InvariantCulture) : v;
        return $"{F(full.Groups[1].Value)} / {F(full.Groups[2].Value)} МБ · {F(full.Groups[3].Value)} МБ/с";
    }

    /// <summary>Console phases around connecting the mod reports, in its own words
    /// ("Fetching info from server...", "Obtaining information for game", "Handshaking
    /// with game server...", "Requesting server variables...").</summary>
    private static string ConnectText(string? text)
    {
        // Order matters: "Requesting server variables" must be tested before the shorter
        // "Requesting server" prefix.
        var t = (text ?? "").Trim();
        if (t.StartsWith("Requesting server variables", StringComparison.OrdinalIgnoreCase)) return "Отримуємо дані сервера…";
        if (t.StartsWith("Handshaking", StringComparison.OrdinalIgnoreCase)) return "З'єднуємося з сервером…";
        if (t.StartsWith("Requesting server", StringComparison.OrdinalIgnoreCase)) return "Перевіряємо доступ…";
        if (t.StartsWith("Verifying game content", StringComparison.OrdinalIgnoreCase)) return "Перевіряємо файли гри…";
        if (t.StartsWith("Updating game storage", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Downloading game", StringComparison.OrdinalIgnoreCase)) return "Синхронізуємо файли гри…";
        if (t.Contains("content manifest", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Downloading content", StringComparison.OrdinalIgnoreCase)) return "Готуємо ресурси сервера…";
        if (t.StartsWith("Fetching info", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Connecting to server", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Obtaining", StringComparison.OrdinalIgnoreCase)
            || t.Length == 0) return "Підключаємося до сервера…";
        // Text that matches no known phase is shown as reported, only trimmed.
        return t;
    }

    /// <summary>The error as it came, cut to 300 characters.</summary>
    private static string ConnectErrorText(string error)
    {
        // Empty error text gets a generic line; longer text is cut to 300 characters plus an
        // ellipsis.
        var e = error.Trim();
        if (e.Length == 0) return "Не вдалося підключитися до сервера. Спробуйте ще раз.";
        return "Не вдалося підключитися до сервера: " + (e.Length > 300 ? e[..300] + "…" : e);
    }

    /// <summary>Runs the sync against the primary CDN, falling back to the backup CDN when the primary failed.</summary>
    private async Task WithCdnFallback(string primaryUrl, string fallbackUrl, Func<Uri, Task> run, CancellationToken ct)
    {
        // Only a SyncException from the primary triggers the retry, and only when a fallback URL
        // exists and nothing was cancelled. Any failure of the retry propagates.
        try { await run(new Uri(primaryUrl)); }
        catch (SyncException ex) when (fallbackUrl.Length > 0 && !ct.IsCancellationRequested)
        {
            Log.Write($"sync from {primaryUrl} failed ({ex.Message}); retrying from {fallbackUrl}");
            await run(new Uri(fallbackUrl));
        }
    }

    // --- diagnostics panel data ---
    private void SendDiagnostics()
    {
        var clientDir = _settings.ResolvedClientDirectory;
        // The stored game folder is tried along with the path in the client's ini file.
        var gta = GameLocator.Find(_prefs.GtaPath, CitizenIni.Read(CitizenIni.PathIn(clientDir), "IVPath"));

        double? freeGb = null;
        try
        {
            // Free space of the drive holding the client folder; an invalid path leaves it null.
            var root = Path.GetPathRoot(Path.GetFullPath(clientDir))!;
            freeGb = Math.Round(new DriveInfo(root).AvailableFreeSpace / GiB, 1);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException) { }

        string? clientVersion = null;
        try
        {
            var statePath = ClientSync.StateFileIn(clientDir);
            if (File.Exists(statePath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(statePath));
                // The client version is the "version" property of the sync state file; a missing
                // or unreadable file leaves it null.
                clientVersion = doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }

        _post(new
        {
            type = "diagnostics",
            data = new
            {
                launcherVersion = SelfUpdater.CurrentVersion.ToString(3),
                clientVersion = clientVersion ?? (_settings.ManifestUrl.Length == 0 ? "розробницька збірка" : "ще не завантажено"),
                clientPath = clientDir,
                gtaPath = gta,
                server = _settings.ServerAddress,
                account = _session is null ? null : _session.Username + " (discord:" + _session.DiscordId + ")",
                freeGb,
                os = Environment.OSVersion.VersionString,
                logFile = LauncherPaths.LogFile,
                installed = !_portable && _settings.ManifestUrl.Length > 0 && Installer.IsRunningInstalled(_prefs, Environment.ProcessPath),
            },
        });
    }

    /// <summary>
    /// Stops polling and cancels any running login and launch; those tasks finish their own
    /// cleanup.
    /// </summary>
    public void Dispose()
    {
        _serverTimer.Stop();
        _loginCts?.Cancel();
        _launchCts?.Cancel();
    }
}
