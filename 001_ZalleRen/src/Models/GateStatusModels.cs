/*
 * Defines the data shapes the gate API and worker exchange: whitelist queries, checks and
 * closest-code matches, device register readings, overall gate and realtime status, and single tag
 * events.
 */
namespace ZalleRen.Models;

public sealed class WhitelistNearest
{
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Distance and CommonPrefix are filled by the worker's FindNearest.
    /// </summary>
    public int Distance { get; set; }
    public int CommonPrefix { get; set; }
}

public sealed class GateDeviceConfig
{
    public byte WorkMode { get; set; }

    public byte InventoryType { get; set; }

    /// <summary>
    /// Starts as an empty array, not null, so a reading without power data still serialises as a
    /// list.
    /// </summary>
    public int[] Power { get; set; } = Array.Empty<int>();
    public byte AntennaMask { get; set; }
    public byte RssiPhaseMode { get; set; }
    public bool Available { get; set; }

    /// <summary>
    /// These six fields start at 0xFF instead of 0, so any field the worker does not set shows as
    /// 0xFF.
    /// </summary>
    public byte MessageEnable { get; set; } = 0xFF;
    public byte TagFilterSeconds { get; set; } = 0xFF;
    public byte QValue { get; set; } = 0xFF;
    public byte Session { get; set; } = 0xFF;
    public byte IrTriggerEnable { get; set; } = 0xFF;
    public byte IrTriggerDelay100Ms { get; set; } = 0xFF;
}

public sealed class WhitelistQueryResult
{
    /// <summary>
    /// Total, Matched and Returned are separate counts, and Items holds the codes that were
    /// returned.
    /// </summary>
    public int Total { get; set; }
    public int Matched { get; set; }
    public int Returned { get; set; }
    public List<string> Items { get; set; } = new();
}

public sealed class WhitelistCheckResult
{
    public string Code { get; set; } = string.Empty;
    public string Normalized { get; set; } = string.Empty;
    public bool InWhitelist { get; set; }
}

public sealed class GateStatus
{
    public bool IsConnected { get; set; }
    public bool IsScanning { get; set; }
    public bool WorkerRunning { get; set; }
    public bool WhitelistLoaded { get; set; }
    public int WhitelistCount { get; set; }
    public string BranchId { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public byte ProductCode { get; set; }
    public string DevSn { get; set; } = string.Empty;
    public byte Power { get; set; }
    public bool RealtimeEnabled { get; set; }
    public bool RealtimeConnected { get; set; }
    public bool RealtimeJoined { get; set; }
    public DateTime? RealtimeLastEventAt { get; set; }
    public string? RealtimeLastError { get; set; }
    /// <summary>
    /// Defaults to the moment the object is created, in UTC.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class GateTagEvent
{
    public string Epc { get; init; } = string.Empty;
    public byte MsgType { get; init; }
    public bool Matched { get; init; }
    /// <summary>
    /// Init-only, like the other event fields; when not set, it takes the UTC creation time of the
    /// object.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
