using System.Collections.Concurrent;
using System.Security.Cryptography;
using PrivaTia.Audio;
using PrivaTia.Network;
using Xunit;
using static CalsaLia.Tests.TestSupport;

namespace CalsaLia.Tests;

public class CacheSyncTests
{
    [Fact]
    public async Task ServerManifest_DownloadsEveryFile_ReportsStatus_AndSendsBearerToken()
    {
        var media = Directory.CreateTempSubdirectory().FullName;
        var a = WriteWav(media, "a", 1);
        var b = WriteWav(media, "b", 2);
        var stub = await StartStubAsync(media);
        var connection = new ServerConnection(WsUrl(stub), "device-1", "Test player", "audio", null, () => "token-1");
        var cacheDir = Directory.CreateTempSubdirectory().FullName;
        // This cache gets no RAM directory and a zero RAM cap, so downloaded files stay in
        // cacheDir. It is given the WebSocket address, while the second test passes the plain HTTP
        // address, and both tests expect downloads from /api/audio to succeed.
        var cache = new FileCacheManager(WsUrl(stub), () => "token-1", cacheDir, null, 0, () => false, Directory.CreateTempSubdirectory().FullName);
        cache.OnSyncStatusReport += connection.SendSyncStatus;
        // The event handler does not await the manifest handling, so downloads run while the
        // connection keeps receiving.
        connection.OnFileManifestReceived += m => _ = cache.HandleFileManifest(m);
        // StartAsync is not awaited. The test waits on the effects it can observe instead.
        _ = connection.StartAsync();

        await WaitUntil(() => cache.CachedFileCount == 2 && Logged(stub, "\"fileId\":\"b\",\"progress\":100,\"status\":\"complete\""));
        Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(cache.GetLocalPath("a")!));
        Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(cache.GetLocalPath("b")!));
        Assert.StartsWith(cacheDir, cache.GetLocalPath("b"));
        // Each file is expected to report 0 % "downloading" before its download starts.
        Assert.True(Logged(stub, "\"fileId\":\"a\",\"progress\":0,\"status\":\"downloading\""));
        Assert.True(Logged(stub, "GET /api/audio/a with bearer token 'token-1'"));
        // Files already on disk are indexed by a new cache on the same folder.
        Assert.Equal(2, new FileCacheManager(WsUrl(stub), null, cacheDir, metaDir: Directory.CreateTempSubdirectory().FullName).CachedFileCount);
        await connection.DisposeAsync();
        await stub.App.StopAsync();
    }

    [Fact]
    public async Task HashMismatch_EndsInError_AndRetrySweepFetchesItAgain_InvalidIdIsSkipped()
    {
        var media = Directory.CreateTempSubdirectory().FullName;
        var good = File.ReadAllBytes(WriteWav(media, "c", 0.5));
        var bad = (byte[])good.Clone();
        bad[^1] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(media, "c.wav"), bad);
        var stub = await StartStubAsync(media);
        var cache = new FileCacheManager(stub.Url, null, Directory.CreateTempSubdirectory().FullName, null, 0, () => false, Directory.CreateTempSubdirectory().FullName);
        var reports = new ConcurrentQueue<string>();
        cache.OnSyncStatusReport += (id, progress, status) => { reports.Enqueue($"{id} {progress} {status}"); return Task.CompletedTask; };
        var manifest = new FileManifestMessage
        {
            Files =
            {
                new FileManifestEntry { FileId = "../c", FileName = "c.wav", SizeBytes = good.Length },
                new FileManifestEntry { FileId = "c", FileName = "c.wav", SizeBytes = good.Length, ContentHash = Convert.ToHexString(SHA256.HashData(good)) },
            }
        };

        // The assertions follow right after this await, so the test expects the awaited call to
        // include every download attempt.
        await cache.HandleFileManifest(manifest);
        Assert.Equal("c 0 error", reports.Last());
        Assert.Null(cache.GetLocalPath("c"));
        // Three requests for c mean the cache is expected to try a hash mismatch three times
        // before it reports error. "without token" follows from the null token provider.
        Assert.Equal(3, stub.Lines.Count(l => l.StartsWith("GET /api/audio/c without token")));
        Assert.DoesNotContain(stub.Lines, l => l.Contains("GET /api/audio/.."));
        Assert.DoesNotContain(reports, r => r.StartsWith("../c"));

        // Once the good bytes are served, the retry sweep is expected to fetch c again and accept
        // it. This happens even though the manifest hash was written in upper case by
        // Convert.ToHexString.
        File.WriteAllBytes(Path.Combine(media, "c.wav"), good);
        await cache.RetryFailedDownloads();
        Assert.Equal("c 100 complete", reports.Last());
        Assert.Equal(good, File.ReadAllBytes(cache.GetLocalPath("c")!));
        await stub.App.StopAsync();
    }
}
