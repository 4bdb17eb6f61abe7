using System;
using System.Collections.Generic;
using System.Linq;
using PrivaTia.Network;
using PrivaTia.Schedule;

namespace PrivaTia.Audio;

/// <summary>
/// Coordinates playback state, audio player, and file cache for sync.
///
/// Schedule-based model: the device resolves which track should be playing
/// right now from its cached schedule and the local clock, then seeks to the
/// expected position. No server commands or drift correction needed.
/// </summary>
public class AudioSyncManager
{
    private readonly IAudioPlayer _player;
    private readonly IFileCache _cache;
    private readonly LocalScheduleResolver _scheduleResolver;

    private PlaybackStateMessage? _lastServerState;
    private bool _isOnline;
    private double _currentDriftMs;
    private long _slotStartTimeUtcMs; // UTC epoch ms when the current track run started (for position calc)
    private long _trackLoadCooldownUntilMs; // Prevents spamming PlayAsync if file stays locked
    private const int TRACK_LOAD_COOLDOWN_MS = 3000; // Retry every 3s instead of every tick
    private const int LOOKAHEAD_MINUTES = 30;
    private const int MAX_HOT_SET_TRACKS = 64;

    // Rolling window of per-track rate samples (mpv time delta ÷ wall time delta).
    // The mean over the window yields the device's intrinsic playback rate;
    // its inverse is adopted as the global speed.
    private double _globalSpeed = 1.0;
    private readonly Queue<double> _rateSamples = new Queue<double>();
    private const int RATE_WINDOW = 10;
    private const int MIN_RATE_SAMPLES = 3;
    private const double MAX_GLOBAL_SPEED_OFFSET = 0.01; // Cap adjustment to ±1% (0.99–1.01)
    private const double MIN_RATE_SAMPLE_SECONDS = 45.0; // Shorter samples are discarded
    public event Action<double>? OnGlobalSpeedLearned;
    private string? _recordedRunFileId; // Which file the current recorded run is for
    private int _consecutivePositionFailures;
    private const int POSITION_FAIL_THRESHOLD = 2; // Consecutive null GetPosition() before run completes
    private string? _staleWarnedDate; // Resolved date already warned about

    /// <summary>
    /// Max seconds a run may lie in the future when its track is started.
    /// Beyond this the track is restarted from zero instead.
    /// </summary>
    private const double MAX_START_BACKDATE_SEC = 120.0;
    private long _completedRunStartMs;   // RunStartMs of run that just finished
    private string? _completedRunFileId; // FileId of run that just finished

    // Current track info for UI display
    public string? CurrentTrackName { get; private set; }
    public string? CurrentPlaylistName { get; private set; }
    /// <summary>Index of the schedule slot active at the last tick; -1 for none.</summary>
    public int CurrentSlotIndex { get; private set; } = -1;
    public double GlobalSpeed => _globalSpeed;
    private double _speedUsedThisTrack = 1.0; // Speed at track start (for rate sample)

    public AudioSyncManager(IAudioPlayer player, IFileCache cache, LocalScheduleResolver scheduleResolver)
    {
        _player = player;
        _cache = cache;
        _scheduleResolver = scheduleResolver;
    }

    /// <summary>
    /// Called after RPi boot to restore the learned global speed from the device settings.
    /// Must be called before any audio plays.
    /// </summary>
    public void SetInitialGlobalSpeed(double speed)
    {
        // Values outside 0.99–1.01, including NaN, are ignored and speed stays 1.0.
        if (speed >= 1.0 - MAX_GLOBAL_SPEED_OFFSET && speed <= 1.0 + MAX_GLOBAL_SPEED_OFFSET)
        {
            _globalSpeed = speed;
            _speedUsedThisTrack = speed;
        }
    }

    private long _recordedRunStartMs = SLOT_START_UNKNOWN;
    private const long SLOT_START_UNKNOWN = long.MinValue;
    public double CurrentDriftMs => _currentDriftMs;

    public bool IsOnline => _isOnline;
    public PlaybackStateMessage? LastServerState => _lastServerState;

