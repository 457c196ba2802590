/*
 * Result and status types for gate configuration, snapshots, runtime counters and alarm tests.
 * GateConfigApplyResult keeps one ConfigRegisterResult per register and recomputes every total
 * from that list on each read, so the counts always match the entries. GateAlarmTestResult uses
 * nullable flags, so an unused output counts as neither a pass nor a failure.
 */
namespace ZalleRen.Models;

public sealed class PowerSettings
{
    public byte Power { get; set; }
}

public sealed class ConfigRegisterResult
{
    public byte Register { get; set; }
    public ConfigWriteStatus Status { get; set; }
    public int ReturnCode { get; set; }

    /// <summary>
    /// Only these three statuses count as problems. Skipped and AlreadySet are counted in other
    /// totals instead.
    /// </summary>
    public bool IsProblem => Status is ConfigWriteStatus.Mismatch
        or ConfigWriteStatus.WriteFailed
        or ConfigWriteStatus.ReadBackFailed;

    public string Name { get; set; } = string.Empty;
    public string Before { get; set; } = string.Empty;
    public string Requested { get; set; } = string.Empty;
    public string After { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class GateConfigApplyResult
{
    public bool Connected { get; set; }

    /// <summary>
    /// Verified writes and writes that were not read back both count as written.
    /// </summary>
    public int Written => Registers.Count(r =>
        r.Status is ConfigWriteStatus.Verified or ConfigWriteStatus.WrittenUnverified);

    public int AlreadyCorrect => Registers.Count(r => r.Status == ConfigWriteStatus.AlreadySet);

    public int Skipped => Registers.Count(r => r.Status == ConfigWriteStatus.Skipped);

    public int Problems => Registers.Count(r => r.IsProblem);

    /// <summary>
    /// Looks only at Problems, so an empty Registers list, or one holding only skipped entries,
    /// gives true whatever Connected holds.
    /// </summary>
    public bool AllGood => Problems == 0;

    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    public List<ConfigRegisterResult> Registers { get; set; } = new();
}

public sealed class GateConfigSnapshot
{
    public bool Available { get; set; }
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    public Dictionary<string, string> Registers { get; set; } = new();
    public Dictionary<string, string> Decoded { get; set; } = new();
}

public sealed class GateRuntimeStats
{
    public long TagReads { get; set; }
    public long PresenceEvents { get; set; }
    public long Alarms { get; set; }
    public DateTime? LastPresenceAt { get; set; }
    public int PendingTags { get; set; }
    public int TrackedTags { get; set; }
    public bool CorrelationEnabled { get; set; }
    public bool RequireIr { get; set; }
    public int WindowMs { get; set; }
    public int CooldownMs { get; set; }
    public bool PresenceFallbackActive { get; set; }
    public string AlarmPattern { get; set; } = string.Empty;
}

public sealed class GateAlarmTestResult
{
    public int BuzzerDurationMs { get; set; }
    public bool? BuzzerOk { get; set; }
    public bool? LedOk { get; set; }
    public bool? Relay1Ok { get; set; }
    public bool? Relay2Ok { get; set; }

    /// <summary>
    /// A null flag means the output is unused and passes. Only an explicit false fails, and
    /// Connected, which defaults to true, must also hold.
    /// </summary>
    public bool AllOk => Connected
        && BuzzerOk != false
        && LedOk != false
        && Relay1Ok != false
        && Relay2Ok != false;

    public string Summary => Connected
        ? $"còi {Word(BuzzerOk)}, đèn {Word(LedOk)}, rơ-le 1 {Word(Relay1Ok)}, rơ-le 2 {Word(Relay2Ok)}"
        : "chưa kết nối thiết bị";

    /// <summary>
    /// Maps true to OK, false to the Vietnamese for rejected, and null to the Vietnamese for not
    /// used.
    /// </summary>
    private static string Word(bool? ok) => ok switch
    {
        true => "OK",
        false => "TỪ CHỐI",
        null => "không dùng",
    };

    public bool Connected { get; set; } = true;
    public string Pattern { get; set; } = string.Empty;
}
