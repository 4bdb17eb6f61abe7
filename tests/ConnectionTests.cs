using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PrivaTia.Network;
using Xunit;
using static CalsaLia.Tests.TestSupport;

namespace CalsaLia.Tests;

public class ConnectionTests
{
    [Fact]
    public async Task StartAsync_Registers_Pings_Heartbeats_ReconnectsAfterServerRestart_AndClosesOnDispose()
    {
        var media = Directory.CreateTempSubdirectory().FullName;
        var stub = await StartStubAsync(media);
        var port = new Uri(stub.Url).Port;
        var states = new ConcurrentQueue<bool>();
        // The fifth argument and the token provider's value are expected to appear in the register
        // message as selectedAudioDevice and accessToken.
        var connection = new ServerConnection(WsUrl(stub), "device-1", "Test player", "audio", "plughw:0,0", () => "token-1");
        connection.OnConnectionStateChanged += states.Enqueue;
        connection.HeartbeatProvider = () => new HeartbeatMessage { IsPlaying = true, FileId = "a", Position = 12.5 };
        _ = connection.StartAsync();

        // IsCalibrated turns true only after the first pong has been handled, so this wait also
        // covers one full ping round trip.
        await WaitUntil(() => states.Contains(true) && connection.ClockSync.IsCalibrated);
        Assert.Contains(stub.Lines, l => l.StartsWith("<- register") && l.Contains("\"deviceId\":\"device-1\"")
            && l.Contains("\"selectedAudioDevice\":\"plughw:0,0\"") && l.Contains("\"accessToken\":\"token-1\""));
        // At least three pings are expected by the time the first pong has been handled.
        Assert.True(stub.Lines.Count(l => l.StartsWith("<- clockPing")) >= 3);
        Assert.InRange(connection.ClockSync.OffsetMs, -1000, 1000);
        // The heartbeat is given up to 8 s. The expected text stops before the closing brace, so
        // any extra heartbeat fields after position still match.
        await WaitUntil(() => Logged(stub, "<- heartbeat {\"isPlaying\":true,\"fileId\":\"a\",\"position\":12.5"), 8_000);

        await stub.App.StopAsync(new CancellationTokenSource(500).Token);
        await WaitUntil(() => states.Last() == false);
        var restarted = await StartStubAsync(media, port);
        await WaitUntil(() => Logged(restarted, "<- register") && connection.IsConnected);

        await connection.DisposeAsync();
        await WaitUntil(() => Logged(restarted, "Device disconnected"));
        await restarted.App.StopAsync();
    }

    [Fact]
    public async Task ServerCommands_RaiseTheirEvents()
    {
        var media = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(media, "schedule.json"), """{"date":"2026-12-13","timeZone":"Etc/UTC","scheduleName":"Main","slots":[]}""");
        var stub = await StartStubAsync(media);
        var connection = new ServerConnection(WsUrl(stub), "device-1", "Test player", "audio");
        var heard = new ConcurrentQueue<string>();
        connection.OnScheduleDataReceived += m => heard.Enqueue("schedule " + m.ScheduleName);
        connection.OnFileManifestReceived += m => heard.Enqueue("manifest " + m.Files.Count);
        connection.OnPlaybackStateReceived += _ => heard.Enqueue("playbackState");
        connection.OnIdentifyReceived += _ => heard.Enqueue("identify");
        connection.OnShowAdoptionCodeReceived += m => heard.Enqueue("code " + m.Code);
        connection.OnAdoptedReceived += m => heard.Enqueue($"adopted {m.AccountName} {m.AccessToken}");
        connection.OnCheckUpdateReceived += () => heard.Enqueue("checkUpdate");
        connection.OnStartLogsReceived += () => heard.Enqueue("startLogs");
        connection.OnStopLogsReceived += () => heard.Enqueue("stopLogs");
        connection.OnWifiConfigReceived += _ => heard.Enqueue("wifiConfig");
        connection.OnConfigureReceived += _ => heard.Enqueue("configure");
        connection.OnRebootReceived += () => heard.Enqueue("reboot");
        connection.OnResyncReceived += () => heard.Enqueue("resync");
        _ = connection.StartAsync();
        await WaitUntil(() => connection.IsConnected);

        using var http = new HttpClient { BaseAddress = new Uri(stub.Url) };
        await http.PostAsJsonAsync("/send/showAdoptionCode", new { code = "482913" });
        await http.PostAsJsonAsync("/send/adopted", new { accountName = "Cafe", accessToken = "tok" });
        foreach (var type in new[] { "identify", "checkUpdate", "startLogs", "stopLogs", "wifiConfig", "configure", "reboot", "resync" })
            await http.PostAsync("/send/" + type, null);

