using System.Net.Http.Json;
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
        // With $$ the interpolation holes are written {{ }}, so the single braces stay literal
        // JSON. The date and start time come from UTC now, with the slot starting 5 s ago, and the
        // time zone is Etc/UTC so the engine reads the same clock.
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
        // The config is loaded back from disk so that the engine starts from what was actually
        // saved.
        return DeviceConfig.Load(Path.Combine(dir, "config.json"));
    }

    [Fact]
    public async Task Engine_ConnectsDownloadsAndPlaysCurrentSlot_InItsSnapshot()
    {
        var stub = await StartStubWithCurrentSlotAsync();
        await using var engine = new PlayerEngine(NewConfig(stub));
        engine.Start();

        // All four conditions must hold in the same snapshot: playing, connected, clock
        // calibrated, and a position past zero.
        await WaitUntil(() => engine.Snapshot is { IsPlaying: true, IsConnected: true, Calibrated: true, Position: > 0 });
        var s = engine.Snapshot;
        // The expected values are the one slot as index 0 of a day with one slot, and one cached
        // file, which is the single song.
        Assert.Equal(("song.wav", "Day", "Shop", 0, 1, 1), (s.TrackName, s.PlaylistName, s.ScheduleName, s.CurrentSlotIndex, s.TotalSlotsToday, s.CachedFileCount));
        Assert.True(s.OnlineIntent);
        Assert.StartsWith("Online", s.StatusText);
        Assert.InRange(s.Position, 4, 30);
        // The 60 s WAV's duration must match to one decimal place.
        Assert.Equal(60, s.Duration, 1);
        Assert.Equal("sd", s.CacheTier);
        await stub.App.StopAsync();
    }

    [Fact]
    public async Task ServerCommands_Identify_Adoption_AndLogs_ShowInSnapshotSettingsAndServer()
    {
        var stub = await StartStubAsync(Directory.CreateTempSubdirectory().FullName);
        var config = NewConfig(stub);
        await using var engine = new PlayerEngine(config);
        engine.Start();
        await WaitUntil(() => engine.Snapshot.IsConnected);
        using var http = new HttpClient { BaseAddress = new Uri(stub.Url) };

        await http.PostAsync("/send/identify", null);
        await WaitUntil(() => engine.Snapshot.IsIdentifying);

        await http.PostAsync("/send/showAdoptionCode", JsonContent.Create(new { code = "482913" }));
        await WaitUntil(() => engine.Snapshot is { IsWaitingForAdoption: true, AdoptionCode: "482913" });
        await http.PostAsync("/send/adopted", JsonContent.Create(new { accountName = "Corner Cafe", accessToken = "secret-1" }));
        await WaitUntil(() => engine.Snapshot is { IsWaitingForAdoption: false, AccountName: "Corner Cafe" });
        // NewConfig put the meta folder next to config.json, so going up one level from MetaDir
        // reaches the saved file.
        var saved = File.ReadAllText(Path.Combine(config.MetaDir, "..", "config.json"));
        // The expected text is indented JSON with PascalCase property names, which shows that
        // adoption saves the access token and account name to disk.
        Assert.Contains("\"AccessToken\": \"secret-1\"", saved);
        Assert.Contains("\"AccountName\": \"Corner Cafe\"", saved);

        await http.PostAsync("/send/startLogs", null);
        await WaitUntil(() => Logged(stub, "Sending logs to the server"));
        Console.WriteLine("[Test] line while logs are on");
        // A line written by the test to the console is expected to be forwarded too, so forwarding
        // captures the process's console output.
        await WaitUntil(() => Logged(stub, "<- logData") && Logged(stub, "[Test] line while logs are on"));
        await http.PostAsync("/send/stopLogs", null);
        await WaitUntil(() => Logged(stub, "Log sending stopped"));
        Console.WriteLine("[Test] line after stopLogs");
        // The 1.5 s pause gives any remaining forwarding time to happen before the test checks
        // that nothing arrived.
        await Task.Delay(1500);
        Assert.False(Logged(stub, "line after stopLogs"));
        await stub.App.StopAsync();
    }
}
