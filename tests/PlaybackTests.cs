/*
 * Tests AudioSyncManager and the local tiers of FileCacheManager, using a real MpvAudioPlayer on
 * the "null" output. The checks cover playing the active slot from its scheduled position,
 * stopping in a silent slot, measuring and saving loudness gain, a loudness sweep that has to end
 * when a file vanishes, and the RAM hot set. CallRecorder wraps an interface so the test can read
 * each call's arguments while the wrapped object still does the work. Most caches use an address
 * no test serves, and their files are written straight into their folders.
 */
using System.Diagnostics;
using System.Text.Json;
using PrivaTia.Audio;
using PrivaTia.Network;
using PrivaTia.Schedule;
using Xunit;
using static CalsaLia.Tests.TestSupport;

namespace CalsaLia.Tests;

public class PlaybackTests
{
    /// <summary>
    /// Gives a UTC time of day as HH:mm:ss, matching the Etc/UTC time zone that Schedule sets.
    /// </summary>
    private static string At(int secondsFromNow) => DateTime.UtcNow.AddSeconds(secondsFromNow).ToString("HH:mm:ss");

    private static ScheduleDataMessage Schedule(params ResolvedSlot[] slots) => new()
    {
        Date = DateTime.UtcNow.ToString("yyyy-MM-dd"), TimeZone = "Etc/UTC", ScheduleName = "Test", Slots = slots.ToList()
    };

    private static (FileCacheManager Cache, string Sd, string Meta) NewCache(string? ramDir = null, string? sd = null, string? meta = null)
    {
        sd ??= Directory.CreateTempSubdirectory().FullName;
        meta ??= Directory.CreateTempSubdirectory().FullName;
        // 64L << 20 is a 64 MB (67,108,864-byte) RAM cap.
        return (new FileCacheManager("http://127.0.0.1:9", null, sd, ramDir, 64L << 20, () => false, meta), sd, meta);
    }

    [Fact]
    public async Task Tick_PlaysActiveSlotAtScheduledPosition_AndStopsInAGap()
    {
        var sd = Directory.CreateTempSubdirectory().FullName;
        WriteWav(sd, "song", 60);
        var (cache, _, _) = NewCache(sd: sd);
        var (cacheProxy, cacheCalls) = CallRecorder<IFileCache>.Wrap(cache);
        using var mpv = new MpvAudioPlayer("null");
        var (player, playerCalls) = CallRecorder<IAudioPlayer>.Wrap(mpv);
        var resolver = new LocalScheduleResolver();
        resolver.UpdateSchedule(Schedule(new ResolvedSlot { StartTime = At(-5), FileId = "song", FileName = "song.wav", PlaylistName = "Day", VolumeOffsetDb = -2 }));
        var sync = new AudioSyncManager(player, cacheProxy, resolver);

        // One Tick is enough to start the slot that began 5 s ago.
        sync.Tick();
        Assert.True(mpv.IsPlaying);
        Assert.Equal(("song", "song.wav", "Day"), (mpv.CurrentFileId, sync.CurrentTrackName, sync.CurrentPlaylistName));
        var play = Assert.Single(playerCalls.Of("Play"));
        // Play's argument 0 is the path in the SD folder, argument 2 is the start position (about
        // 5 s into the slot) and argument 3 is the volume. Here the volume is just the slot's -2
        // dB, because NormalizeLoudness is off.
        Assert.Equal(Path.Combine(sd, "song.wav"), play[0]);
        Assert.InRange((double)play[2]!, 4.0, 6.5);
        Assert.Equal(-2.0, play[3]);

        // The test waits until mpv reports a position, then lets about one second of playback
        // pass.
        await WaitUntil(() => mpv.GetPosition() >= 0);
        await Task.Delay(1000);
        sync.Tick();
        // About 6 s into the slot, the position should still track the schedule.
        Assert.InRange(mpv.GetPosition(), 5.0, 8.0);
        Assert.Equal(60, mpv.GetDuration(), 1);
        Assert.InRange(Math.Abs(sync.CurrentDriftMs), 0, 500);
        // A single RecordPlay after two ticks shows that the second tick did not restart the
        // track.
        Assert.Single(cacheCalls.Of("RecordPlay"));

        // In the new schedule a silent slot started 1 s ago, so the next tick after the cooldown
        // should stop playback exactly once.
        resolver.UpdateSchedule(Schedule(
            new ResolvedSlot { StartTime = At(-10), FileId = "song", FileName = "song.wav" },
            new ResolvedSlot { StartTime = At(-1) }));
        await Task.Delay(3100); // past the track-load cooldown
        sync.Tick();
        Assert.False(mpv.IsPlaying);
        Assert.Single(playerCalls.Of("Stop"));
    }

    [Fact]
    public async Task Loudness_MeasuredOnSd_SavedAndAppliedToNormalizedSlot()
    {
        var sd = Directory.CreateTempSubdirectory().FullName;
        // A 0.9 amplitude makes the file loud. The cache is expected to measure it in the
        // background, without being asked, and to give it a negative gain.
        WriteWav(sd, "loud", 3, amplitude: 0.9);
        var (cache, _, meta) = NewCache(sd: sd);
        await WaitUntil(() => cache.GetLoudnessGainDb("loud") != 0);
        var gain = cache.GetLoudnessGainDb("loud");
        Assert.InRange(gain, -12.0, -1.0);
        await WaitUntil(() => File.Exists(Path.Combine(meta, "loudness.json")));
        var saved = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(Path.Combine(meta, "loudness.json")))!;
        // The gain saved in loudness.json must equal the value the cache returns.
        Assert.Equal(gain, saved["loud"]);

