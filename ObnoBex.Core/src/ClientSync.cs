using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObnoBex.Core;

/// <summary>
/// Оновлення гри: перевірка файлів за SHA-256, паралельне завантаження лише відсутніх/змінених.
/// Стан (хеші локальних файлів) зберігається в .royal.
/// </summary>
public sealed class ClientSync
{
    public const string StateFolderName = ".royal";

    private const int Parallelism = 12;
    private const int Attempts = 3;

    private readonly HttpClient _http;
    private readonly string _root;
    private readonly Uri _manifestUrl;
    private readonly string _publicKey;

    public ClientSync(HttpClient http, string clientDirectory, Uri manifestUrl, string publicKeyBase64)
    {
        _http = http;
        _root = Path.GetFullPath(clientDirectory);
        _manifestUrl = manifestUrl;
        _publicKey = publicKeyBase64;
    }

    private string StateDir => Path.Combine(_root, StateFolderName);
    private string StateFile => StateFileIn(_root);

    /// <summary>Стан синхронізації (state.json) у папці <paramref name="clientDirectory"/>.</summary>
    public static string StateFileIn(string clientDirectory) => Path.Combine(clientDirectory, StateFolderName, "state.json");
    private string TempDir => Path.Combine(StateDir, "tmp");

    public Uri ObjectUri(string sha256) => new(_manifestUrl, ClientManifest.ObjectPath(sha256));

