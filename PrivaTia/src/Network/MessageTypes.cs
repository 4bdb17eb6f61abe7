namespace PrivaTia.Network;

public static class MessageTypes
{
    /// <summary>
    /// These values are the wire names of messages, so changing one breaks compatibility with the
    /// server. This first group goes from the server to the device.
    /// </summary>
    public const string PlaybackState = "playbackState";
    public const string ScheduleData = "scheduleData";
    public const string FileManifest = "fileManifest";
    public const string WifiConfig = "wifiConfig";
    public const string Configure = "configure";
    public const string Identify = "identify";
    public const string Reboot = "reboot";
    public const string CheckUpdate = "checkUpdate";
    public const string StartLogs = "startLogs";
    public const string StopLogs = "stopLogs";
    public const string ShowAdoptionCode = "showAdoptionCode";
    public const string Adopted = "adopted";
    public const string Resync = "resync";

    /// <summary>
    /// Sent by the device, besides clockPong, the server's answer to clockPing.
    /// </summary>
    public const string Register = "register";
    public const string Heartbeat = "heartbeat";
    public const string SyncStatus = "syncStatus";
    public const string LogData = "logData";
    public const string WifiNetworks = "wifiNetworks";
    /// <summary>
    /// The constant name differs from its wire value; code uses the name, the server sees
    /// "wifiStatus".
    /// </summary>
    public const string WifiStatusReport = "wifiStatus";
    public const string ClockPing = "clockPing";
    public const string ClockPong = "clockPong";
}
