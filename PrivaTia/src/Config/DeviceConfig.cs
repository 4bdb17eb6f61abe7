using System.Text.Json;

namespace PrivaTia.Config;

/// <summary>
/// The device settings, a JSON file in the user's config folder (CalsaLia/config.json), written
/// with defaults on first start.
/// </summary>
public class DeviceConfig
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string ConfigDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalsaLia");

    /// <summary>Empty keeps the device offline.</summary>
    public string ServerUrl { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = Environment.MachineName;
    public string Role { get; set; } = "audio";
    public string? SelectedAudioDevice { get; set; }
    /// <summary>mpv's audio output driver; empty lets mpv choose, "null" plays without a sound card.</summary>
    public string? AudioOutput { get; set; }
    public string? AccessToken { get; set; }
    public string? AccountName { get; set; }
    public string CacheDir { get; set; } = Path.Combine(ConfigDir, "cache");
    public string MetaDir { get; set; } = Path.Combine(ConfigDir, "meta");
    /// <summary>Empty turns the RAM hot tier off.</summary>
    public string? RamHotDir { get; set; }
    public long RamCapMb { get; set; } = 256;
    public double GlobalSpeed { get; set; } = 1.0;
    /// <summary>A Velopack feed: a URL or a local folder.</summary>
    public string UpdateUrl { get; set; } = "";

    private string _path = Path.Combine(ConfigDir, "config.json");

    public static DeviceConfig Load(string? path = null)
    {
        path ??= Path.Combine(ConfigDir, "config.json");
        DeviceConfig? config = null;
        try
        {
            if (File.Exists(path))
                config = JsonSerializer.Deserialize<DeviceConfig>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex) { Console.WriteLine($"[Config] Load error, using defaults: {ex.Message}"); }

        var isNew = config == null || string.IsNullOrEmpty(config.DeviceId);
        config ??= new DeviceConfig();
        config._path = path;
        if (isNew)
        {
            if (string.IsNullOrEmpty(config.DeviceId)) config.DeviceId = Guid.NewGuid().ToString();
            config.Save();
        }
        return config;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception ex) { Console.WriteLine($"[Config] Save error: {ex.Message}"); }
    }
}
