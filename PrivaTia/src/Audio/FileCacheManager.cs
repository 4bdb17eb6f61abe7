using System.IO;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrivaTia.Network;

namespace PrivaTia.Audio;

/// <summary>
/// Local audio cache with an SD store and an optional RAM hot tier. _lock guards every index
/// dictionary and set; disk and network work happens outside it. One instance owns the cache
/// directories, the metadata JSON files and the retry timer.
/// </summary>
public class FileCacheManager : IFileCache
{
    // SD card cache directory — files persist here between sessions
    private readonly string _sdDir;
    // Optional RAM hot tier: a tmpfs directory the player reads clips
    // from when enabled. null = tier off (SD-only).
    private readonly string? _ramHotDir;
    private readonly long _ramCapBytes;
    // Normalized once at construction: maps wss://t/ws, ws://t/ws, or a bare
    // base URL to https://t / http://t so fileUrl building is uniform.
    private readonly string _serverBaseUrl;
    private readonly HttpClient _httpClient = HttpClientFactory.Create(TimeSpan.FromMinutes(30));
    // Callback for providing current access token
    private readonly Func<string?>? _accessTokenProvider;
    private readonly Func<bool>? _isPlayingProvider;
    // RAM copies must leave at least 32 MB free on the tmpfs.
    private const long RamMarginBytes = 32L * 1024 * 1024;
    // Loudness normalization: EBU R128 integrated loudness per fileId,
    // persisted so each file is analyzed once. Measured by a low-priority
    // background sweep after manifest sync; playback applies the cached gain
    // as a pre-EQ decoder gain.
    private readonly string _loudnessPath;
    private const double LoudnessTargetLufs = -16.0;
    private const double LoudnessMaxGainDb = 12.0; // don't boost a quiet file more than this
    // Play frequency: decayed per-file play count driving hot-tier
    // candidacy (complement to the rule-schedule hot set).
    private readonly string _freqPath;
    private const double FreqHalfLifeDays = 7.0;
    private const double FreqMinScore = 1.0; // below this = effectively never played
    // SD headroom kept free on top of incoming downloads (disk guard).
    private const long SdFreeMarginBytes = 100L * 1024 * 1024;