        var expected = new[] { "schedule Main", "manifest 0", "playbackState", "code 482913", "adopted Cafe tok", "identify",
            "checkUpdate", "startLogs", "stopLogs", "wifiConfig", "configure", "reboot", "resync" };
        // Only that each entry is present is checked, not their order.
        await WaitUntil(() => expected.All(heard.Contains));
        await connection.DisposeAsync();
        await stub.App.StopAsync();
    }

    [Fact]
    public async Task Reports_ReachTheServer()
    {
        var stub = await StartStubAsync(Directory.CreateTempSubdirectory().FullName);
        var connection = await ConnectAsync(stub);

        await connection.SendSyncStatus("a", 50, "downloading");
        await connection.SendLogData(["line one", "line two"]);
        await connection.SendWifiStatus(new WifiStatusMessage());
        await connection.SendWifiNetworks(new WifiNetworkListMessage { Networks = { new WifiNetworkInfo { Ssid = "Shop", Signal = 70 } } });

        // A WifiStatusMessage with default values is expected to arrive as an empty object, and
        // the other reports as camelCase JSON exactly as shown.
        await WaitUntil(() => Logged(stub, "<- syncStatus {\"fileId\":\"a\",\"progress\":50,\"status\":\"downloading\"}")
            && Logged(stub, "<- logData {\"lines\":[\"line one\",\"line two\"]}")
            && Logged(stub, "<- wifiStatus {}")
            && Logged(stub, "<- wifiNetworks {\"networks\":[{\"ssid\":\"Shop\",\"signal\":70}]}"));
        await connection.DisposeAsync();
        await stub.App.StopAsync();
    }

    [Fact]
    public async Task SilentServer_IsAbortedAfter20Seconds_AndReconnected()
    {
        var accepted = 0;
        // Port 0 lets the OS choose a free port. onAccept counts each WebSocket the silent server
        // accepts.
        var (server, url) = await StartSilentServerAsync(b => b.WebHost.UseUrls("http://127.0.0.1:0"), () => Interlocked.Increment(ref accepted));
        var connection = new ServerConnection(url.Replace("http://", "ws://") + "/ws", "device-1", "Test player", "audio");
        _ = connection.StartAsync();

        await WaitUntil(() => accepted == 1);
        // Still a single accept after 15 s shows that the connection does not give up early on a
        // quiet server. The silent server never answers a clock ping either.
        await Task.Delay(15_000);
        Assert.Equal(1, accepted);
        // The second accept, within 20 s more, shows that the silent socket was aborted and a new
        // connection was made.
        await WaitUntil(() => accepted == 2, 20_000);
        await connection.DisposeAsync();
        await server.StopAsync(new CancellationTokenSource(500).Token);
    }

    [Fact]
    public async Task ExpiredServerCertificate_IsRefused_WithTheClockSet()
    {
        // The test CA is valid from five years ago to five years ahead, so it covers both leaf
        // certificates. Its basic-constraints extension marks it as a CA and is flagged critical.
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=CalsaLia test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-5), DateTimeOffset.UtcNow.AddYears(5));
        // A copy loaded from RawData carries only the public certificate, and that copy is what
        // goes into the CurrentUser root store. This lets chain validation trust the leaves it
        // signs, and the finally block removes it again.
        using var trustedCa = X509CertificateLoader.LoadCertificate(ca.RawData);
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Add(trustedCa);
        try
        {
            // A valid certificate from the same trusted CA connects, so only the expiry tells them apart.
            Assert.True(await ConnectsOverTls(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)));
            // This leaf expired two years ago, so the only difference from the previous call is
            // its validity period.
            Assert.False(await ConnectsOverTls(ca, DateTimeOffset.UtcNow.AddYears(-3), DateTimeOffset.UtcNow.AddYears(-2)));
        }
        finally { roots.Remove(trustedCa); }
    }

    private static async Task<bool> ConnectsOverTls(X509Certificate2 ca, DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // The leaf gets a random 8-byte serial number. CopyWithPrivateKey attaches the key so that
        // Kestrel can use the certificate for HTTPS.
        using var certificate = request.Create(ca, notBefore, notAfter, RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
        var (server, url) = await StartSilentServerAsync(b => b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate))));
        var states = new ConcurrentQueue<bool>();
        var connection = new ServerConnection(url.Replace("https://", "wss://") + "/ws", "device-1", "Test player", "audio");
        connection.OnConnectionStateChanged += states.Enqueue;
        _ = connection.StartAsync();
        // The first state change comes either from a successful connection or from the failed
        // attempt, so this wait ends in both cases.
        await WaitUntil(() => !states.IsEmpty);
        await connection.DisposeAsync();
        await server.StopAsync(new CancellationTokenSource(500).Token);
        return states.First();
    }

    /// <summary>A server that accepts WebSockets at /ws and then never sends; returns it with its address.</summary>
    private static async Task<(WebApplication Server, string Url)> StartSilentServerAsync(Action<WebApplicationBuilder> configure, Action? onAccept = null)
    {
        var builder = WebApplication.CreateBuilder();
        configure(builder);
        var server = builder.Build();
        server.UseWebSockets();
        server.Map("/ws", async context =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // onAccept runs only after the upgrade succeeds, so a TLS failure never counts as an
            // accept.
            onAccept?.Invoke();
            // The delay only ends when the client goes away. ContinueWith swallows the
            // cancellation so that the handler returns without an exception.
            await Task.Delay(Timeout.Infinite, context.RequestAborted).ContinueWith(_ => { });
        });
        await server.StartAsync();
        // Reads back the address Kestrel bound, including the port it chose when asked for port 0.
        return (server, server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
    }
}