    /// <summary>Value of the server clock skew.</summary>
    public double ClockOffsetMs
    {
        // Interlocked 64-bit access avoids a torn read on ARM.
        get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _clockOffsetBits));
        set => Interlocked.Exchange(ref _clockOffsetBits, BitConverter.DoubleToInt64Bits(value));
    }
    private long _clockOffsetBits;

    public void HandlePlaybackState(PlaybackStateMessage state)
    {
        _lastServerState = state;
        // Any state message marks the device online, with no separate connect event.
        _isOnline = true;    // WebSocket connected → mark online
    }

    /// <summary>
    /// Records whether the server connection is up. Playback follows the
    /// device clock and is not interrupted by a disconnect.
    /// </summary>
    public void SetOnlineStatus(bool online)
    {
        _isOnline = online;
    }

    /// <summary>
    /// Called periodically by the engine (e.g., every 100ms) to
    /// re-evaluate what should be playing and where.
    /// </summary>
    public void Tick()
    {
        UpdateAppliedOffset();

        // --- Schedule-based playback ---
        if (_scheduleResolver.ResolvedSlots.Count == 0)
        {
            CurrentSlotIndex = -1;
            // No schedule — stop playback if something is playing
            if (_player.IsPlaying)
            {
                Console.WriteLine("[Sync] No schedule slots, stopping playback");
                FinalizeRateSample();
                _player.Stop();
                ResetRateTracking();
            }
            return;
        }

        // Log if the device clock hasn't synced to today yet (resolver may be
        // following yesterday's slots until a fresh schedule arrives).
        var resolvedDate = _scheduleResolver.ResolvedDate;
        if (!string.IsNullOrEmpty(resolvedDate))
        {
            var localToday = GetLocalToday();
            // The warning is logged once per resolved date. A null local date, from a failed time
            // zone lookup, does not warn.
            if (localToday != null && localToday != resolvedDate
                && _staleWarnedDate != resolvedDate)
            {
                _staleWarnedDate = resolvedDate;
                Console.WriteLine($"[Sync] Schedule resolved for {resolvedDate} but local date is {localToday} — " +
                    "following cached slots (request a fresh schedule when reconnected)");
            }
        }

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Resolve current playback position from schedule.
        // referenceTimeMs = when this run's first slot airs (UTC epoch ms).
        var (index, slot, referenceTimeMs, localNow, _) = ResolveCurrentPlayback();
        CurrentSlotIndex = index;
        if (slot?.FileId != null)
        {
            UpdateHotSet(index, slot.FileId, localNow);
        }

        // Respect cooldown between PlayAsync calls to avoid spamming when file is locked
        if (nowMs < _trackLoadCooldownUntilMs) return;

        // Stopping is also subject to the cooldown above, so it can lag a just-started track by up
        // to 3 s.
        if (slot == null || slot.FileId == null)
        {
            // No slot covers right now, so stop the audio player.
            if (_player.IsPlaying)
            {
                Console.WriteLine("[Sync] No active schedule slot, stopping");
                FinalizeRateSample();
                _player.Stop();
                ResetRateTracking();
            }
            return;
        }

        var localPath = _cache.GetLocalPath(slot.FileId);

        // Track is not cached locally, can't play
        if (localPath == null) return;

        // Start playback if nothing is playing or the wrong file is playing
        if (!_player.IsPlaying || _player.CurrentFileId != slot.FileId)
        {
            // A run that ended through repeated failed position reads is remembered by its run
            // start and file, so later ticks inside the same slot do not restart a finished track.
            // A new run start or a different file clears this guard.
            if (_completedRunStartMs == referenceTimeMs && _completedRunFileId == slot.FileId)
                return; // Track already completed its run — dont replay
            // The old track's sample is closed while its baseline and _speedUsedThisTrack still
            // belong to it. StartTrack resets both.
            if (_player.IsPlaying && _player.CurrentFileId != slot.FileId)
                FinalizeRateSample(); // Track changed — finalize old track's rate sample
            StartTrack(slot, localPath, referenceTimeMs, nowMs);
        }
        else
        {
            // Already playing this track — verify position is still in sync
            var actualPos = _player.GetPosition();
            // A negative position means the player could not report one. This is treated as the
            // track having reached its end, not as a seek error.
            if (actualPos < 0)
            {
                // Position unknown — require consecutive failed reads before
                // concluding the track has finished its run.
                _consecutivePositionFailures++;
                // With a threshold of 2, one failed read is tolerated. The run is only marked
                // complete on the second failure in a row.
                if (_consecutivePositionFailures < POSITION_FAIL_THRESHOLD)
                    return; // Try again next tick
                _consecutivePositionFailures = 0;
                // The sample must be closed before Stop and ResetRateTracking, because the reset
                // drops the baseline and the sample would be lost.
                FinalizeRateSample();
                _completedRunStartMs = referenceTimeMs;
                _completedRunFileId = slot.FileId;
                _player.Stop();
                ResetRateTracking();
                return;
            }
            // Any successful read clears the counter, so only failures in a row count.
            _consecutivePositionFailures = 0;
            TrackPlaybackRate(nowMs, actualPos);
        }
    }

    private void StartTrack(ResolvedSlot slot, string localPath, long referenceTimeMs, long nowMs)
    {
        // RecordPlay once per run; referenceTimeMs marks the run start — the
        // slot time of the FIRST consecutive slot referencing this file, so a
        // track spanning multiple slots only increments once.
        if (slot.FileId != null && (_recordedRunStartMs != referenceTimeMs || _recordedRunFileId != slot.FileId))
        {
            _recordedRunStartMs = referenceTimeMs;
            _recordedRunFileId = slot.FileId;
            _cache.RecordPlay(slot.FileId);
        }

        // The run start could not be computed, so start the track from 0:00.
        if (referenceTimeMs == SLOT_START_UNKNOWN)
        {
            Console.WriteLine($"[Sync] Slot start unknown for {slot.FileName}, starting from 0");
            RestartTrackFromZero(slot, localPath, nowMs);
            return;
        }

        _slotStartTimeUtcMs = referenceTimeMs;
        var expectedPos = ComputeExpectedPosition();

        // Run starts too far in the future: restart the track from zero instead.
        if (expectedPos < -MAX_START_BACKDATE_SEC)
        {
            Console.WriteLine($"[Sync] Run start {expectedPos:F1}s in the future for {slot.FileName}, starting from 0");
            RestartTrackFromZero(slot, localPath, nowMs);
            return;
        }
        var startPos = Math.Max(0.0, expectedPos);

        Console.WriteLine($"[Sync] Playing: {slot.FileName} (position {startPos:F1}s, speed {_globalSpeed:F5})");

        // Track info for UI display
        CurrentTrackName = slot.FileName;
        CurrentPlaylistName = slot.PlaylistName;
        ResetRateTracking();

        // Debounce: don't retry PlayAsync for a few seconds (file may be locked by cache update)
        _trackLoadCooldownUntilMs = nowMs + TRACK_LOAD_COOLDOWN_MS;
        PlaySource(slot, localPath, startPos);
        // This records the speed the track is actually played at. FinalizeRateSample divides it
        // out, so a later change to _globalSpeed does not skew this track's sample.
        _speedUsedThisTrack = _globalSpeed;
        _player.SetSpeed(_globalSpeed);
    }

    // Plays from the cache's hot stream when one is available, else from the local file.
    private void PlaySource(ResolvedSlot slot, string localPath, double seekPos)
    {
        var gain = ComputeEffectiveGainDb(slot);
        // The hot stream is preferred when the cache offers one. Otherwise playback falls back to
        // the cached file path.
        var stream = slot.FileId != null ? _cache.OpenHotStream(slot.FileId) : null;
        if (stream != null)
            _player.PlayStream(stream, slot.FileId, seekPos, gain);
        else
            _player.Play(localPath, slot.FileId, seekPos, gain);
    }

    private void RestartTrackFromZero(ResolvedSlot slot, string localPath, long nowMs)
    {
        // Anchor the position timer at "now" so expected position reads 0.
        _slotStartTimeUtcMs = nowMs + (long)Math.Round(_appliedOffsetMs);

        CurrentTrackName = slot.FileName;
        CurrentPlaylistName = slot.PlaylistName;
        ResetRateTracking();
        _trackLoadCooldownUntilMs = nowMs + TRACK_LOAD_COOLDOWN_MS;
        PlaySource(slot, localPath, 0.0);
        _speedUsedThisTrack = _globalSpeed;
        _player.SetSpeed(_globalSpeed);
    }

    // Effective gain for a slot: per-slot volume offset plus the file's
    // loudness gain when normalization is enabled.
    private double ComputeEffectiveGainDb(ResolvedSlot slot)
    {
        var gain = slot.VolumeOffsetDb;
        // Loudness gain is added only when the slot asks for normalization. Otherwise the slot's
        // own offset is used alone.
        if (slot.NormalizeLoudness && slot.FileId != null)
            gain += _cache.GetLoudnessGainDb(slot.FileId);

        return gain;
    }

    // Applied offset follows the clock offset by up to 1ms per tick; large jumps
    // are taken at once. The deadband suppresses oscillation around the target.
    private double _appliedOffsetMs;
    private bool _appliedOffsetInit;
    private const double OFFSET_SLEW_MS_PER_TICK = 1.0;
    private const double OFFSET_DEADBAND_MS = 15.0;
    private const double OFFSET_SNAP_MS = 500.0;

    private void UpdateAppliedOffset()
    {
        var target = ClockOffsetMs;
        // On the first tick the offset is taken as it stands, so startup does not slew in from
        // zero.
        if (!_appliedOffsetInit)
        {
            _appliedOffsetMs = target;
            _appliedOffsetInit = true;
            return;
        }
        var delta = target - _appliedOffsetMs;
        // Jumps over 500 ms are applied at once. For a 100 ms change, the applied value moves 1 ms
        // per tick until it is within 15 ms, which takes 86 ticks (about 8.6 s at 100 ms ticks).
        if (Math.Abs(delta) > OFFSET_SNAP_MS)
        {
            _appliedOffsetMs = target; // step change
            return;
        }
        if (Math.Abs(delta) < OFFSET_DEADBAND_MS)
            return;
        _appliedOffsetMs += Math.Clamp(delta, -OFFSET_SLEW_MS_PER_TICK, OFFSET_SLEW_MS_PER_TICK);
    }

    // --- Playback-rate measurement ---

    // Record the first and latest mpv position and wall time of the current
    // track; the rate sample is computed from them at finalize.
    private double _rateBaseMpvPos;
    private long _rateBaseWallMs;
    private bool _hasRateBaseline;
    private double _rateLastMpvPos;
    private long _rateLastWallMs;

    private void TrackPlaybackRate(long nowMs, double mpvPos)
    {
        // Drift is measured against the schedule, and is positive when the player is ahead. It is
        // reported only and does not change the seek.
        _currentDriftMs = (mpvPos - ComputeExpectedPosition()) * 1000.0;

        // The baseline is the first good position after a start or reset. Later ticks only move
        // the end point of the sample.
        if (!_hasRateBaseline)
        {
            _rateBaseMpvPos = mpvPos;
            _rateBaseWallMs = nowMs;
            _hasRateBaseline = true;
        }
        _rateLastMpvPos = mpvPos;
        _rateLastWallMs = nowMs;
    }

    // Close the current rate sample: mpv-time delta over wall-clock delta,
    // divided by the speed mpv played at, yields the device's intrinsic
    // playback rate. The inverse of the mean of up to RATE_WINDOW recent
    // samples becomes the global speed.
    private void FinalizeRateSample()
    {
        if (!_hasRateBaseline) return;
        var deltaMpv = _rateLastMpvPos - _rateBaseMpvPos;
        var deltaWall = (_rateLastWallMs - _rateBaseWallMs) / 1000.0;
        // The baseline is cleared before the checks, so a rejected sample is also discarded and
        // the next track starts a fresh one.
        _hasRateBaseline = false;

        // Reject short samples and anything where dividing out the speed
        // we played at yields an implausible rate.
        if (deltaMpv < MIN_RATE_SAMPLE_SECONDS || deltaWall <= 0) return;
        // Example: 180 s advanced in the player over 181 s of wall time at speed 1.0 gives a rate
        // of 0.99448, which learns a speed of about 1.00555.
        var intrinsicRate = deltaMpv / deltaWall / _speedUsedThisTrack;
        // Rates outside ±5% are treated as bad measurements, such as a pause or seek, and are not
        // stored.
        if (intrinsicRate < 0.95 || intrinsicRate > 1.05) return;

        _rateSamples.Enqueue(intrinsicRate);
        while (_rateSamples.Count > RATE_WINDOW)
            _rateSamples.Dequeue();
        // No speed is learned until there are 3 samples. The window keeps the latest 10.
        if (_rateSamples.Count < MIN_RATE_SAMPLES) return;

        var mean = _rateSamples.Average();
        // A mean of 0.98 would give 1.0204, but the clamp holds the learned speed to 0.99–1.01.
        var learned = Math.Clamp(1.0 / mean,
            1.0 - MAX_GLOBAL_SPEED_OFFSET, 1.0 + MAX_GLOBAL_SPEED_OFFSET);
        // Tiny changes are ignored, so listeners are not notified on every track.
        if (Math.Abs(learned - _globalSpeed) > 0.00001)
        {
            _globalSpeed = learned;
            Console.WriteLine($"[Sync] Global speed -> {_globalSpeed:F5} " +
                $"(mean intrinsic rate {mean:F6} over {_rateSamples.Count} tracks)");
            OnGlobalSpeedLearned?.Invoke(_globalSpeed);
        }
    }

    // Determine the active slot for the current local time and the UTC start
    // of the run it belongs to.
    private (int Index, ResolvedSlot? Slot, long RunTimeMs, DateTime LocalNow, string Timezone) ResolveCurrentPlayback()
    {
        // The same fallback zone is used in GetLocalToday, so both agree when the schedule has
        // none.
        var tzId = _scheduleResolver.TimeZone ?? "Pacific/Auckland";

        DateTime localNow;
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById(tzId);
            // The smoothed offset shifts UTC before conversion, so slot lookup follows the
            // corrected clock, not the raw device clock.
            localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow.AddMilliseconds(_appliedOffsetMs), tz);
        }
        catch
        {
            // Timezone lookup failed — no active slot.
            return (-1, null, 0L, default, tzId);
        }

        var (index, slot) = _scheduleResolver.FindActiveSlot(TimeOnly.FromDateTime(localNow));
        if (slot == null || index < 0) return (-1, null, 0L, localNow, tzId);

        // Walk back through consecutive slots that share the same file
        // to find the run start time (first slot of this playback run).
        var fileId = slot.FileId;
        int runStartIdx = index;
        // The walk stops at index 0 and does not wrap, so a run that crosses midnight is anchored
        // at the first slot of the list.
        for (int i = index - 1; i >= 0; i--)
        {
            var prev = _scheduleResolver.ResolvedSlots[i];
            if (prev.FileId != fileId) break;
            runStartIdx = i;
        }
        var runSlot = _scheduleResolver.ResolvedSlots[runStartIdx];
        // The start of the first slot in the run is used, so a track spanning several slots keeps
        // one continuous position.
        var runTimeMs = ComputeSlotStartUtcMs(runSlot, localNow, tzId);

        return (index, slot, runTimeMs, localNow, tzId);
    }

    /// <summary>
    /// Passes the cache the upcoming tracks in playback order, starting from
    /// the current slot; the first two are kept sticky.
    /// </summary>
    private void UpdateHotSet(int currentIndex, string? currentFileId, DateTime localNow)
    {
        var slots = _scheduleResolver.ResolvedSlots;
        var n = slots.Count;
        if (currentIndex < 0 || currentIndex >= n) return;

        var localTime = TimeOnly.FromDateTime(localNow);
        const double keepAheadMs = LOOKAHEAD_MINUTES * 60.0 * 1000; // 30 minutes

        // Unique non-null file IDs in playback order, starting from the
        // current slot and walking forward (wrapping across midnight).
        // Stop once we've passed keepAheadMs from now.
        var orderedIds = new List<string>();
        var seen = new HashSet<string>();
        string? previousFileId = null;

        // At most one full lap of the list is made, so a wrapped walk never revisits the current
        // slot.
        for (int offset = 0; offset < n; offset++)
        {
            var idx = (currentIndex + offset) % n;
            var slot = slots[idx];
            var fileId = slot.FileId;

            // Consecutive slots of the same file count once; an empty slot ends a run.
            if (string.IsNullOrEmpty(fileId))
            {
                previousFileId = null;
                continue;
            }
            // Only directly repeated slots are skipped. A file that returns after a gap is caught
            // by the seen set.
            if (fileId == previousFileId) continue;
            previousFileId = fileId;

            double slotDeltaMs;
            if (offset == 0)
            {
                slotDeltaMs = 0;
            }
            else
            {
                // Slots whose start time cannot be parsed are left out of the hot set, but they
                // still end no run.
                if (!TimeOnly.TryParse(slot.StartTime, out var slotTime)) continue;
                slotDeltaMs = (slotTime - localTime).TotalMilliseconds;
                if (slotDeltaMs < 0) slotDeltaMs += 24.0 * 3600000;
            }

            // The first two files are always included, even when they lie beyond the 30-minute
            // window.
            if (orderedIds.Count >= 2 && slotDeltaMs > keepAheadMs) break;
            if (seen.Add(fileId))
            {
                orderedIds.Add(fileId);
                if (orderedIds.Count >= MAX_HOT_SET_TRACKS) break;
            }
        }

        // The first two in order are the current track and the next distinct one.
        var stickyIds = new HashSet<string>(orderedIds.Take(2));

        _cache.SetHotSet(orderedIds, stickyIds);
    }

    private string? GetLocalToday()
    {
        var tzId = _scheduleResolver.TimeZone ?? "Pacific/Auckland";
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById(tzId);
            var localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
            return localNow.ToString("yyyy-MM-dd");
        }
        catch { return null; }
    }

    private double ComputeExpectedPosition()
    {
        // Clock-skew-smoothed UTC epoch ms. Must subtract slot start UTC epoch ms.
        var nowUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)Math.Round(_appliedOffsetMs);

        // _slotStartTimeUtcMs is already a real UTC epoch timestamp, so just subtract.
        return (nowUtcMs - _slotStartTimeUtcMs) / 1000.0;
    }

    // UTC epoch ms of the most recent local occurrence of the slot's start time,
    // handling DST gaps and overlaps.
    private long ComputeSlotStartUtcMs(ResolvedSlot slot, DateTime localNow, string tzId)
    {
        if (!TimeOnly.TryParse(slot.StartTime, out var slotTime)) return SLOT_START_UNKNOWN;

        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById(tzId);

            // Slot start on the local date; if that lies ahead, use the previous day.
            DateOnly localDate = DateOnly.FromDateTime(localNow);
            var localSlotStart = new DateTime(localDate.Year, localDate.Month, localDate.Day,
            slotTime.Hour, slotTime.Minute, slotTime.Second, DateTimeKind.Unspecified);
            
            // This picks the most recent past occurrence. For example, a 23:00 slot checked at
            // 00:30 resolves to yesterday at 23:00.
            if (localSlotStart > localNow) localSlotStart = localSlotStart.AddDays(-1);

            // A local time that was skipped at a clock change does not exist, so it is moved
            // forward by the rule's delta, or by 1 hour if no rule is found.
            if (tz.IsInvalidTime(localSlotStart))
            {
                var rule = tz.GetAdjustmentRules()
                    .FirstOrDefault(r => localSlotStart.Date >= r.DateStart && localSlotStart.Date <= r.DateEnd);
                var delta = rule?.DaylightDelta ?? TimeSpan.FromHours(1);
                localSlotStart = localSlotStart.Add(delta);
            }

            if (tz.IsAmbiguousTime(localSlotStart))
            {
                // Use the larger UTC offset as the time is ambiguous
                var offsets = tz.GetAmbiguousTimeOffsets(localSlotStart);
                // The larger offset gives the earlier UTC instant, which is the first occurrence
                // of the repeated hour.
                var utcOffset = offsets.Max();

                return new DateTimeOffset(localSlotStart, utcOffset).ToUnixTimeMilliseconds();
            }

            return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(localSlotStart, tz)).ToUnixTimeMilliseconds();
        }
        catch
        {
            // Any time zone error gives the unknown marker, and StartTrack then plays from zero.
            return SLOT_START_UNKNOWN;
        }
    }

    private void ResetRateTracking()
    {
        _hasRateBaseline = false;
        _currentDriftMs = 0;
    }

}
