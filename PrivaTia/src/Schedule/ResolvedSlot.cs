namespace PrivaTia.Schedule;

/// <summary>
/// One schedule slot; it lasts until the next slot starts. A slot without FileId is silence.
/// </summary>
public class ResolvedSlot
{
    public string StartTime { get; set; } = "00:00:00";
    public string? FileId { get; set; }
    public string? FileName { get; set; }
    public string? PlaylistName { get; set; }
    public double VolumeOffsetDb { get; set; }
    public bool NormalizeLoudness { get; set; }
}
