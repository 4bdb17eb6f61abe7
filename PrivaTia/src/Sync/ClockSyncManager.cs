using PrivaTia.Network;

namespace PrivaTia.Sync;

/// <summary>
/// Estimates the server clock offset from clockPing/clockPong pairs. Each pong gives
/// offset = server time - midpoint of send and receive; the estimate follows the sample with the
/// lowest round trip among the recent ones, since its midpoint is the least uncertain.
/// </summary>
public class ClockSyncManager
{
    private const int SAMPLE_WINDOW = 8;
    private readonly Queue<(double OffsetMs, double RoundTripMs)> _samples = new();
    private readonly object _lock = new();

    /// <summary>Positive when the server clock is ahead of the device clock.</summary>
    public double OffsetMs { get; private set; }
    public double RoundTripMs { get; private set; }
    public bool IsCalibrated { get; private set; }

    public ClockPingMessage CreatePing() =>
        new() { ClientTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };

    public void HandlePong(ClockPongMessage pong)
    {
        var receivedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var roundTrip = receivedMs - pong.ClientTimeMs;
        // A pong stamped in the future was not answered to one of our pings.
        if (roundTrip < 0) return;
        var offset = pong.ServerTimeMs - (pong.ClientTimeMs + receivedMs) / 2.0;

        lock (_lock)
        {
            _samples.Enqueue((offset, roundTrip));
            while (_samples.Count > SAMPLE_WINDOW) _samples.Dequeue();
            var best = _samples.MinBy(s => s.RoundTripMs);
            OffsetMs = best.OffsetMs;
            RoundTripMs = best.RoundTripMs;
            IsCalibrated = true;
        }
    }
}
