/*
 * Payload classes for the messages DeviceMessage wraps; with its web JSON defaults the names
 * travel in camelCase, so DeviceId is sent as deviceId and is read back whatever its case.
 */
using PrivaTia.Schedule;

namespace PrivaTia.Network;

// Payloads of the messages in MessageTypes; field names follow the wire protocol.

public class RegisterMessage
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public string Version { get; set; } = "";
    public string? IpAddress { get; set; }
    /// <summary>
    /// Starts empty, so a message built without devices sends [] rather than null.
    /// </summary>
    public List<AudioDeviceInfo> AudioDevices { get; set; } = new();
    public string? SelectedAudioDevice { get; set; }
    public string? AccessToken { get; set; }
}

public class AudioDeviceInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int CardNumber { get; set; }
    public string DeviceType { get; set; } = "";
}

public class HeartbeatMessage
{
    public bool IsPlaying { get; set; }
    public string? FileId { get; set; }
    /// <summary>
    /// Seconds into the track; the engine's heartbeat clamps it to 0 or more.
    /// </summary>
    public double Position { get; set; }
    public double DriftMs { get; set; }
}

public class ClockPingMessage
{
    public long ClientTimeMs { get; set; }
}

public class ClockPongMessage
{
    public long ClientTimeMs { get; set; }
    public long ServerTimeMs { get; set; }
}

public class SyncStatusMessage
{
    public string FileId { get; set; } = "";
    public int Progress { get; set; }
    public string Status { get; set; } = "";
}

public class LogDataMessage
{
    public List<string> Lines { get; set; } = new();
}

public class WifiNetworkListMessage
{
    public List<WifiNetworkInfo> Networks { get; set; } = new();
}

public class WifiNetworkInfo
{
    public string Ssid { get; set; } = "";
    public int Signal { get; set; }
}

public class WifiStatusMessage { }

public class PlaybackStateMessage { }

public class ScheduleDataMessage
{
    public string? Date { get; set; }
    public string? TimeZone { get; set; }
    public string? ScheduleName { get; set; }
    /// <summary>
    /// Any order is accepted: LocalScheduleResolver sorts slots by StartTime, putting unparsable
    /// times at midnight, and treats a null list as empty.
    /// </summary>
    public List<ResolvedSlot> Slots { get; set; } = new();
}

public class FileManifestMessage
{
    public List<FileManifestEntry> Files { get; set; } = new();
}

public class FileManifestEntry
{
    public string FileId { get; set; } = "";
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }
    public string? ContentHash { get; set; }
}

public class WifiConfigMessage { }

public class ConfigureMessage { }

public class IdentifyMessage { }

public class ShowAdoptionCodeMessage
{
    /// <summary>
    /// PlayerEngine shows this code until adoption; an empty code hides it.
    /// </summary>
    public string Code { get; set; } = "";
}

public class AdoptedMessage
{
    public string? AccountName { get; set; }
    /// <summary>
    /// PlayerEngine saves both into DeviceConfig; the token then reaches later requests through the
    /// engine's token delegate.
    /// </summary>
    public string? AccessToken { get; set; }
}
