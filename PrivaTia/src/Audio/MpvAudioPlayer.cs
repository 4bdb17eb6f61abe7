/*
 * Plays one audio file at a time through libmpv by P/Invoke. The constructor creates the handle,
 * sets options and initializes it; Play sets start offset, gain filter and pause as properties and
 * then loads the file, while PlayStream first copies a stream to a temp file. Queries fall back to
 * -1 position or 0 duration when mpv has no value, and failed mpv calls are only logged, except at
 * creation and initialization, which throw.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace PrivaTia.Audio;

/// <summary>
/// IAudioPlayer over libmpv (Debian package libmpv2). Video is off and mpv stays idle between
/// tracks; the mpv client API is thread-safe, so calls need no lock of their own.
/// </summary>
public sealed class MpvAudioPlayer : IAudioPlayer
{
    private const string Lib = "libmpv.so.2";
    private const int MPV_FORMAT_DOUBLE = 5;
    private IntPtr _handle;
    /// <summary>
    /// The temp file PlayStream wrote for the current track; it is kept until the next PlayStream
    /// or Dispose deletes it.
    /// </summary>
    private string? _tempFile;

    [DllImport(Lib)] private static extern IntPtr mpv_create();
    [DllImport(Lib)] private static extern int mpv_initialize(IntPtr ctx);
    [DllImport(Lib)] private static extern void mpv_terminate_destroy(IntPtr ctx);
    [DllImport(Lib)] private static extern int mpv_set_option_string(IntPtr ctx, byte[] name, byte[] data);
    [DllImport(Lib)] private static extern int mpv_set_property_string(IntPtr ctx, byte[] name, byte[] data);
    [DllImport(Lib)] private static extern int mpv_get_property(IntPtr ctx, byte[] name, int format, out double data);
    [DllImport(Lib)] private static extern IntPtr mpv_get_property_string(IntPtr ctx, byte[] name);
    [DllImport(Lib)] private static extern int mpv_command(IntPtr ctx, IntPtr[] args);
    [DllImport(Lib)] private static extern void mpv_free(IntPtr data);

    public string? CurrentFileId { get; private set; }

    /// <summary>
    /// True from Play until Stop, also after the track has ended, so that AudioSyncManager can
    /// read the missing position (GetPosition below 0) as the end of the run.
    /// </summary>
    public bool IsPlaying => CurrentFileId != null;

    public string? MpvVersion
    {
        get
        {
            // The returned string is owned by the caller and freed here with mpv_free, also when
            // conversion throws.
            var ptr = mpv_get_property_string(_handle, Utf8("mpv-version"));
            if (ptr == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringUTF8(ptr); }
            finally { mpv_free(ptr); }
        }
    }

    /// <param name="audioOutput">mpv's ao; empty or null leaves mpv's default ("null" plays without a sound card).</param>
    /// <param name="audioDevice">mpv's audio-device; empty or null leaves mpv's default.</param>
    public MpvAudioPlayer(string? audioOutput = null, string? audioDevice = null)
    {
        _handle = mpv_create();
        if (_handle == IntPtr.Zero) throw new InvalidOperationException("mpv_create failed");
        // Options are set before mpv_initialize; a rejected option is logged and startup carries
        // on.
        SetOption("vid", "no");
        SetOption("idle", "yes");
        SetOption("terminal", "no");
        if (!string.IsNullOrEmpty(audioOutput)) SetOption("ao", audioOutput);
        if (!string.IsNullOrEmpty(audioDevice)) SetOption("audio-device", audioDevice);
        var rc = mpv_initialize(_handle);
        if (rc < 0) throw new InvalidOperationException($"mpv_initialize failed: {rc}");
        Console.WriteLine($"[Audio] mpv ready: {MpvVersion} (ao={audioOutput ?? "default"}, device={audioDevice ?? "default"})");
    }

    public void Play(string filePath, string fileId, double seekToSeconds = 0, double volumeGainDb = 0)
    {
        // start, af and pause are set before loadfile so they apply to the file being loaded; a
        // negative seek starts at 0.
        SetProperty("start", Format(Math.Max(0, seekToSeconds)));
        // Gain 0 clears the filter chain; -3.5 dB becomes lavfi=[volume=-3.5dB].
        SetProperty("af", volumeGainDb == 0 ? "" : $"lavfi=[volume={Format(volumeGainDb)}dB]");
        SetProperty("pause", "no");
        Command("loadfile", filePath, "replace");
        // CurrentFileId is set even when loadfile reports an error, since command failures are
        // only logged.
        CurrentFileId = fileId;
        Console.WriteLine($"[Audio] Play {fileId} from {seekToSeconds:F1}s, gain {volumeGainDb:F1} dB");
    }

    public void PlayStream(Stream stream, string fileId, double seekToSeconds = 0, double volumeGainDb = 0)
    {
        // The previous temp file is deleted only after the new one has been handed to mpv, so the
        // running track keeps its file until it is replaced.
        var previous = _tempFile;
        _tempFile = Path.GetTempFileName();
        using (var file = File.Create(_tempFile)) stream.CopyTo(file);
        Play(_tempFile, fileId, seekToSeconds, volumeGainDb);
        TryDelete(previous);
    }

    public void Stop()
    {
        Command("stop");
        // Clearing CurrentFileId is what makes IsPlaying false.
        CurrentFileId = null;
    }

    public void Seek(double seconds) => Command("seek", Format(seconds), "absolute");
    public void SetSpeed(double speed) => SetProperty("speed", Format(speed));
    public void SetVolume(int volume) => SetProperty("volume", volume.ToString(CultureInfo.InvariantCulture));
    public void SetPause(bool paused) => SetProperty("pause", paused ? "yes" : "no");

    /// <summary>Seconds into the track, or -1 when mpv has no position (nothing loaded, or ended).</summary>
    public double GetPosition() => mpv_get_property(_handle, Utf8("time-pos"), MPV_FORMAT_DOUBLE, out var pos) >= 0 ? pos : -1;

    public double GetDuration() => mpv_get_property(_handle, Utf8("duration"), MPV_FORMAT_DOUBLE, out var d) >= 0 ? d : 0;

    public void Dispose()
    {
        // A zero handle marks the player as disposed, so a second Dispose does nothing.
        if (_handle == IntPtr.Zero) return;
        mpv_terminate_destroy(_handle);
        _handle = IntPtr.Zero;
        CurrentFileId = null;
        TryDelete(_tempFile);
    }

    private void SetOption(string name, string value)
    {
        var rc = mpv_set_option_string(_handle, Utf8(name), Utf8(value));
        if (rc < 0) Console.WriteLine($"[Audio] mpv option {name}={value} failed: {rc}");
    }

    private void SetProperty(string name, string value)
    {
        var rc = mpv_set_property_string(_handle, Utf8(name), Utf8(value));
        if (rc < 0) Console.WriteLine($"[Audio] mpv property {name}={value} failed: {rc}");
    }

    private void Command(params string[] args)
    {
        // mpv_command expects a null-terminated array of C strings, so the extra last slot stays
        // IntPtr.Zero; the finally frees every slot that was filled, also when an allocation fails
        // midway.
        var ptrs = new IntPtr[args.Length + 1];
        try
        {
            for (int i = 0; i < args.Length; i++) ptrs[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            var rc = mpv_command(_handle, ptrs);
            if (rc < 0) Console.WriteLine($"[Audio] mpv command {args[0]} failed: {rc}");
        }
        finally
        {
            foreach (var p in ptrs) if (p != IntPtr.Zero) Marshal.FreeCoTaskMem(p);
        }
    }

    /// <summary>
    /// Appends the terminating zero byte the C API needs for a string.
    /// </summary>
    private static byte[] Utf8(string s) => System.Text.Encoding.UTF8.GetBytes(s + "\0");
    /// <summary>
    /// Invariant culture keeps the decimal point a dot on every locale; at most three decimals, so
    /// 12.34567 becomes 12.346 and 2.0 becomes 2.
    /// </summary>
    private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static void TryDelete(string? path)
    {
        // Deletion errors are swallowed, so a locked or missing file does not stop playback or
        // disposal.
        try { if (path != null) File.Delete(path); } catch { }
    }
}