        using var mpv = new MpvAudioPlayer("null");
        var (player, playerCalls) = CallRecorder<IAudioPlayer>.Wrap(mpv);
        var resolver = new LocalScheduleResolver();
        resolver.UpdateSchedule(Schedule(new ResolvedSlot { StartTime = At(-1), FileId = "loud", FileName = "loud.wav", VolumeOffsetDb = 1, NormalizeLoudness = true }));
        new AudioSyncManager(player, cache, resolver).Tick();
        // With NormalizeLoudness on, the volume passed to Play is the measured gain plus the
        // slot's +1 dB offset, compared to six decimal places.
        Assert.Equal(gain + 1, (double)Assert.Single(playerCalls.Of("Play"))[3]!, 6);
    }

    [Fact]
    public async Task LoudnessSweep_EndsWhenAnIndexedFileIsDeletedBehindTheIndex()
    {
        var media = Directory.CreateTempSubdirectory().FullName;
        var size = new FileInfo(WriteWav(media, "gone", 1)).Length;
        var stub = await StartStubAsync(media);
        var cache = new FileCacheManager(stub.Url, null, Directory.CreateTempSubdirectory().FullName, null, 0, () => false, Directory.CreateTempSubdirectory().FullName);
        // The handler deletes each file as soon as it reports complete, which leaves an index
        // entry whose file no longer exists.
        cache.OnSyncStatusReport += (id, _, status) => { if (status == "complete") File.Delete(cache.GetLocalPath(id)!); return Task.CompletedTask; };
        await cache.HandleFileManifest(new FileManifestMessage { Files = { new FileManifestEntry { FileId = "gone", FileName = "gone.wav", SizeBytes = size } } });

        // The sweep started after the sync must end, not spin a thread-pool worker on the missing file.
        var before = WorkerCpu();
        await Task.Delay(2000);
        // No worker thread that existed before the pause may have used more than 1 s of CPU during
        // the 2 s that followed.
        Assert.DoesNotContain(WorkerCpu(), t => before.TryGetValue(t.Key, out var cpu) && t.Value - cpu > TimeSpan.FromSeconds(1));
        await stub.App.StopAsync();
    }

    // CPU time of each thread-pool worker, picked by its Linux thread name (the JIT's own thread can be busy for seconds).
    private static Dictionary<int, TimeSpan> WorkerCpu()
    {
        var cpu = new Dictionary<int, TimeSpan>();
        foreach (ProcessThread thread in Process.GetCurrentProcess().Threads)
            try
            {
                // On Linux, /proc/self/task/<id>/comm holds a thread's name, and ProcessThread.Id
                // is that thread id.
                if (File.ReadAllText($"/proc/self/task/{thread.Id}/comm").StartsWith(".NET TP Worker"))
                    cpu[thread.Id] = thread.TotalProcessorTime;
            }
            catch { } // the thread has ended
        return cpu;
    }

    [Fact]
    public async Task HotSet_CopiesScheduledAndFrequentFilesToRam_EvictsTheRest()
    {
        var (first, sd, meta) = NewCache();
        WriteWav(sd, "next", 1);
        WriteWav(sd, "often", 1);
        var frequencyPath = Path.Combine(meta, "frequency.json");
        first.RecordPlay("often");
        // RecordPlay is expected to write frequency.json in the background, so the test waits for
        // the file.
        await WaitUntil(() => File.Exists(frequencyPath));
        // A second play by a restarted cache adds to the saved score; one play alone decays below the floor.
        NewCache(null, sd, meta).Cache.RecordPlay("often");
        await WaitUntil(() => File.ReadAllText(frequencyPath).Contains("\"Score\":1.9"));

        var ram = Directory.CreateTempSubdirectory().FullName;
        // The file placed in the RAM folder before the cache starts is expected to be indexed as
        // hot (count 1) and then evicted, because it is neither scheduled nor frequent.
        WriteWav(ram, "stale", 1);
        var (cache, _, _) = NewCache(ram, sd, meta);
        Assert.Equal(1, cache.RamHotCount);
        cache.SetHotSet(["next"], new HashSet<string> { "next" });

        // The hot set is expected to hold next, which was passed in, and often, which comes from
        // its saved play score.
        await WaitUntil(() => cache.RamHotCount == 2 && cache.IsHot("often") && !File.Exists(Path.Combine(ram, "stale.wav")));
        // Once copied, GetLocalPath points at the RAM copy and no longer at the SD file.
        Assert.Equal(Path.Combine(ram, "next.wav"), cache.GetLocalPath("next"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(sd, "next.wav")), File.ReadAllBytes(Path.Combine(ram, "next.wav")));
    }

    [Fact]
    public async Task HotSet_StaysUnderTheRamCap()
    {
        var sd = Directory.CreateTempSubdirectory().FullName;
        WriteWav(sd, "first", 40); // 640 KB each, under a 1 MB cap on a much larger disk
        WriteWav(sd, "second", 40);
        var ram = Directory.CreateTempSubdirectory().FullName;
        // The cap is 1 MB (1L << 20). Two 640 KB files exceed it, so only one can be copied.
        var cache = new FileCacheManager("http://127.0.0.1:9", null, sd, ram, 1L << 20, () => false, Directory.CreateTempSubdirectory().FullName);
        cache.SetHotSet(["first", "second"], new HashSet<string> { "first", "second" });

        await WaitUntil(() => cache.IsHot("first"));
        // The extra 500 ms gives a second copy time to appear before the test checks that none
        // did.
        await Task.Delay(500);
        Assert.False(cache.IsHot("second"));
        Assert.Single(Directory.GetFiles(ram));
    }
}