    /// <summary>Завантажує маніфест разом із підписом і перевіряє підпис.</summary>
    public async Task<ClientManifest> FetchManifestAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_publicKey))
            throw new SyncException("У лаунчері не налаштовано ключ перевірки файлів. Завантажте лаунчер з офіційного сайту.", null);
        byte[] bytes;
        string signature;
        try
        {
            bytes = await _http.GetByteArrayAsync(NoCache(_manifestUrl), ct);
            signature = await _http.GetStringAsync(NoCache(new Uri(_manifestUrl.AbsoluteUri + ".sig")), ct);
        }
        catch (HttpRequestException e) { throw new SyncException("Не вдалося отримати список файлів гри. Перевірте інтернет і спробуйте ще раз.", e); }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        { throw new SyncException("Сервер оновлень не відповідає. Спробуйте ще раз за хвилину.", e); }
        if (!ManifestSigning.Verify(bytes, signature, _publicKey))
            throw new SyncException("Список файлів гри не пройшов перевірку підпису. Оновлення зупинено задля безпеки.", null);
        try { return ClientManifest.Parse(bytes); }
        catch (ManifestException e) { throw new SyncException(e.Message, e); }
    }

    public async Task<SyncResult> SyncAsync(ClientManifest manifest, IProgress<SyncProgress>? progress, bool forceRehash, CancellationToken ct)
    {
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(TempDir);

        var previous = LoadState();
        // With forceRehash the old entries are ignored, so every file that exists with the right
        // size is hashed again; previous is still kept for the cleanup phase.
        var state = forceRehash ? new SyncState() : previous;
        // Built fresh so entries for files that vanished or changed drop out; it holds only files
        // proven intact in this run.
        var newState = new SyncState { Version = manifest.Version };

        // Фаза 1: перевірка. Файл вважається справним за (size, mtime) із минулого запуску
        // або повторним хешуванням; інакше йде у завантаження.
        long checkTotal = manifest.TotalSize, checkDone = 0;
        int filesDone = 0;
        var missing = new List<ManifestFile>();
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = ManifestPaths.Resolve(_root, file.Path);
            progress?.Report(new SyncProgress(SyncPhase.Check, checkDone, checkTotal, filesDone, manifest.Files.Count, file.Path));
            var fi = new FileInfo(path);
            bool intact = false;
            if (fi.Exists && fi.Length == file.Size)
            {
                var key = ManifestPaths.Normalize(file.Path);
                // The cached hash is trusted only if size, last-write ticks and the manifest hash
                // all match, so any touch of the file forces a rehash.
                var mtime = fi.LastWriteTimeUtc.Ticks;
                if (state.Files.TryGetValue(key, out var known) && known.Size == file.Size && known.Mtime == mtime && known.Sha256 == file.Sha256)
                    intact = true;
                else
                    intact = await HashFileAsync(path, ct) == file.Sha256;
                if (intact) newState.Files[key] = new SyncState.Entry(file.Size, mtime, file.Sha256);
            }
            if (!intact) missing.Add(file);
            // Progress counts by manifest size, so checkDone ends equal to manifest.TotalSize
            // whether files were hashed, trusted or missing.
            checkDone += file.Size;
            filesDone++;
        }

        var listed = manifest.Files.Select(f => ManifestPaths.Normalize(f.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Фаза 2: завантаження відсутніх/змінених файлів. Черга ділиться між воркерами;
        // будь-яка помилка зупиняє всі, тимчасовий файл видаляється, щоб не залишати сміття.
        long downloadTotal = missing.Sum(f => f.Size), downloadDone = 0;
        int downloaded = 0;
        if (missing.Count > 0)
        {
            // Throws before any download starts, so a full disk produces a clear message instead
            // of a partial update.
            EnsureFreeSpace(downloadTotal);
            progress?.Report(new SyncProgress(SyncPhase.Download, 0, downloadTotal, 0, missing.Count));

            // Спершу великі файли.
            var queue = new ConcurrentQueue<ManifestFile>(missing.OrderByDescending(f => f.Size));
            var errors = new ConcurrentBag<Exception>();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);

            async Task Worker()
            {
                // The linked token lets one failing worker stop the others; they finish the file
                // in hand and then leave the loop.
                while (!linked.IsCancellationRequested && queue.TryDequeue(out var file))
                {
                    try
                    {
                        if (await DownloadFileAsync(file, delta =>
                        {
                            // delta can be negative when a retry rolls back its bytes, so the
                            // shared total can go down.
                            var total = Interlocked.Add(ref downloadDone, delta);
                            progress?.Report(new SyncProgress(SyncPhase.Download, total, downloadTotal, Volatile.Read(in downloaded), missing.Count, file.Path));
                        }, linked.Token))
                        {
                            // Запам'ятовуємо файл у новому стані, щоб наступний запуск не перевіряв його знову.
                            var fi = new FileInfo(ManifestPaths.Resolve(_root, file.Path));
                            // Workers write the shared dictionary concurrently, and Merge takes
                            // the same lock.
                            lock (newState)
                                newState.Files[ManifestPaths.Normalize(file.Path)] = new SyncState.Entry(file.Size, fi.LastWriteTimeUtc.Ticks, file.Sha256);
                        }
                        // Інакше заблокований файл лишився старою копією; його буде перевірено
                        // знову під час наступного оновлення.

                        Interlocked.Increment(ref downloaded);
                    }
                    catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
                    {
                        errors.Add(e);
                        linked.Cancel();
                    }
                }
            }

            try
            {
                // Never more workers than files; for example, 3 missing files start 3 workers, not
                // 12.
                await Task.WhenAll(Enumerable.Range(0, Math.Min(Parallelism, missing.Count)).Select(_ => Worker()));
            }
            finally
            {
                // Runs even on failure or cancel, so files already downloaded are remembered and
                // not fetched again next time. With forceRehash state is empty, so the entries of
                // files that left the manifest are taken from previous, for a later run's cleanup.
                var kept = forceRehash
                    ? new SyncState { Version = previous.Version, Files = previous.Files.Where(e => !listed.Contains(ManifestPaths.Normalize(e.Key))).ToDictionary(StringComparer.OrdinalIgnoreCase) }
                    : state;
                SaveState(Merge(kept, newState));
            }

            ct.ThrowIfCancellationRequested();
            if (!errors.IsEmpty)
            {
                // A SyncException already carries a user message, so it wins over a raw network or
                // disk error.
                var first = errors.FirstOrDefault(e => e is SyncException) ?? errors.First();
                throw first as SyncException ?? new SyncException("Не вдалося завантажити файли гри. Перевірте інтернет і спробуйте ще раз.", first);
            }
        }

        // Фаза 3: прибираємо файли, яких більше немає в маніфесті.
        progress?.Report(new SyncProgress(SyncPhase.Cleanup, downloadTotal, downloadTotal, manifest.Files.Count, manifest.Files.Count));
        int removed = 0;
        // Uses previous, not state, so forceRehash does not stop the removal of files that left
        // the manifest.
        foreach (var key in previous.Files.Keys.Where(k => !listed.Contains(ManifestPaths.Normalize(k))).ToList())
        {
            // Keys come from a state file on disk, so a key that is not a valid relative path is
            // never resolved or deleted.
            if (!ManifestPaths.IsValidRelativePath(key)) continue;
            var path = ManifestPaths.Resolve(_root, key);
            try
            {
                if (File.Exists(path)) { File.Delete(path); removed++; }
            }
            catch (IOException)
            {
                // A file that could not be deleted stays in the state, so it is tried again next
                // run.
                newState.Files[key] = previous.Files[key];
            }
            catch (UnauthorizedAccessException)
            {
                newState.Files[key] = previous.Files[key];
            }
        }

        // This save replaces the merged one from the download phase, leaving only files listed now
        // plus the ones that could not be deleted.
        SaveState(newState);
        TryCleanTemp();
        progress?.Report(new SyncProgress(SyncPhase.Done, downloadTotal, downloadTotal, manifest.Files.Count, manifest.Files.Count));
        return new SyncResult(manifest.Version, manifest.Files.Count, downloaded, downloadTotal, removed);
    }

    /// <summary>
    /// Чи варто повторити завантаження: HTTP 5xx, 408, 429, обрив мережі, тайм-аут,
    /// пошкоджене під час завантаження дане і збій диска. Решту 4xx не повторюємо.
    /// </summary>
    private static bool IsTransient(Exception e) => e switch
    {
        HttpRequestException { StatusCode: { } status } => (int)status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests,
        HttpRequestException => true,
        SyncException { Message: var m } => m.Contains("пошкоджено", StringComparison.Ordinal),
        IOException or TaskCanceledException => true,
        _ => false,
    };

    /// <summary>Завантажує файл у tmp, перевіряє SHA-256 і переносить на місце. Повертає <c>true</c>, коли файл замінено; <c>false</c>, коли заблокований файл (<see cref="IsSoftPath"/>) лишився старою копією.</summary>
    private async Task<bool> DownloadFileAsync(ManifestFile file, Action<long> onBytes, CancellationToken ct)
    {
        var target = ManifestPaths.Resolve(_root, file.Path);
        // The random suffix keeps two manifest entries with the same hash from writing the same
        // temp file.
        var temp = Path.Combine(TempDir, file.Sha256 + "." + Guid.NewGuid().ToString("N")[..8] + ".part");

        for (var attempt = 1; ; attempt++)
        {
            // Reset on every attempt so the rollback in the catch returns exactly the bytes of
            // this attempt.
            long counted = 0;
            try
            {
                using (var response = await _http.GetAsync(ObjectUri(file.Sha256), HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"HTTP {(int)response.StatusCode} for {file.Path}", null, response.StatusCode);
                    await using var source = await response.Content.ReadAsStreamAsync(ct);
                    await using var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
                    using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[65536];
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        // Не даємо записати більше, ніж зазначено в маніфесті.
                        if (counted + read > file.Size) throw new SyncException($"Файл {file.Path} пошкоджено під час завантаження.", null);
                        sha.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        counted += read;
                        onBytes(read);
                    }
                    // Checked after the loop because a short body passes the size guard inside it.
                    if (counted != file.Size || Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != file.Sha256)
                        throw new SyncException($"Файл {file.Path} пошкоджено під час завантаження.", null);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                try
                {
                    // Soft paths get a single move attempt without the retry delays.
                    await MoveIntoPlaceAsync(temp, target, file.Path, IsSoftPath(file.Path), ct);
                }
                catch (SyncException) when (IsSoftPath(file.Path) && File.Exists(target))
                {
                    // Заблокований файл лишається старою копією; це не зупиняє решту оновлення.
                    TryDelete(temp);
                    return false;
                }
                return true;
            }
            catch (Exception e) when (attempt < Attempts && !ct.IsCancellationRequested && IsTransient(e))
            {
                // Повернути прогрес, скинути тимчасовий файл і повторити з паузою (2, 4 с).
                onBytes(-counted);
                TryDelete(temp);
                // Delays grow with the attempt number: 2 s after the first failure and 4 s after
                // the second. The third failure is rethrown.
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);
            }
            catch
            {
                onBytes(-counted);
                TryDelete(temp);
                throw;
            }
        }
    }

    /// <summary>
    /// Файли в <c>citizen/ros/</c> (крім <c>.dll</c> і <c>.exe</c>), які можуть бути зайняті, поки гра відкрита.
    /// Якщо такий файл не вдалося замінити, стара копія лишається на місці, а оновлення продовжується.
    /// </summary>
    public static bool IsSoftPath(string relativePath)
    {
        var p = ManifestPaths.Normalize(relativePath).Replace('\\', '/');
        return p.StartsWith("citizen/ros/", StringComparison.OrdinalIgnoreCase)
            && !p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            && !p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Паузи між спробами перенести завантажений файл на місце.</summary>
    private static readonly int[] MoveRetryDelaysMs = [250, 500, 750, 1000, 1500, 2000, 2000, 2000];

    private async Task MoveIntoPlaceAsync(string temp, string target, string displayPath, bool soft, CancellationToken ct)
    {
        Exception? last = null;
        for (var i = 0; ; i++)
        {
            try
            {
                if (File.Exists(target))
                {
                    // Знімаємо атрибут «лише читання», інакше файл не вдасться перезаписати.
                    var attrs = File.GetAttributes(target);
                    if ((attrs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(target, attrs & ~FileAttributes.ReadOnly);
                }
                File.Move(temp, target, overwrite: true);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                last = e;
            }
            // Eight delays mean up to nine move attempts, about ten seconds of waiting in total.
            if (i >= MoveRetryDelaysMs.Length || soft) break;
            await Task.Delay(MoveRetryDelaysMs[i], ct);
        }

        // Пошкоджена файлова система: повтори не допоможуть, користувачу треба перевірити диск.
        if (last is not null && IsDiskCorruption(last))
            throw new SyncException($"Windows не може прочитати файл {displayPath}: файлову систему диска пошкоджено. Запустіть перевірку диска (командний рядок від імені адміністратора: chkdsk C: /f, потім перезавантаження) і спробуйте ще раз.", last);

        var lockers = FileLocks.WhoIsLocking(target);
        if (lockers.Count > 0)
            throw new SyncException($"Файл {displayPath} зайнятий програмою {string.Join(", ", lockers)}. Закрийте її (або перезавантажте ПК) і спробуйте ще раз.", last!);
        if (last is UnauthorizedAccessException && !CanWriteTo(Path.GetDirectoryName(target)!))
            throw new SyncException($"Немає дозволу на запис у папку гри ({_root}). Встановіть гру в іншу папку (не в Program Files) або запустіть лаунчер від імені адміністратора.", last);
        throw new SyncException($"Файл {displayPath} заблоковано іншою програмою — найчастіше антивірусом. Додайте папку {_root} у винятки антивірусу і спробуйте ще раз.", last!);
    }

    /// <summary>
    /// Чи спричинена помилка пошкодженням файлової системи: <c>ERROR_FILE_CORRUPT</c> (1392) або
    /// <c>ERROR_DISK_CORRUPT</c> (1393) у HResult самого винятку або вкладених винятків.
    /// </summary>
    public static bool IsDiskCorruption(Exception e)
    {
        for (var cur = e; cur is not null; cur = cur.InnerException)
        {
            var code = cur.HResult & 0xFFFF;
            // Only Win32 errors wrapped as HRESULTs (facility 7, 0x8007xxxx) are checked, so a
            // bare code of 1392 with another prefix does not match.
            if ((cur.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) && code is 1392 or 1393) return true;
        }
        return false;
    }

    internal static bool CanWriteTo(string directory)
    {
        var probe = Path.Combine(directory, ".royal-write-test-" + Guid.NewGuid().ToString("N")[..8]);
        try { File.WriteAllBytes(probe, []); File.Delete(probe); return true; }
        catch { return false; }
    }

    private void EnsureFreeSpace(long needed)
    {
        try
        {
            // GetPathRoot can give a UNC or other root that DriveInfo rejects with
            // ArgumentException; then the check is skipped.
            var drive = new DriveInfo(Path.GetPathRoot(_root)!);
            // Запас 512 МБ понад потрібний обсяг.
            if (drive.AvailableFreeSpace < needed + 512L * 1024 * 1024)
            {
                // Reports the full requirement including the reserve; for example, 1 GB needed
                // shows as 1.5 GB.
                var gb = (needed + 512L * 1024 * 1024) / (1024.0 * 1024 * 1024);
                throw new SyncException($"Недостатньо місця на диску {drive.Name.TrimEnd('\\')}: потрібно ще {gb:0.#} ГБ.", null);
            }
        }
        catch (ArgumentException) { }
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, useAsync: true);
            return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// A unique query parameter each second keeps HTTP caches from serving an old manifest or
    /// signature.
    /// </summary>
    private static Uri NoCache(Uri uri) => new($"{uri.AbsoluteUri}{(uri.Query.Length > 0 ? "&" : "?")}t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");

    private static SyncState Merge(SyncState old, SyncState fresh)
    {
        // Keeps the old version string, so a sync that stopped partway does not record the new
        // version as installed.
        var merged = new SyncState { Version = old.Version };
        foreach (var (k, v) in old.Files) merged.Files[k] = v;
        // Fresh entries overwrite old ones with the same key.
        lock (fresh) foreach (var (k, v) in fresh.Files) merged.Files[k] = v;
        return merged;
    }

    internal sealed class SyncState
    {
        public string Version { get; set; } = "";
        public Dictionary<string, Entry> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public sealed record Entry(long Size, long Mtime, string Sha256);
    }

    internal SyncState LoadState()
    {
        // A missing, unreadable or corrupt state file gives an empty state, which only leads to a
        // full rehash.
        try { return File.Exists(StateFile) ? JsonSerializer.Deserialize<SyncState>(File.ReadAllBytes(StateFile), LauncherSettings.Json) ?? new SyncState() : new SyncState(); }
        catch (Exception) { return new SyncState(); }
    }
    private void SaveState(SyncState state)
    {
        Directory.CreateDirectory(StateDir);
        var tmp = StateFile + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(state, LauncherSettings.Json));
        // Writing to a temp file and then moving it means a crash never leaves a half-written
        // state.json.
        File.Move(tmp, StateFile, true);
    }

    private void TryCleanTemp()
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(TempDir, "*.part"))
                TryDelete(f);
        }
        catch (IOException) { }
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
}
