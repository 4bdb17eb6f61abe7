using CalsaLia.Player.Desktop;
using CalsaLiaServer;
using PrivaTia.Config;
using Xunit;
using static CalsaLia.Tests.TestSupport;

namespace CalsaLia.Tests;

public class DesktopEngineTests
{
    /// <summary>The stand-in serving one file and a schedule whose only slot started 5 s ago.</summary>
    internal static async Task<StubServer> StartStubWithCurrentSlotAsync()
    {
        var media = Directory.CreateTempSubdirectory().FullName;
        WriteWav(media, "song", 60);
        File.WriteAllText(Path.Combine(media, "schedule.json"),
            $$"""{"date":"{{DateTime.UtcNow:yyyy-MM-dd}}","timeZone":"Etc/UTC","scheduleName":"Shop","slots":[{"startTime":"{{DateTime.UtcNow.AddSeconds(-5):HH:mm:ss}}","fileId":"song","fileName":"song.wav","playlistName":"Day"}]}""");
        return await StartStubAsync(media);
    }

    internal static DeviceConfig NewConfig(StubServer stub)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var config = DeviceConfig.Load(Path.Combine(dir, "config.json"));
        config.ServerUrl = WsUrl(stub);
        config.AudioOutput = "null";
        config.CacheDir = Path.Combine(dir, "cache");
        config.MetaDir = Path.Combine(dir, "meta");
        config.Save();
        return DeviceConfig.Load(Path.Combine(dir, "config.json"));
    }

    [Fact]
    public async Task Engine_ConnectsDownloadsAndPlaysCurrentSlot_InItsSnapshot()
    {
        var stub = await StartStubWithCurrentSlotAsync();
        await using var engine = new PlayerEngine(NewConfig(stub));
        engine.Start();

        await WaitUntil(() => engine.Snapshot is { IsPlaying: true, IsConnected: true, Calibrated: true, Position: > 0 });
        var s = engine.Snapshot;
        Assert.Equal(("song.wav", "Day", "Shop", 0, 1, 1), (s.TrackName, s.PlaylistName, s.ScheduleName, s.CurrentSlotIndex, s.TotalSlotsToday, s.CachedFileCount));
        Assert.True(s.OnlineIntent);
        Assert.StartsWith("Online", s.StatusText);
        Assert.InRange(s.Position, 4, 30);
        Assert.Equal(60, s.Duration, 1);
        Assert.Equal("sd", s.CacheTier);
        await stub.App.StopAsync();
    }
}
