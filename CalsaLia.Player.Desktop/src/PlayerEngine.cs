/*
 * Runs the player: the constructor builds the mpv player, server connection, file cache, schedule
 * resolver and sync manager from DeviceConfig and routes server messages into them. Start opens
 * the connection only when a server URL is set, then starts the tick loop, which under _tickLock
 * copies the clock offset and ticks the sync manager, forwards captured console lines about once a
 * second and raises SnapshotChanged. Connection handlers write fields that the tick loop reads,
 * most of them volatile, and schedule swaps take the tick's lock. DisposeAsync stops the loop
 * before closing the connection and the player.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrivaTia.Audio;
using PrivaTia.Config;
using PrivaTia.Network;
using PrivaTia.Schedule;
using Velopack;

namespace CalsaLia.Player.Desktop
{
    /// <summary>
    /// Creates the engine's parts from the settings, joins them, ticks playback every 100 ms and
    /// publishes a fresh PlayerSnapshot after each tick.
    /// </summary>
    public sealed class PlayerEngine : IAsyncDisposable
    {
        private readonly DeviceConfig _config;
        private readonly ServerConnection _connection;
        private readonly FileCacheManager _cache;
        private readonly LocalScheduleResolver _resolver;
        private readonly MpvAudioPlayer _player;
        private readonly AudioSyncManager _sync;
        // Schedule updates arrive on the receive loop; ticks must not see the slots change midway.
        private readonly object _tickLock = new();
        private readonly CancellationTokenSource _cts = new();
        private readonly string _version = typeof(PlayerEngine).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        private Task? _connectionTask;
        private Task? _tickTask;
        /// <summary>
        /// Set by the first online report and never cleared, it lets ConnectionText tell a first
        /// connection attempt from a reconnect.
        /// </summary>
        private bool _everConnected;
        /// <summary>
        /// Created in a field initializer, so it wraps the console writer that was in place before
        /// the constructor's Console.SetOut.
        /// </summary>
        private readonly LogCapture _logs = new(Console.Out);
        private int _tickCount;
        private DateTime _identifyUntil;
        /// <summary>
        /// Written by connection handlers or the update task and read by the tick loop, hence
        /// volatile.
        /// </summary>
        private volatile string? _adoptionCode;
        private volatile string? _statusNote;
        private volatile VelopackAsset? _pendingUpdate;

        public PlayerSnapshot Snapshot { get; private set; } = PlayerSnapshot.Empty;
        public event Action<PlayerSnapshot>? SnapshotChanged;

        public PlayerEngine(DeviceConfig config)
        {
            _config = config;
            // The delegate reads _config.AccessToken at each call, so after adoption it returns
            // the saved token without rebuilding the connection or cache.
            Func<string?> token = () => _config.AccessToken;
            _player = new MpvAudioPlayer(config.AudioOutput, config.SelectedAudioDevice);
            _connection = new ServerConnection(config.ServerUrl, config.DeviceId, config.Name, config.Role, config.SelectedAudioDevice, token);
            var ramDir = string.IsNullOrEmpty(config.RamHotDir) ? null : config.RamHotDir;
            // RamCapMb is a long, so the byte count is computed without int overflow: 256 becomes
            // 268435456.
            _cache = new FileCacheManager(config.ServerUrl, token, config.CacheDir, ramDir, config.RamCapMb * 1024 * 1024, () => _player.IsPlaying, config.MetaDir);
            _resolver = new LocalScheduleResolver(config.MetaDir);
            _sync = new AudioSyncManager(_player, _cache, _resolver);
            _sync.SetInitialGlobalSpeed(config.GlobalSpeed);
            // A learned speed is saved, so the next start begins from it through
            // SetInitialGlobalSpeed.
            _sync.OnGlobalSpeedLearned += speed => { _config.GlobalSpeed = speed; _config.Save(); };

            _connection.OnScheduleDataReceived += schedule => { lock (_tickLock) _resolver.UpdateSchedule(schedule); };
            _connection.OnFileManifestReceived += manifest => _ = _cache.HandleFileManifest(manifest);
            _connection.OnPlaybackStateReceived += _sync.HandlePlaybackState;
            // The |= keeps _everConnected true after the first online report, while every change
            // still reaches the sync manager.
            _connection.OnConnectionStateChanged += online => { _everConnected |= online; _sync.SetOnlineStatus(online); };
            _cache.OnSyncStatusReport += _connection.SendSyncStatus;
            _connection.HeartbeatProvider = () => new HeartbeatMessage
            {
                IsPlaying = _player.IsPlaying,
                FileId = _player.CurrentFileId,
                Position = Math.Max(0, _player.GetPosition()),
                DriftMs = _sync.CurrentDriftMs
            };

            // Identify lasts 10 s from the latest message; BuildSnapshot shows the banner while
            // the current time is before this deadline.
            _connection.OnIdentifyReceived += _ => { _identifyUntil = DateTime.UtcNow.AddSeconds(10); Console.WriteLine("[Engine] Identify for 10 s"); };
            _connection.OnShowAdoptionCodeReceived += m => _adoptionCode = m?.Code;
            _connection.OnAdoptedReceived += m =>
            {
                _config.AccountName = m?.AccountName;
                _config.AccessToken = m?.AccessToken;
                _config.Save();
                _adoptionCode = null;
                Console.WriteLine($"[Engine] Adopted by {m?.AccountName}");
            };
            // Enabling before the message, and on stop writing before disabling, puts both notices
            // into the lines sent to the server.
            _connection.OnStartLogsReceived += () => { _logs.Enabled = true; Console.WriteLine("[Engine] Sending logs to the server"); };
            _connection.OnStopLogsReceived += () => { Console.WriteLine("[Engine] Log sending stopped"); _logs.Enabled = false; };
            _connection.OnCheckUpdateReceived += () => _ = CheckUpdateAsync();
            // From here on every console write in the process passes through LogCapture; earlier
            // output, such as mpv's ready message, only reached the original console.
            Console.SetOut(_logs);
        }

        /// <summary>
        /// Without a server URL no connection task exists, so snapshots report OnlineIntent false;
        /// the tick loop runs either way.
        /// </summary>
        public void Start()
        {
            if (string.IsNullOrEmpty(_config.ServerUrl))
                Console.WriteLine("[Engine] No server URL set: playing from the cached schedule only");
            else
                _connectionTask = _connection.StartAsync();
            _tickTask = TickLoopAsync(_cts.Token);
        }

        /// <summary>
        /// Ends when cancellation makes WaitForNextTickAsync throw OperationCanceledException,
        /// which DisposeAsync absorbs; any other exception in a tick is logged and the loop goes
        /// on.
        /// </summary>
        private async Task TickLoopAsync(CancellationToken token)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                try
                {
                    lock (_tickLock)
                    {
                        _sync.ClockOffsetMs = _connection.ClockSync.OffsetMs;
                        _sync.Tick();
                    }
                    // On every tenth 100 ms tick, about once a second, the queued lines are
                    // drained into one batch whose send is not awaited.
                    if (++_tickCount % 10 == 0 && !_logs.Lines.IsEmpty)
                    {
                        var batch = new List<string>();
                        while (_logs.Lines.TryDequeue(out var line)) batch.Add(line);
                        _ = _connection.SendLogData(batch);
                    }
                    Snapshot = BuildSnapshot();
                    SnapshotChanged?.Invoke(Snapshot);
                }
                catch (Exception ex) { Console.WriteLine($"[Engine] Tick error: {ex.Message}"); }
            }
        }

        private PlayerSnapshot BuildSnapshot()
        {
            var clock = _connection.ClockSync;
            var connected = _connection.IsConnected;
            var playing = _player.IsPlaying;
            var slots = _resolver.ResolvedSlots;
            var slotIndex = _sync.CurrentSlotIndex;
            // The next slot wraps to the first: with 5 slots and index 4, (4 + 1) % 5 gives 0; no
            // active slot (-1) or no slots gives null.
            var next = slotIndex >= 0 && slots.Count > 0 ? slots[(slotIndex + 1) % slots.Count] : null;
            var ramDir = _config.RamHotDir;
            // Read on each tick from /proc/meminfo; both values are 0 when it cannot be read.
            var (totalRamMb, freeRamMb) = ReadMemoryMb();
            // OnlineIntent is true only while the connection task is still running; RamUsedMb sums
            // the files in the RAM folder, truncated to whole MB, and is 0 when the folder is
            // unset or missing; CacheTier is ram only when the current file is hot, otherwise sd,
            // idle included.
            return new PlayerSnapshot
            {
                DeviceName = _config.Name,
                Version = _version,
                Role = _config.Role,
                AccountName = _config.AccountName,
                IpAddress = ServerConnection.GetLocalIpAddress() ?? "",
                OnlineIntent = _connectionTask is { IsCompleted: false },
                IsConnected = connected,
                StatusText = StatusText(connected, playing),
                IsPlaying = playing,
                TrackName = playing ? _sync.CurrentTrackName : null,
                PlaylistName = playing ? _sync.CurrentPlaylistName : null,
                Position = Math.Max(0, _player.GetPosition()),
                Duration = _player.GetDuration(),
                DriftMs = _sync.CurrentDriftMs,
                NextFileName = next?.FileName,
                NextPlaylistName = next?.PlaylistName,
                NextStartTime = next?.StartTime,
                GlobalSpeed = _sync.GlobalSpeed,
                ClockOffsetMs = clock.OffsetMs,
                RoundTripMs = clock.RoundTripMs,
                Calibrated = clock.IsCalibrated,
                CachedFileCount = _cache.CachedFileCount,
                FreeSpaceMb = _cache.FreeSpaceMb,
                RamHotCount = _cache.RamHotCount,
                RamUsedMb = Directory.Exists(ramDir) ? new DirectoryInfo(ramDir).EnumerateFiles().Sum(f => f.Length) / (1024 * 1024) : 0,
                RamCapMb = _config.RamCapMb,
                RamEnabled = !string.IsNullOrEmpty(ramDir),
                CacheTier = _player.CurrentFileId is { } id && _cache.IsHot(id) ? "ram" : "sd",
                FreeRamMb = freeRamMb,
                TotalRamMb = totalRamMb,
                ScheduleName = _resolver.ScheduleName,
                TimeZone = _resolver.TimeZone,
                CurrentSlotIndex = slotIndex,
                TotalSlotsToday = slots.Count,
                IsIdentifying = DateTime.UtcNow < _identifyUntil,
                IsWaitingForAdoption = !string.IsNullOrEmpty(_adoptionCode),
                AdoptionCode = _adoptionCode ?? "",
                UpdateReady = _pendingUpdate != null,
                UpdateVersion = _pendingUpdate?.Version.ToString(),
            };
        }

        private string StatusText(bool connected, bool playing)
        {
            var note = _statusNote;
            // A note from the update check is appended after a middle dot, e.g. "Online — idle ·
            // Update check failed: …".
            return note == null ? ConnectionText(connected, playing) : $"{ConnectionText(connected, playing)} · {note}";
        }

        /// <summary>
        /// Checks in order: no server URL, connected, then whether a connection ever succeeded, so
        /// a device that never connected shows Connecting rather than Offline.
        /// </summary>
        private string ConnectionText(bool connected, bool playing)
        {
            var what = playing ? "playing" : "idle";
            if (string.IsNullOrEmpty(_config.ServerUrl)) return $"No server set — {what} from cache";
            if (connected) return $"Online — {what}";
            return _everConnected ? $"Offline — {what} from cache, reconnecting" : $"Connecting to {_config.ServerUrl}…";
        }

        /// <summary>
        /// Runs on a server request and does not throw: each outcome, any exception included, ends
        /// up as the status note.
        /// </summary>
        private async Task CheckUpdateAsync()
        {
            try
            {
                var manager = new UpdateManager(_config.UpdateUrl);
                if (!manager.IsInstalled)
                {
                    Note("Not installed by Velopack: updates are off");
                    return;
                }
                var update = await manager.CheckForUpdatesAsync();
                if (update == null)
                {
                    Note($"Up to date ({manager.CurrentVersion})");
                    return;
                }
                await manager.DownloadUpdatesAsync(update);
                _pendingUpdate = update.TargetFullRelease;
                // ProcessExit comes on a normal exit and on SIGTERM alike.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => manager.WaitExitThenApplyUpdates(update.TargetFullRelease, silent: true, restart: false);
                Note($"Update {update.TargetFullRelease.Version} downloaded, applied when the program exits");
            }
            catch (Exception ex) { Note($"Update check failed: {ex.Message}"); }
        }

        private void Note(string text)
        {
            _statusNote = text;
            Console.WriteLine($"[Update] {text}");
        }

        private static (long Total, long Free) ReadMemoryMb()
        {
            try
            {
                var lines = File.ReadAllLines("/proc/meminfo");
                // Each line looks like "MemTotal:  8048000 kB"; the second space-separated token
                // is the kB count, so 8048000 becomes 7859 MB, and a missing key or bad number
                // falls into the catch.
                long Kb(string key) => long.Parse(lines.First(l => l.StartsWith(key)).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
                return (Kb("MemTotal:") / 1024, Kb("MemAvailable:") / 1024);
            }
            catch { return (0, 0); }
        }

        /// <summary>
        /// Passes console output on and, while logs are on, keeps its lines for the server.
        /// </summary>
        private sealed class LogCapture(TextWriter inner) : TextWriter
        {
            /// <summary>
            /// Holds the text of the current line until its newline arrives, so a line written in
            /// pieces is queued whole.
            /// </summary>
            private readonly StringBuilder _line = new();
            public ConcurrentQueue<string> Lines { get; } = new();
            public volatile bool Enabled;
            public override Encoding Encoding => inner.Encoding;

            public override void Write(char value) => Write(value.ToString());

            public override void Write(string? value)
            {
                inner.Write(value);
                foreach (var c in value ?? "")
                {
                    if (c != '\n') { _line.Append(c); continue; }
                    // A trailing carriage return is dropped, and the buffer is cleared even while
                    // capture is off, so text from that time never prefixes a later queued line.
                    if (Enabled) Lines.Enqueue(_line.ToString().TrimEnd('\r'));
                    _line.Clear();
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The tick loop is stopped and awaited before the connection and player go, so no tick
            // calls into a destroyed mpv handle.
            _cts.Cancel();
            try { if (_tickTask != null) await _tickTask; } catch (OperationCanceledException) { }
            await _connection.DisposeAsync();
            _player.Dispose();
            Console.WriteLine("[Engine] Stopped");
        }
    }
}
