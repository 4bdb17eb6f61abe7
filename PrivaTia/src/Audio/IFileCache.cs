/*
 * Contract for a cache keyed by file id that gives a local path or a hot stream, a loudness gain,
 * and counts, and that applies file manifests from the network layer.
 */
using PrivaTia.Network;

namespace PrivaTia.Audio;

public interface IFileCache
{
    string? GetLocalPath(string fileId);
    Stream? OpenHotStream(string fileId);
    double GetLoudnessGainDb(string fileId);
    void RecordPlay(string fileId);
    void SetHotSet(IReadOnlyList<string> scheduleOrdered, IReadOnlySet<string> protectedSet);
    Task HandleFileManifest(FileManifestMessage manifest);
    int CachedFileCount { get; }
    int RamHotCount { get; }
    long FreeSpaceMb { get; }
    event Func<string, int, string, Task>? OnSyncStatusReport;
}
