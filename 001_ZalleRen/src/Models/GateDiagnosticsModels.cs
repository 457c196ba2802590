/*
 * Defines the per-read record kept in the diagnostics buffer and the reply that returns a batch of
 * those records with buffer totals and read rate.
 */
namespace ZalleRen.Models;

/// <summary>Một tag read được log trong buffer chẩn đoán.</summary>
public sealed class GateReadRecord
{
    public long Seq { get; set; }
    public DateTime Timestamp { get; set; }
    public string Epc { get; set; } = string.Empty;
    /// <summary>
    /// Tid, AntennaPort and Rssi are nullable, so a record can exist without them.
    /// </summary>
    public string? Tid { get; set; }
    public int? AntennaPort { get; set; }
    public int? Rssi { get; set; }

    /// <summary>Số tag trong cùng 1 packet.</summary>
    public int TagCount { get; set; }

    /// <summary>Vị trí trong packet.</summary>
    public int IndexInMessage { get; set; }

    public string Outcome { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Same byte-typed message type that GateTagEvent carries.
    /// </summary>
    public byte MsgType { get; set; }
    public bool InWhitelist { get; set; }

    public string RawHex { get; set; } = string.Empty;
}

/// <summary>Response cho GET /api/gate/diagnostics.</summary>
public sealed class GateDiagnosticsResult
{
    /// <summary>
    /// Enabled reflects the flag switched through the diagnostics/enabled endpoint.
    /// </summary>
    public bool Enabled { get; set; }
    public long Epoch { get; set; }
    public long LastSeq { get; set; }
    public double ReadsPerSecond { get; set; }
    public long TotalReads { get; set; }
    public int BufferSize { get; set; }
    public List<GateReadRecord> Records { get; set; } = new();
}
