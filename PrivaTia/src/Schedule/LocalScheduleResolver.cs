using System.Text.Json;
using PrivaTia.Network;

namespace PrivaTia.Schedule;

/// <summary>
/// Holds the last schedule the server sent, saved to schedule.json in the metadata folder so a
/// restart without the server still plays, and finds the slot that is active at a local time.
/// </summary>
public class LocalScheduleResolver
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string? _schedulePath;
    private volatile ScheduleDataMessage _schedule = new();
    private volatile IReadOnlyList<ResolvedSlot> _slots = Array.Empty<ResolvedSlot>();

    public IReadOnlyList<ResolvedSlot> ResolvedSlots => _slots;
    public string? ResolvedDate => _schedule.Date;
    public string? TimeZone => _schedule.TimeZone;
    public string? ScheduleName => _schedule.ScheduleName;

    public LocalScheduleResolver(string? metaDir = null)
    {
        if (metaDir == null) return;
        Directory.CreateDirectory(metaDir);
        _schedulePath = Path.Combine(metaDir, "schedule.json");
        try
        {
            if (!File.Exists(_schedulePath)) return;
            var cached = JsonSerializer.Deserialize<ScheduleDataMessage>(File.ReadAllText(_schedulePath), JsonOptions);
            if (cached != null) Apply(cached);
            Console.WriteLine($"[Schedule] Loaded cached schedule '{ScheduleName}' for {ResolvedDate}: {_slots.Count} slots");
        }
        catch (Exception ex) { Console.WriteLine($"[Schedule] Cached schedule load error: {ex.Message}"); }
    }

    public void UpdateSchedule(ScheduleDataMessage schedule)
    {
        Apply(schedule);
        Console.WriteLine($"[Schedule] Received schedule '{ScheduleName}' for {ResolvedDate} ({TimeZone}): {_slots.Count} slots");
        if (_schedulePath == null) return;
        try { File.WriteAllText(_schedulePath, JsonSerializer.Serialize(schedule, JsonOptions)); }
        catch (Exception ex) { Console.WriteLine($"[Schedule] Save error: {ex.Message}"); }
    }

    private void Apply(ScheduleDataMessage schedule)
    {
        _slots = (schedule.Slots ?? new()).OrderBy(s => StartOf(s)).ToList();
        _schedule = schedule;
    }

    private static TimeOnly StartOf(ResolvedSlot slot) =>
        TimeOnly.TryParse(slot.StartTime, out var t) ? t : TimeOnly.MinValue;

    /// <summary>
    /// The last slot starting at or before the time; before the first start, the last slot of
    /// the day, which runs on past midnight. (-1, null) when there are no slots.
    /// </summary>
    public (int Index, ResolvedSlot? Slot) FindActiveSlot(TimeOnly time)
    {
        var slots = _slots;
        if (slots.Count == 0) return (-1, null);
        for (int i = slots.Count - 1; i >= 0; i--)
            if (StartOf(slots[i]) <= time) return (i, slots[i]);
        return (slots.Count - 1, slots[^1]);
    }
}
