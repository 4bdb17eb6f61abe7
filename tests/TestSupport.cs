using System.Collections.Concurrent;
using CalsaLiaServer;
using PrivaTia.Network;

namespace CalsaLia.Tests;

internal static class TestSupport
{
    /// <summary>Starts the server stand-in on a loopback port (a free one unless given).</summary>
    public static async Task<StubServer> StartStubAsync(string mediaDir, int port = 0)
    {
        var stub = new StubServer(["--urls", $"http://127.0.0.1:{port}", "--media", mediaDir]);
        await stub.App.StartAsync();
        return stub;
    }

    public static string WsUrl(StubServer stub) => stub.Url.Replace("http://", "ws://") + "/ws";

    /// <summary>Writes a 16-bit mono 8 kHz sine WAV file and returns its path.</summary>
    public static string WriteWav(string dir, string fileId, double seconds, double amplitude = 0.5)
    {
        const int rate = 8000;
        // For example, 1.5 seconds gives 12000 samples, which is 24000 data bytes.
        var samples = (int)(seconds * rate);
        var path = Path.Combine(dir, fileId + ".wav");
        using var w = new BinaryWriter(File.Create(path));
        // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus the data, so
        // 24036 in the example above.
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8);
        // Format chunk: size 16, PCM, one channel, byte rate 16000, block align 2, 16 bits per
        // sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        for (var i = 0; i < samples; i++)
            w.Write((short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * 440 * i / rate)));
        return path;
    }

    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 20_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            // The condition is checked before the deadline, so one that already holds returns at
            // once.
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in time");
            await Task.Delay(50);
        }
    }

    /// <summary>A connection to the stand-in that has registered and heard its clock pongs.</summary>
    public static async Task<ServerConnection> ConnectAsync(StubServer stub, Func<string?>? accessTokenProvider = null)
    {
        var connection = new ServerConnection(WsUrl(stub), "device-1", "Test player", "audio", "plughw:0,0", accessTokenProvider);
        // Not awaited, because readiness is judged by polling the connection's state instead.
        _ = connection.StartAsync();
        await WaitUntil(() => connection.IsConnected && connection.ClockSync.IsCalibrated);
        return connection;
    }

    public static bool Logged(StubServer stub, string text) => stub.Lines.Any(l => l.Contains(text));
}

/// <summary>Forwards every call to the real object and records it.</summary>
public class CallRecorder<T> : System.Reflection.DispatchProxy where T : class
{
    private T _target = null!;
    public ConcurrentQueue<(string Name, object?[]? Args)> Calls { get; } = new();

    public static (T Proxy, CallRecorder<T> Recorder) Wrap(T target)
    {
        var proxy = Create<T, CallRecorder<T>>();
        // Create builds an instance of this class typed as T, so the cast goes through object.
        var recorder = (CallRecorder<T>)(object)proxy;
        recorder._target = target;
        return (proxy, recorder);
    }

    public object?[][] Of(string name) => Calls.Where(c => c.Name == name).Select(c => c.Args ?? []).ToArray();

    protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
    {
        // The call is recorded before it is forwarded, so a call that throws is still recorded.
        Calls.Enqueue((method!.Name, args));
        return method.Invoke(_target, args);
    }
}
