/*
 * Contract for a disposable player that plays a file path or a stream under a file id, with a
 * start offset, a gain in decibels, and transport controls.
 */
namespace PrivaTia.Audio;

public interface IAudioPlayer : IDisposable
{
    bool IsPlaying { get; }
    string? CurrentFileId { get; }
    string? MpvVersion { get; }
    /// <summary>
    /// Both optional arguments default to zero, so playback starts at the beginning with no added
    /// gain.
    /// </summary>
    void Play(string filePath, string fileId, double seekToSeconds = 0, double volumeGainDb = 0);
    void PlayStream(Stream stream, string fileId, double seekToSeconds = 0, double volumeGainDb = 0);
    void Stop();
    void Seek(double seconds);
    void SetSpeed(double speed);
    void SetVolume(int volume);
    void SetPause(bool paused);
    double GetPosition();
    double GetDuration();
}