    // Track which files are cached: fileId → local path
    private readonly Dictionary<string, string> _sdFiles = new();
    private readonly Dictionary<string, string> _ramFiles = new();
    // fileId → when it was promoted to RAM; dwell time guards eviction thrash
    // when several clips are in the hot set simultaneously.
    private readonly Dictionary<string, DateTime> _ramPromotedAt = new();
    private static readonly TimeSpan RamDwell = TimeSpan.FromSeconds(60);
    // Manifest file ids are restricted to [A-Za-z0-9_-]; anything else is
    // rejected before it can be used as a cache key or path.
    private static readonly Regex SafeFileIdRegex = new(@"^[A-Za-z0-9_-]+$", RegexOptions.Compiled);
    // Extensions accepted from the file name for the cache file name;
    // anything else falls back to .mp3.
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".flac", ".ogg" };
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(60); // max gap between payload chunks

    // Track in-flight downloads to avoid duplicates
    private readonly HashSet<string> _downloading = new();
    // Track failed downloads for retry
    private readonly HashSet<string> _failedDownloads = new();
    // Last manifest received, used by the retry sweep to re-queue failures
    private volatile FileManifestMessage? _lastManifest;
    private readonly object _lock = new();
    private System.Threading.Timer? _retryTimer;
    // Hot-tier reconciliation: desired schedule (audibility order),
    // currently-playing ids that must not be evicted, last computed
    // download priority.
    private readonly SemaphoreSlim _promoteGate = new(1, 1);
    private volatile IReadOnlyList<string> _desiredSchedule = Array.Empty<string>();
    private volatile IReadOnlySet<string> _protectedHot = new HashSet<string>();
    // Last priority ordering handed to SetHotSet; consumed by the queue
    // builder so downloads fetch the audible playlist first.
    private volatile IReadOnlyList<string> _downloadPriority = Array.Empty<string>();
    // Computed gain dB per file + gate for single sweep.
    private readonly Dictionary<string, double> _loudnessGainDb = new();
    private readonly HashSet<string> _loudnessFailed = new();
    private readonly SemaphoreSlim _sweepGate = new(1, 1);
    private readonly Dictionary<string, (double Score, DateTime Last)> _freq = new();
    private DateTime _lastFreqPersist = DateTime.MinValue;

    // Events
    public event Action<string, int>? OnDownloadProgress;
    public event Func<string, int, string, Task>? OnSyncStatusReport;

    public int CachedFileCount
    {
        get { lock (_lock) { return _sdFiles.Count; } }
    }

    public int RamHotCount
    {
        get { lock (_lock) { return _ramFiles.Count; } }
    }

    private bool RamTier => _ramHotDir != null;

    public long FreeSpaceMb
    {
        get
        {
            try
            {
                var drive = new DriveInfo(_sdDir);
                return drive.AvailableFreeSpace / (1024 * 1024);
            }
            catch { return 0; }
        }
    }

    // serverBaseUrl may be "wss://host/ws", "ws://host/ws", or a bare
    // "https://host" base — it is normalized once here (ws→http, strip a
    // trailing "/ws", trim trailing slash) so URL building can rely on a
    // single canonical base.
    public FileCacheManager(string serverBaseUrl, Func<string?>? accessTokenProvider = null, string? sdDir = null, string? ramHotDir = null, long ramCapBytes = 0, Func<bool>? isPlayingProvider = null, string? metaDir = null)
    {
        _accessTokenProvider = accessTokenProvider;
        _isPlayingProvider = isPlayingProvider;
        _ramHotDir = ramHotDir;
        _ramCapBytes = ramCapBytes;

        _serverBaseUrl = serverBaseUrl.Replace("wss://", "https://").Replace("ws://", "http://").TrimEnd('/');
        if (_serverBaseUrl.EndsWith("/ws"))
            _serverBaseUrl = _serverBaseUrl[..^3];

        _sdDir = sdDir ?? (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            ? "/home/pi/torberia/audio"
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "audio"));

        Directory.CreateDirectory(_sdDir);
        if (_ramHotDir != null) { try { Directory.CreateDirectory(_ramHotDir); } catch { } }

        // The scan runs before the timer and the sweeps start, so HasFile and the first manifest
        // see files kept from earlier sessions.
        ScanExistingCache();

        var metaBase = metaDir ?? (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            ? "/home/pi/torberia"
            : AppDomain.CurrentDomain.BaseDirectory);
        Directory.CreateDirectory(metaBase);
        _loudnessPath = Path.Combine(metaBase, "loudness.json");
        _freqPath = Path.Combine(metaBase, "frequency.json");
        LoadLoudness();
        LoadFrequency();
        // Runs once at startup so files already on SD that were never measured get measured
        // without waiting for a manifest.
        StartLoudnessSweep();

        Console.WriteLine($"[Cache] SD store: {_sdDir}" + (RamTier ? $"  |  RAM hot tier: {_ramHotDir} (cap {_ramCapBytes / 1048576}MB)" : "  |  RAM tier: off"));

        // Retry failed downloads every 2 minutes
        _retryTimer = new System.Threading.Timer(
            _ => _ = RetryFailedDownloads(),
            null,
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(2));
    }

    private void ScanExistingCache()
    {
        ScanDir(_sdDir, _sdFiles, "SD");
        if (_ramHotDir != null) ScanDir(_ramHotDir, _ramFiles, "RAM");
    }

    private void ScanDir(string dir, Dictionary<string, string> index, string label)
    {
        try
        {
            foreach (var file in Directory.GetFiles(dir))
            {
                var ext = Path.GetExtension(file);
                // A leftover .part or .tmp is a partial copy. Indexing it would later serve a
                // truncated file.
                if (ext.Equals(".part", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
                {
                    // Crash leftover — resumed/retried by the next manifest sweep
                    try { File.Delete(file); } catch { }
                    continue;
                }
                var fileId = Path.GetFileNameWithoutExtension(file);
                // Only names whose stem passes the same id rule as manifests are indexed. Other
                // files stay on disk but are never served or evicted.
                if (!string.IsNullOrEmpty(fileId) && SafeFileIdRegex.IsMatch(fileId))
                    lock (_lock) { index[fileId] = file; }
            }
            lock (_lock) { Console.WriteLine($"[Cache] Scanned {label}: {index.Count} files in {dir}"); }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Cache] Error scanning {label} ({dir}): {ex.Message}");
        }
    }

    public string? GetLocalPath(string fileId)
    {
        if (!IsValidFileId(fileId)) return null;
        lock (_lock)
        {
            // RAM wins over SD. The File.Exists checks cover a file deleted behind the index, such
            // as a tmpfs cleared at reboot.
            if (_ramFiles.TryGetValue(fileId, out var ram) && File.Exists(ram)) return ram;
            if (_sdFiles.TryGetValue(fileId, out var sd) && File.Exists(sd)) return sd;
            return null;
        }
    }

    // Always null: the player reads RAM/SD paths via GetLocalPath.
    public Stream? OpenHotStream(string fileId) => null;

    public bool HasFile(string fileId)
    {
        if (!IsValidFileId(fileId)) return false;
        lock (_lock) { return _sdFiles.ContainsKey(fileId) || _ramFiles.ContainsKey(fileId); }
    }

    public bool IsHot(string fileId) { lock (_lock) return _ramFiles.ContainsKey(fileId); }

    private string? GetSdPath(string fileId)
    {
        lock (_lock) { return _sdFiles.TryGetValue(fileId, out var p) && File.Exists(p) ? p : null; }
    }

    private static bool IsValidFileId(string? fileId) =>
        !string.IsNullOrEmpty(fileId) && SafeFileIdRegex.IsMatch(fileId);

    public async Task HandleFileManifest(FileManifestMessage manifest)
    {
        Console.WriteLine($"[Cache] Received manifest: {manifest.Files.Count} files needed");
        _lastManifest = manifest;

        List<FileManifestEntry> needed;
        lock (_lock)
        {
            needed = new List<FileManifestEntry>();
            foreach (var entry in manifest.Files)
            {
                if (!IsValidFileId(entry.FileId))
                    continue;
                var onSd = _sdFiles.ContainsKey(entry.FileId);
                var failed = _failedDownloads.Contains(entry.FileId);
                // A failed id is re-queued even if an older copy sits on SD. _downloading keeps a
                // manifest and a concurrent retry sweep from fetching the same id twice. The id is
                // claimed under the same lock that tests it.
                if ((!onSd || failed) && !_downloading.Contains(entry.FileId))
                {
                    _downloading.Add(entry.FileId);
                    needed.Add(entry);
                }
            }
        }

        if (needed.Count == 0)
        {
            Console.WriteLine($"[Cache] All files already on SD");
            return;
        }

        // Sorting happens after the ids are claimed, so the lock is not held during the sort.
        needed = PrioritizeBySchedule(needed);
        Console.WriteLine($"[Cache] Need to download {needed.Count} files to SD");
        foreach (var entry in needed)
            await DownloadFile(entry);

        StartLoudnessSweep();
    }

    // Periodically re-sweep missing/failed files from the last manifest.
    // This covers files that failed earlier and never reappear in a new
    // file_manifest once the server's currentFileIds are already loaded.
    public async Task RetryFailedDownloads()
    {
        var manifest = _lastManifest;
        // Nothing to retry before the first manifest arrives.
        if (manifest == null) return;

        List<FileManifestEntry> needed;
        lock (_lock)
        {
            needed = new List<FileManifestEntry>();
            foreach (var entry in manifest.Files)
            {
                if (!IsValidFileId(entry.FileId))
                    continue;
                var onSd = _sdFiles.ContainsKey(entry.FileId);
                var failed = _failedDownloads.Contains(entry.FileId);
                if ((!onSd || failed) && !_downloading.Contains(entry.FileId))
                {
                    _downloading.Add(entry.FileId);
                    needed.Add(entry);
                }
            }
        }

        if (needed.Count == 0) return;
        needed = PrioritizeBySchedule(needed);

        Console.WriteLine($"[Cache] Retry sweep: re-attempting {needed.Count} files");
        foreach (var entry in needed)
            await DownloadFile(entry);
        StartLoudnessSweep();
    }

    // Order a missing-files list by the applied download priority from
    // SetHotSet. Ids not in the priority list keep their relative order at
    // the end.
    private List<FileManifestEntry> PrioritizeBySchedule(List<FileManifestEntry> needed)
    {
        var priority = _downloadPriority;
        if (priority.Count == 0) return needed;
        var rank = new Dictionary<string, int>();
        // TryAdd keeps the first position when an id repeats in the priority list.
        for (var i = 0; i < priority.Count; i++) rank.TryAdd(priority[i], i);
        // Example: with priority [b, a], needed [x, a, b] sorts to [b, a, x]. OrderBy is stable,
        // so unranked ids keep their original order at the end.
        return needed.OrderBy(e => rank.TryGetValue(e.FileId, out var r) ? r : int.MaxValue).ToList();
    }

    private async Task DownloadFile(FileManifestEntry entry)
    {
        try
        {
            // Never trust the server-supplied file name or FileId — they
            // become part of the cache path. Allow-list the extension and
            // verify the final path stays inside the cache dir.
            var clientExt = Path.GetExtension(entry.FileName);
            if (string.IsNullOrEmpty(clientExt) || !AllowedExtensions.Contains(clientExt))
                clientExt = ".mp3";
            var destPath = Path.Combine(_sdDir, $"{entry.FileId}{clientExt}");
            // The separator is appended so that a sibling directory sharing the prefix (for
            // example "audio2" next to "audio") fails the check.
            if (!Path.GetFullPath(destPath).StartsWith(Path.GetFullPath(_sdDir) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                Console.WriteLine($"[Cache] Rejecting path-traversal FileId: {entry.FileId}");
                lock (_lock) { _failedDownloads.Add(entry.FileId); }
                return;
            }

            // Disk guard: evict unprotected tracks outside the manifest
            // before giving up on the download when SD is full.
            if (!EnsureSdFreeSpace(entry.SizeBytes, entry.FileId))
            {
                Console.WriteLine($"[Cache] Insufficient SD space for {entry.FileName} ({entry.SizeBytes} bytes) after eviction");
                lock (_lock) { _failedDownloads.Add(entry.FileId); }
                if (OnSyncStatusReport != null)
                    await OnSyncStatusReport(entry.FileId, 0, "error");
                return;
            }
            var url = $"{_serverBaseUrl}/api/audio/{Uri.EscapeDataString(entry.FileId)}";
            const int maxDownloadAttempts = 3;

            // Attempt loop so _downloading is always released (finally)
            // and each attempt carries its own cancellation token.
            for (var attempt = 1; attempt <= maxDownloadAttempts; attempt++)
            {
                // Each attempt gets a unique temp name, so a late write from an abandoned attempt
                // cannot collide with the next one.
                var tempPath = Path.Combine(_sdDir, $"{entry.FileId}.{Guid.NewGuid():N}.part");

                try
                {
                    Console.WriteLine($"[Cache] Downloading {entry.FileName} ({entry.SizeBytes} bytes) attempt {attempt}/{maxDownloadAttempts}...");
                    if (OnSyncStatusReport != null)
                        await OnSyncStatusReport(entry.FileId, 0, "downloading");
                    using var cts = new CancellationTokenSource();
                    // One token is used for headers, reads, writes and hashing. The window is
                    // reset per chunk, so 60 s covers any single gap, not the whole file.
                    cts.CancelAfter(ReadTimeout);
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    var downloadToken = _accessTokenProvider?.Invoke();
                    if (!string.IsNullOrEmpty(downloadToken))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", downloadToken);
                    using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    response.EnsureSuccessStatusCode();

                    // Falls back to the manifest size when the server sends no Content-Length. If
                    // both are 0, no progress is reported.
                    var totalBytes = response.Content.Headers.ContentLength ?? entry.SizeBytes;
                    long bytesRead = 0;

                    await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
                    await using (var fileStream = File.Create(tempPath))
                    {
                        var buffer = new byte[81920];
                        int read;
                        var lastProgress = 0;

                        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cts.Token)) > 0)
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                            bytesRead += read;
                            // Pushes the deadline 60 s past this chunk. A slow but steady download
                            // never times out; a stall longer than 60 s cancels it.
                            cts.CancelAfter(ReadTimeout); // reset stall window on each payload chunk

                            if (totalBytes > 0)
                            {
                                // Example: 512 of 2048 bytes gives 25. That fires the event, and
                                // because 25 is a multiple of 25 it also sends a status report.
                                var percent = (int)((bytesRead * 100) / totalBytes);
                                if (percent != lastProgress)
                                {
                                    lastProgress = percent;
                                    OnDownloadProgress?.Invoke(entry.FileId, percent);

                                    if (percent % 25 == 0 && OnSyncStatusReport != null)
                                        await OnSyncStatusReport(entry.FileId, percent, "downloading");
                                }
                            }
                            // Yield to the player decoder so downloads never
                            // starve audio output — a short non-blocking
                            // pause only while a track is playing.
                            if (_isPlayingProvider?.Invoke() ?? true)
                                await Task.Delay(10, cts.Token);
                        }
                        // The file stream must be flushed and closed before the length check, the
                        // hash and the Move. Otherwise the size can read short and the Move can
                        // fail on an open handle.
                        await fileStream.FlushAsync(cts.Token);
                    } // file stream disposed here, before finalize

                    var finalLength = new FileInfo(tempPath).Length;
                    // A manifest size of 0 skips this check. The hash check below still applies if
                    // a hash was sent.
                    if (entry.SizeBytes > 0 && finalLength != entry.SizeBytes)
                    {
                        Console.WriteLine($"[Cache] Size mismatch for {entry.FileName}: expected {entry.SizeBytes}, got {finalLength}; discarding");
                        TryDelete(tempPath);
                        // These retries reuse the attempt counter, so size failures, hash failures
                        // and exceptions together are limited to 3 tries.
                        if (attempt < maxDownloadAttempts) { await Task.Delay(2000); continue; }
                        lock (_lock) { _failedDownloads.Add(entry.FileId); }
                        if (OnSyncStatusReport != null) await OnSyncStatusReport(entry.FileId, 0, "error");
                        return;
                    }

                    // Content-hash validation: guards against tampering/corruption
                    // that file size alone can't catch. Servers without hashes (legacy)
                    // skip this — size parity is the weaker check they fall back on.
                    if (!string.IsNullOrEmpty(entry.ContentHash))
                    {
                        // The hash still runs under the per-attempt token. A long hash on a slow
                        // card is bounded by the remaining stall window.
                        var actualHash = await ComputeSha256Async(tempPath, cts.Token);
                        // ToHexString returns uppercase, so the comparison ignores case to accept
                        // a lowercase hex hash from the manifest.
                        if (!string.Equals(actualHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine($"[Cache] Hash mismatch for {entry.FileName}: expected {entry.ContentHash}, got {actualHash}; discarding");
                            TryDelete(tempPath);
                            if (attempt < maxDownloadAttempts) { await Task.Delay(2000); continue; }
                            lock (_lock) { _failedDownloads.Add(entry.FileId); }
                            if (OnSyncStatusReport != null) await OnSyncStatusReport(entry.FileId, 0, "error");
                            return;
                        }
                    }

                    // The old copy is deleted first because File.Move without overwrite throws if
                    // the target exists. A reader therefore briefly sees no file at destPath.
                    if (File.Exists(destPath)) File.Delete(destPath);
                    File.Move(tempPath, destPath);
                    // The index entry and the failure flag change together under the lock, so a
                    // sweep never sees the file as both present and failed.
                    lock (_lock) { _sdFiles[entry.FileId] = destPath; _failedDownloads.Remove(entry.FileId); }
                    Console.WriteLine($"[Cache] Downloaded {entry.FileName} ({finalLength} bytes) to SD");
                    if (OnSyncStatusReport != null)
                        await OnSyncStatusReport(entry.FileId, 100, "complete");
                    break; // success
                }
                catch (Exception ex)
                {
                    // Covers cancellation and HTTP errors alike. The partial temp file must not
                    // survive into the next attempt or a rescan.
                    TryDelete(tempPath);
                    var reason = ex is OperationCanceledException ? "stalled/timed out" : ex.Message;
                    Console.WriteLine($"[Cache] Download error for {entry.FileName} (attempt {attempt}/{maxDownloadAttempts}): {reason}");
                    if (attempt < maxDownloadAttempts)
                    {
                        Console.WriteLine($"[Cache] Retrying in 2s...");
                        await Task.Delay(2000);
                    }
                    else
                    {
                        lock (_lock) { _failedDownloads.Add(entry.FileId); }

                        // Report error to server
                        if (OnSyncStatusReport != null)
                            await OnSyncStatusReport(entry.FileId, 0, "error");
                    }
                }
            }
        }
        finally { lock (_lock) { _downloading.Remove(entry.FileId); } }
    }

    // ---- Hot tier ---------------------------------------------------------

    // Ensure at least `required` bytes free on the SD card, evicting
    // unprotected SD files outside the current manifest until there's
    // room. Returns false if the partition ended up below its floor anyway
    // (everything remaining is protected) — disk guard.
    private bool EnsureSdFreeSpace(long sizeBytes, string keepFileId)
    {
        // Example: a 5 MB file needs 105 MB free before the download starts.
        var required = sizeBytes + SdFreeMarginBytes;
        if (HasSdFreeSpace(required)) return true;

        var manifest = _lastManifest;
        var keepIds = new HashSet<string>(StringComparer.Ordinal) { keepFileId };
        // Every id in the last manifest is kept, plus the file being fetched. This holds even when
        // that file is absent from the manifest.
        if (manifest != null) foreach (var e in manifest.Files) keepIds.Add(e.FileId);

        List<KeyValuePair<string, string>> candidates;
        lock (_lock)
            candidates = _sdFiles.Where(kv => !keepIds.Contains(kv.Key)).ToList();

        // Candidates are walked in enumeration order: the disk guard's
        // purpose is freeing any space.
        foreach (var c in candidates)
        {
            TryDelete(c.Value);
            lock (_lock) { _sdFiles.Remove(c.Key); }
            // The RAM copy goes too, so the RAM index never points at an id no longer on SD.
            EvictFromRam(c.Key);
            Console.WriteLine($"[Cache] Evicted {c.Key} from SD to free space");
            if (HasSdFreeSpace(required)) return true;
        }
        return HasSdFreeSpace(required);
    }

    private bool HasSdFreeSpace(long required)
    {
        try { return new DriveInfo(_sdDir).AvailableFreeSpace >= required; }
        catch { return true; } // unknown FS: don't block downloads
    }

    // Called by the server-message handler with the audible-ordered id list
    // and the set of ids the client is currently playing/spooling. No-op when
    // the RAM tier is off. Never throws. Reconciliation is fire-and-forget;
    // while it runs, newly-downloaded clips are served from SD.
    public void SetHotSet(IReadOnlyList<string> scheduleOrdered, IReadOnlySet<string> protectedSet)
    {
        // Always recorded: the download queue uses it even with the RAM
        // tier off, ordering downloads by actual audibility.
        _downloadPriority = scheduleOrdered;
        if (!RamTier) return;
        _desiredSchedule = scheduleOrdered;
        _protectedHot = protectedSet;
        // The schedule and protected set are read when reconcile starts. A call made while a
        // reconcile is running is not applied until a later SetHotSet.
        _ = ReconcileHotSetAsync();
    }

    // Single-flight hot-set reconciliation: compute the desired set, evict RAM
    // clips not desired (unless protected), then copy SD->RAM in audibility
    // order, rank-guarded so a less-needed clip never evicts a better one.
    // Single-flight via a gate mutex; chunk-yield copy so the decoder
    // is not starved.
    private async Task ReconcileHotSetAsync()
    {
        if (!RamTier) return;
        // WaitAsync(0) never blocks. A concurrent caller returns at once instead of queuing.
        if (!await _promoteGate.WaitAsync(0)) return; // gate: a reconcile is already running
        try
        {
            var desiredSchedule = _desiredSchedule;
            var protectedSet = _protectedHot;

            // Desired set (audibility order) = this schedule's ids first, then
            // the frequently played. rank[id] = position for rank-guarded
            // eviction.
            var desired = new List<string>();
            var rank = new Dictionary<string, int>();
            // The first occurrence fixes an id's rank, so a schedule id keeps its rank even if it
            // is also frequent.
            void Add(string id) { if (rank.TryAdd(id, desired.Count)) desired.Add(id); }
            foreach (var id in desiredSchedule) Add(id);
            foreach (var id in TopFrequentSnapshot()) Add(id);
            var desiredSet = new HashSet<string>(desired);

            // Evict RAM clips we no longer want (keep hot-protected ones),
            // respecting the dwell window so overlaps don't thrash.
            List<string> ramIds;
            lock (_lock) ramIds = _ramFiles.Keys.ToList();
            foreach (var id in ramIds)
            {
                if (!desiredSet.Contains(id) && !protectedSet.Contains(id))
                {
                    DateTime promotedAt;
                    lock (_lock) { _ramPromotedAt.TryGetValue(id, out promotedAt); }
                    // An id with no promotion time reads DateTime.MinValue, which counts as past
                    // the dwell window.
                    if (DateTime.UtcNow - promotedAt >= RamDwell) EvictFromRam(id);
                }
            }

            var needDownload = false;
            foreach (var id in desired)
            {
                if (IsHot(id)) continue; // already in RAM
                var sd = GetSdPath(id);
                if (sd == null) { needDownload = true; continue; } // not yet on SD

                // The file may vanish between GetSdPath and this call; that id is then skipped.
                long size; try { size = new FileInfo(sd).Length; } catch { continue; }
                // Rank guard: only evict strictly-less-needed RAM clips; never
                // swap a more-needed clip out for a less-needed one.
                if (!EnsureRamFreeSpace(size + RamMarginBytes, rank[id], rank, protectedSet))
                    break;
                // The copy runs one clip at a time while the gate is held.
                await PromoteCopyAsync(id, sd);
            }
            // Missing files are fetched through the retry sweep, which is a no-op before any
            // manifest.
            if (needDownload) _ = RetryFailedDownloads(); // fire-and-forget; SD misses resolve in background
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Cache] Hot-set reconcile error: {ex.Message}");
        }
        finally
        {
            _promoteGate.Release();
        }
    }

    // Evict the least-needed RAM clip (highest rank, skipping protected) while
    // RAM is under the floor; stop when satisfied or nothing evictable remains.
    private bool EnsureRamFreeSpace(long required, int myRank, IReadOnlyDictionary<string, int> rank, IReadOnlySet<string> protectedSet)
    {
        if (RamFree() >= required) return true;
        List<string> resident;
        lock (_lock) resident = _ramFiles.Keys.ToList();
        var byRankDesc = resident
            .Where(id => !protectedSet.Contains(id))
            .Select(id => (Id: id, Rank: rank.TryGetValue(id, out var r) ? r : int.MaxValue))
            .Where(x => x.Rank > myRank)
            .OrderByDescending(x => x.Rank)
            .Select(x => x.Id);
        foreach (var victim in byRankDesc)
        {
            EvictFromRam(victim);
            if (RamFree() >= required) return true;
        }
        // Also false when nothing was evictable. With the tier off, RamFree is 0, so this always
        // fails.
        return RamFree() >= required;
    }

    // Copy SD->RAM in 1 MB chunks with a small inter-chunk yield while audio
    // is playing so the decoder stays fed. Stage to a temp FILE on
    // the same tmpfs then move (a player never sees a partial file). Never
    // throws.
    private async Task PromoteCopyAsync(string fileId, string sdPath)
    {
        if (_ramHotDir == null) return;
        var ext = Path.GetExtension(sdPath);
        var ramPath = Path.Combine(_ramHotDir, fileId + ext);
        // The temp file sits on the same tmpfs so the Move is a rename, not a second copy.
        var tmp = Path.Combine(_ramHotDir, $"{fileId}.{Guid.NewGuid():N}.part");
        try
        {
            await CopyThrottledAsync(sdPath, tmp);
            // Delete then Move, because File.Move without overwrite throws if the target exists.
            if (File.Exists(ramPath)) File.Delete(ramPath);
            File.Move(tmp, ramPath);
            // The promotion time starts the 60 s dwell window that ReconcileHotSetAsync checks
            // before evicting.
            lock (_lock) { _ramFiles[fileId] = ramPath; _ramPromotedAt[fileId] = DateTime.UtcNow; }
            Console.WriteLine($"[Cache] Promoted {fileId} to RAM");
        }
        catch (Exception ex)
        {
            TryDelete(tmp);
            Console.WriteLine($"[Cache] Promote {fileId} failed (plays from SD): {ex.Message}");
        }
    }

    // Remove a clip from the RAM index + disk. Safe for a currently-playing
    // file on Linux: the player's open FileStream keeps the inode alive and
    // playback continues; the next play reads from SD until it is promoted
    // again. Never throws.
    private void EvictFromRam(string fileId)
    {
        string? path;
        lock (_lock)
        {
            // A missing id returns quietly, so evicting twice is harmless.
            if (!_ramFiles.TryGetValue(fileId, out path)) return;
            _ramFiles.Remove(fileId);
            _ramPromotedAt.Remove(fileId);
        }
        // The file is deleted outside the lock. The index already forgets the id, so GetLocalPath
        // falls back to SD.
        TryDelete(path);
    }

    // Free space on the tmpfs, but no more than the room left under the configured cap. The margin
    // is added to that room, so a clip needing `size + RamMarginBytes` fits only within the cap.
    private long RamFree()
    {
        try
        {
            if (_ramHotDir == null) return 0;
            var underCap = _ramCapBytes + RamMarginBytes - new DirectoryInfo(_ramHotDir).EnumerateFiles().Sum(f => f.Length);
            return Math.Min(new DriveInfo(_ramHotDir).AvailableFreeSpace, underCap);
        }
        catch { return 0; }
    }

    // Chunk-copy with an inter-chunk yield while audio is playing.
    private async Task CopyThrottledAsync(string src, string dst)
    {
        await using var inFs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var outFs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = await inFs.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
        {
            await outFs.WriteAsync(buffer.AsMemory(0, read));
            // A missing provider counts as playing, so every 1 MB chunk is followed by a 10 ms
            // pause.
            if (_isPlayingProvider?.Invoke() ?? true) await Task.Delay(10); // short non-blocking yield while audible
        }
        await outFs.FlushAsync();
    }

    // RecordPlay counts actual plays for hot-tier candidacy; it only holds
    // the lock briefly, and the disk write happens on a background task at
    // most every 60 s.
    public void RecordPlay(string fileId)
    {
        if (!IsValidFileId(fileId)) return;
        var now = DateTime.UtcNow;
        bool persist = false;
        lock (_lock)
        {
            // The old score is first decayed to now and then 1 is added, so the stored score is
            // always relative to the stored time.
            var score = DecayedScoreLocked(fileId, now) + 1.0;
            _freq[fileId] = (score, now);
            // Writes at most once per 60 s. Plays inside the window are saved by the next persist
            // that fires.
            if (now - _lastFreqPersist > TimeSpan.FromSeconds(60))
            {
                _lastFreqPersist = now;
                persist = true;
            }
        }
        if (persist) _ = Task.Run(PersistFrequency);
    }

    // Decayed score without mutating (read path). Caller holds _lock.
    private double DecayedScoreLocked(string fileId, DateTime now)
    {
        if (!_freq.TryGetValue(fileId, out var rec)) return 0;
        var days = (now - rec.Last).TotalDays;
        // A Last in the future, for example after a clock change, returns the score undecayed
        // instead of growing it.
        if (days <= 0) return rec.Score;
        // Example: score 4 after 14 days is 4 × 0.5^2 = 1, which is exactly at the 1.0 floor.
        return rec.Score * Math.Pow(0.5, days / FreqHalfLifeDays);
    }

    // Decay-ranked snapshot of ids above the min-play floor. Cheap
    // — called once per reconcile, not per clip.
    private List<string> TopFrequentSnapshot()
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            return _freq.Keys
                .Select(k => (Id: k, Score: DecayedScoreLocked(k, now)))
                .Where(x => x.Score >= FreqMinScore)
                .OrderByDescending(x => x.Score)
                .Select(x => x.Id)
                .ToList();
        }
    }

    private void LoadFrequency()
    {
        try
        {
            if (!File.Exists(_freqPath)) return;
            var obj = JsonSerializer.Deserialize<Dictionary<string, FreqRecord>>(File.ReadAllText(_freqPath));
            if (obj != null)
                lock (_lock)
                    foreach (var kv in obj)
                        if (kv.Value != null) _freq[kv.Key] = (kv.Value.Score, kv.Value.Last);
            Console.WriteLine($"[Cache] Loaded {_freq.Count} play-frequency records");
        }
        catch (Exception ex) { Console.WriteLine($"[Cache] Frequency load error: {ex.Message}"); }
    }

    private void PersistFrequency()
    {
        try
        {
            Dictionary<string, FreqRecord> snapshot;
            lock (_lock)
                snapshot = _freq.ToDictionary(kv => kv.Key, kv => new FreqRecord { Score = kv.Value.Score, Last = kv.Value.Last });
            File.WriteAllText(_freqPath, JsonSerializer.Serialize(snapshot));
        }
        catch (Exception ex) { Console.WriteLine($"[Cache] Frequency persist error: {ex.Message}"); }
    }

    /// <summary>
    /// The tuple has fields, not properties, so it cannot round-trip through System.Text.Json with
    /// its default settings. This class gives named properties.
    /// </summary>
    private sealed class FreqRecord { public double Score { get; set; } public DateTime Last { get; set; } }

    // Streamed SHA-256 of a file on disk — content validation
    // supplementing the size-parity check.
    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, ct);
        return Convert.ToHexString(hash);
    }

    private static void TryDelete(string? path)
    {
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
    }

    // ---- Loudness normalization -------------------------------------------

    public double GetLoudnessGainDb(string fileId)
    {
        // 0 dB, meaning no change, for unmeasured or failed files and for unknown ids.
        lock (_lock) { return _loudnessGainDb.TryGetValue(fileId, out var g) ? g : 0.0; }
    }

    // Background analysis sweep: measures whatever's on SD but unmeasured.
    // Non-blocking, gate-serialized, Linux only.
    private void StartLoudnessSweep()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return;
        _ = Task.Run(async () =>
        {
            // Non-blocking gate: only one sweep runs, and extra starts return at once.
            if (!await _sweepGate.WaitAsync(0)) return;
            try { await AnalyzeUnmeasuredAsync(); }
            catch (Exception ex) { Console.WriteLine($"[Loudness] Sweep error: {ex.Message}"); }
            finally { _sweepGate.Release(); }
        });
    }

    private async Task AnalyzeUnmeasuredAsync()
    {
        // The loop ends because every attempted file lands in the gain map or the failed set. A
        // failed file is not retried while the process runs.
        while (true) // re-scan each pass: manifest syncs may add files mid-sweep
        {
            List<KeyValuePair<string, string>> pending;
            lock (_lock)
                pending = _sdFiles.Where(kv => !_loudnessGainDb.ContainsKey(kv.Key) && !_loudnessFailed.Contains(kv.Key)).ToList();
            if (pending.Count == 0) return;

            foreach (var kv in pending)
            {
                // The file may have been evicted from SD since the snapshot, or deleted behind the
                // index; one the index still lists is marked failed so the next pass skips it.
                if (!File.Exists(kv.Value)) { lock (_lock) if (_sdFiles.ContainsKey(kv.Key)) _loudnessFailed.Add(kv.Key); continue; }
                var gain = await MeasureLoudnessGainAsync(kv.Value);
                lock (_lock)
                {
                    if (gain != null) _loudnessGainDb[kv.Key] = gain.Value;
                    else _loudnessFailed.Add(kv.Key);
                }
                if (gain != null)
                {
                    // The whole map is rewritten after each successful file, so a crash loses at
                    // most the file in progress.
                    PersistLoudness();
                    Console.WriteLine($"[Loudness] {kv.Key}: gain {gain.Value:F1} dB");
                }
                else Console.WriteLine($"[Loudness] {kv.Key}: measurement failed (skipping)");
                await Task.Delay(500); // yield between files; never contend with the decoder
            }
        }
    }

    // Pass 1 of loudnorm measurement: returns the gain (dB) to apply so the
    // track lands at -16 LUFS (with headroom clamp), or null on any
    // error/timeout. Measurement only — applied pre-EQ by the player.
    private async Task<double?> MeasureLoudnessGainAsync(string path)
    {
        try
        {
            using var proc = new Process();
            proc.StartInfo = new ProcessStartInfo("ffmpeg")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList passes each argument unsplit, so spaces or quotes in the path cannot
            // alter the command.
            foreach (var arg in new[] { "-hide_banner", "-nostats", "-i", path, "-af", "loudnorm=print_format=json", "-f", "null", "-" })
                proc.StartInfo.ArgumentList.Add(arg);

            proc.Start();
            // Setting the priority can fail if the process has already exited. That failure is
            // ignored.
            try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }

            // Both pipes are drained before waiting. Waiting first can deadlock once ffmpeg fills
            // a pipe buffer.
            var stderrTask = proc.StandardError.ReadToEndAsync();
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            try
            {
                await proc.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // A file that times out returns null and is marked failed by the caller.
                try { proc.Kill(entireProcessTree: true); } catch { }
                return null;
            }

            var stderr = await stderrTask;
            await stdoutTask;

            // loudnorm's JSON block is the last {...} in stderr; values are
            // numbers in modern ffmpeg but accept quoted strings too.
            var open = stderr.LastIndexOf('{');
            var close = stderr.LastIndexOf('}');
            if (open < 0 || close <= open) return null;
            using var doc = JsonDocument.Parse(stderr.Substring(open, close - open + 1));
            var root = doc.RootElement;
            if (!TryReadJsonDouble(root, "input_i", out var inputI)) return null;

            // Example: input -30 LUFS gives +14, clamped to +12. Input -2 gives -14, clamped to
            // -12.
            var gain = Math.Clamp(LoudnessTargetLufs - inputI, -LoudnessMaxGainDb, LoudnessMaxGainDb);
            // True-peak headroom clamp: gain must not push peaks above
            // about -1 dBTP. If true peaks weren't estimated, gain alone.
            if (TryReadJsonDouble(root, "input_tp", out var inputTp))
            {
                // Example: input_tp -4 gives maxSafe 3, so a +12 gain is cut to +3. This can also
                // lower the gain below -12.
                var maxSafe = -1.0 - inputTp;
                if (gain > maxSafe) gain = maxSafe;
            }
            return gain;
        }
        catch { return null; }
    }

    private static bool TryReadJsonDouble(JsonElement root, string name, out double val)
    {
        val = 0;
        if (!root.TryGetProperty(name, out var p)) return false;
        if (p.ValueKind == JsonValueKind.String)
            return double.TryParse(p.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out val);
        return p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out val);
    }

    private void LoadLoudness()
    {
        try
        {
            if (!File.Exists(_loudnessPath)) return;
            var obj = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(_loudnessPath));
            // Entries are loaded without id validation. They are only read back by id, so an
            // unknown key is never used.
            if (obj != null) lock (_lock) foreach (var kv in obj) _loudnessGainDb[kv.Key] = kv.Value;
            Console.WriteLine($"[Loudness] Loaded {_loudnessGainDb.Count} cached measurements");
        }
        catch (Exception ex) { Console.WriteLine($"[Loudness] Load error: {ex.Message}"); }
    }

    private void PersistLoudness()
    {
        try
        {
            Dictionary<string, double> snapshot;
            lock (_lock) snapshot = new Dictionary<string, double>(_loudnessGainDb);
            File.WriteAllText(_loudnessPath, JsonSerializer.Serialize(snapshot));
        }
        catch (Exception ex) { Console.WriteLine($"[Loudness] Persist error: {ex.Message}"); }
    }
}
