/*
 * Unit tests that need no server. They check parsing of the message envelope, which clock sample
 * sets the offset, schedule slot lookup and its persistence across a restart, and the defaults
 * written on first start.
 */
using PrivaTia.Config;
using PrivaTia.Network;
using PrivaTia.Schedule;
using PrivaTia.Sync;
using Xunit;

namespace CalsaLia.Tests;

public class EngineRulesTests
{
    [Fact]
    public void DeviceMessage_ReadsScheduleEnvelope_AndRejectsGarbage()
    {
        // The camelCase JSON fields, wrapped in a type/data envelope, must map onto the message
        // properties, including a negative dB offset and the normalize flag.
        var json = """{"type":"scheduleData","data":{"date":"2026-12-13","timeZone":"Etc/UTC","scheduleName":"Main","slots":[{"startTime":"08:00:00","fileId":"a","fileName":"a.mp3","playlistName":"P","volumeOffsetDb":-3,"normalizeLoudness":true}]}}""";
        var message = DeviceMessage.Deserialize(json);
        Assert.Equal(MessageTypes.ScheduleData, message!.Type);
        var schedule = message.GetData<ScheduleDataMessage>()!;
        Assert.Equal("Etc/UTC", schedule.TimeZone);
        var slot = Assert.Single(schedule.Slots);
        Assert.Equal(("a", -3.0, true), (slot.FileId, slot.VolumeOffsetDb, slot.NormalizeLoudness));

        // Text that is not JSON, an object without a type, and a JSON array each give null rather
        // than an exception.
        Assert.Null(DeviceMessage.Deserialize("not json"));
        Assert.Null(DeviceMessage.Deserialize("""{"data":{}}"""));
        Assert.Null(DeviceMessage.Deserialize("[1,2]"));
    }

    [Fact]
    public void ClockSync_OffsetAndRoundTrip_FollowLowestRoundTripSample()
    {
        var clock = new ClockSyncManager();
        Assert.False(clock.IsCalibrated);
        // Trace: the ping was sent at now-100 and HandlePong reads the clock at now+d. The
        // midpoint is now-50+d/2, so offset = (now-50+5000) - (now-50+d/2) = 5000 - d/2 and the
        // round trip is 100+d. The ranges allow d up to 50 ms.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Sent 100 ms ago, the server stamped it 5000 ms ahead of the device's midpoint.
        clock.HandlePong(new ClockPongMessage { ClientTimeMs = now - 100, ServerTimeMs = now - 50 + 5000 });
        Assert.True(clock.IsCalibrated);
        Assert.InRange(clock.RoundTripMs, 100, 150);
        Assert.InRange(clock.OffsetMs, 4970, 5000);

        // A slower sample does not replace the better one.
        now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // This sample's offset is (now-1000) - (now-1000) = 0 with a round trip of about 2000 ms.
        // It would move the offset to 0 if it were chosen, but the 100 ms sample stays the lowest.
        clock.HandlePong(new ClockPongMessage { ClientTimeMs = now - 2000, ServerTimeMs = now - 1000 });
        Assert.InRange(clock.OffsetMs, 4970, 5000);

        var ping = clock.CreatePing();
        // The ping carries the device's own clock, not one corrected by the offset, so it lands
        // close to now.
        Assert.InRange(ping.ClientTimeMs, now, now + 5000);
    }

    [Fact]
    public void ScheduleResolver_FindsActiveSlot_WrapsPastMidnight_AndSurvivesRestart()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var resolver = new LocalScheduleResolver(dir);
        // With no schedule loaded the lookup gives index -1 and a null slot.
        Assert.Equal((-1, null), resolver.FindActiveSlot(new TimeOnly(9, 0)));
        // The slots are given out of order. The expected indexes (08:00 → 0, 12:00 → 1, 20:00 → 2)
        // show that they are sorted by start time.
        resolver.UpdateSchedule(new ScheduleDataMessage
        {
            Date = "2026-12-13", TimeZone = "Etc/UTC", ScheduleName = "Main",
            Slots =
            {
                new ResolvedSlot { StartTime = "12:00:00" },
                new ResolvedSlot { StartTime = "08:00:00", FileId = "morning" },
                new ResolvedSlot { StartTime = "20:00:00", FileId = "night" },
            }
        });

        var (index, slot) = resolver.FindActiveSlot(new TimeOnly(9, 30));
        Assert.Equal((0, "morning"), (index, slot!.FileId));
        (index, slot) = resolver.FindActiveSlot(new TimeOnly(12, 0));
        Assert.Equal(1, index);
        Assert.Null(slot!.FileId);
        (index, slot) = resolver.FindActiveSlot(new TimeOnly(3, 0));
        Assert.Equal((2, "night"), (index, slot!.FileId));

        // A new resolver on the same folder must restore the schedule without UpdateSchedule being
        // called.
        var restarted = new LocalScheduleResolver(dir);
        Assert.Equal(("Main", "Etc/UTC", "2026-12-13", 3), (restarted.ScheduleName, restarted.TimeZone, restarted.ResolvedDate, restarted.ResolvedSlots.Count));
        Assert.Equal("morning", restarted.FindActiveSlot(new TimeOnly(8, 0)).Slot!.FileId);
    }

    [Fact]
    public void DeviceConfig_FirstStartWritesDefaultsWithNewDeviceId_WhichLaterStartsKeep()
    {
        // The CalsaLia folder does not exist yet, and Load is expected to create it along with the
        // file.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "CalsaLia", "config.json");
        var first = DeviceConfig.Load(path);
        Assert.True(Guid.TryParse(first.DeviceId, out _));
        Assert.True(File.Exists(path));
        Assert.Equal(("", "audio", 1.0), (first.ServerUrl, first.Role, first.GlobalSpeed));

        first.AccountName = "Corner Cafe";
        first.Save();
        var again = DeviceConfig.Load(path);
        // A second Load keeps the generated DeviceId instead of making a new one, and reads the
        // saved account name.
        Assert.Equal((first.DeviceId, "Corner Cafe"), (again.DeviceId, again.AccountName));
    }
}
