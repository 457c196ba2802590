/*
 * Unit tests of the rules without a host: PresenceCorrelator timing, driven by explicit
 * millisecond timestamps, parsing of raw GateMessage payloads, and the counting in
 * GateConfigApplyResult. Because time is passed in, each case traces an exact sequence of reads,
 * presence events and sweeps.
 */
using ZalleRen.Models;
using ZalleRen.Services;
using Xunit;

namespace ZalleRen.Tests;

public class RulesTests
{
    [Fact]
    public void Correlator_alarms_a_waiting_chip_on_presence_within_the_window_and_expires_it_after()
    {
        var c = new PresenceCorrelator(new GateCorrelationOptions());
        // With default options a listed chip waits, its repeat at 800 ms is a duplicate, and an
        // unlisted chip is reported at once.
        Assert.Equal(AlarmOutcome.WaitingForPresence, c.OnTagRead("A", true, 0).Outcome);
        Assert.Equal(AlarmOutcome.Duplicate, c.OnTagRead("A", true, 800).Outcome);
        Assert.Equal(AlarmOutcome.NotInWhitelist, c.OnTagRead("C", false, 100).Outcome);

        // Presence at 1200 releases A, and the IR event at 1300 finds nothing left waiting.
        Assert.Equal(["A"], c.OnPresence(PresenceSource.Person, 1200).Select(d => d.Epc));
        Assert.Empty(c.OnPresence(PresenceSource.Ir, 1300));
        Assert.Equal(AlarmOutcome.WaitingForPresence, c.OnTagRead("D", true, 2600).Outcome);
        // A was matched 1200 ms after its read, while D expires on a sweep 1201 ms after its read
        // at 2600, so the default window ends right at that boundary.
        Assert.Equal(AlarmOutcome.ExpiredWithoutPresence, c.Sweep(3801).Single().Outcome);
        Assert.Empty(c.OnPresence(PresenceSource.Ir, 3900));
    }

    [Fact]
    public void Correlator_alarms_a_chip_read_after_presence_then_holds_the_cooldown()
    {
        var c = new PresenceCorrelator(new GateCorrelationOptions());
        c.OnPresence(PresenceSource.Ir, 0);
        // Presence already seen at 0 makes the read at 500 alarm immediately.
        Assert.Equal(AlarmOutcome.Alarm, c.OnTagRead("A", true, 500).Outcome);
        c.OnPresence(PresenceSource.Ir, 3000);
        // A at 3100 is 2600 ms after its alarm and still cooling down; at 5600, 5100 ms after, it
        // waits again because the last presence, at 3000, is too old.
        Assert.Equal(AlarmOutcome.Cooldown, c.OnTagRead("A", true, 3100).Outcome);
        Assert.Equal(AlarmOutcome.WaitingForPresence, c.OnTagRead("A", true, 5600).Outcome);

        // With RequireIr false, a listed read alarms without any presence.
        var noIr = new PresenceCorrelator(new GateCorrelationOptions { RequireIr = false });
        Assert.Equal(AlarmOutcome.Alarm, noIr.OnTagRead("A", true, 0).Outcome);
    }

    /// <summary>
    /// Builds a message with zero for both leading header fields and the payload length taken from
    /// the hex bytes.
    /// </summary>
    private static GateMessage Frame(byte type, string hex)
    {
        var data = Convert.FromHexString(hex.Replace(" ", ""));
        return new GateMessage(0, 0, type, (byte)data.Length, data);
    }

    [Fact]
    public void Tag_frames_parse_metadata_and_stop_at_a_truncated_entry()
    {
        // The second tag entry ends early, so only the complete first entry is returned.
        var tags = Frame(GateMsgType.InventoryRssiPhaseAnt,
            "251214191500 02 02 AABB 50 08000000 0D5A6C 01 02 CCDD 50").TryParseAllTags();
        var tag = Assert.Single(tags);
        Assert.Equal(("AABB", (int?)80, (int?)2, (int?)875116), (tag.Epc, tag.Rssi, tag.Antenna, tag.FreqKHz));

        // The two EAS payloads differ only in the byte after the header: 01 yields no tags and 00
        // yields AABB.
        Assert.Empty(Frame(GateMsgType.Eas, "251214191500 01 02 AABB").TryParseAllTags());
        Assert.Equal("AABB", Frame(GateMsgType.Eas, "251214191500 00 02 AABB").TryParseEpc());
        Assert.Null(Frame(GateMsgType.Person, "251214191500 01 00000001").TryParsePerson());
    }

    [Fact]
    public void Refused_and_unreadable_registers_count_as_problems()
    {
        var result = new GateConfigApplyResult();
        foreach (var status in new[] { ConfigWriteStatus.Verified, ConfigWriteStatus.WriteFailed,
                     ConfigWriteStatus.ReadBackFailed, ConfigWriteStatus.WrittenUnverified, ConfigWriteStatus.Skipped })
            result.Registers.Add(new ConfigRegisterResult { Status = status });
        // Of the five statuses, two count as problems and two as written, so AllGood is false.
        Assert.Equal((2, 2, false), (result.Problems, result.Written, result.AllGood));
    }
}
