using System.Text.Json.Serialization;

namespace ZalleRen.ControlPanel.Services;

/// <summary>
/// One captured EPC RFID overlap-gate tag read, as projected from the gate app's
/// in-memory diagnostics capture.
/// </summary>
/// <param name="Seq">Capture sequence number.</param>
/// <param name="Timestamp">Capture timestamp.</param>
/// <param name="Epc">EPC hex as read, or null if the tag had no EPC.</param>
/// <param name="Tid">TID hex as read, or null if TID was unavailable.</param>
/// <param name="AntennaPort">Antenna port the tag was read on, or null if unreported.</param>
/// <param name="Rssi">Tag RSSI value as reported by the reader, or null if unreported.</param>
/// <param name="TagCount">Tag count carried by the whole tag-report message this read arrived in.</param>
/// <param name="IndexInMessage">Position of this tag within its tag-report message.</param>
/// <param name="MsgType">Message type byte of the tag-report message.</param>
/// <param name="InWhitelist">True when the whitelist contains this EPC.</param>
/// <param name="Outcome">Whether this read was accepted or rejected by the gate's tag policy.</param>
/// <param name="Reason">Human-readable reason for the policy outcome.</param>
/// <param name="RawHex">Hex dump of the reader message this read was parsed from.</param>
public sealed record GateReadRecordDto(
    long Seq,
    DateTime Timestamp,
    string? Epc,
    string? Tid,
    int? AntennaPort,
    int? Rssi,
    int TagCount,
    int IndexInMessage,
    byte MsgType,
    bool InWhitelist,
    string Outcome,
    string Reason,
    string RawHex);

/// <summary>
/// Snapshot of the gate app's diagnostics capture state plus its most-recent records.
/// </summary>
/// <param name="Enabled">Whether diagnostics capture is currently enabled on the gate.</param>
/// <param name="Epoch">Identifier for the current capture epoch.</param>
/// <param name="LastSeq">Highest sequence number captured so far in this epoch.</param>
/// <param name="ReadsPerSecond">Current capture rate, in tag reads per second.</param>
/// <param name="TotalReads">Total tag reads captured in this epoch.</param>
/// <param name="BufferSize">Configured in-memory buffer size, in records.</param>
/// <param name="Records">Most recent captured records, carried through as-is.</param>
public sealed record GateDiagnosticsDto(
    bool Enabled,
    long Epoch,
    long LastSeq,
    double ReadsPerSecond,
    long TotalReads,
    int BufferSize,
    List<GateReadRecordDto> Records);

/// <summary>
/// One of the whitelist's closest matches to a given EPC, from the gate's nearest-neighbor
/// lookup.
/// </summary>
/// <param name="Code">The whitelisted code this candidate matched against.</param>
/// <param name="Distance">Distance between the queried code and this whitelist code. Lower is closer.</param>
/// <param name="CommonPrefix">Length of the common prefix. Higher is closer.</param>
public sealed record WhitelistNearestDto(
    string Code,
    int Distance,
    int CommonPrefix);

/// <summary>
/// Runtime statistics the gate's correlator reports alongside whitelist/match counts.
/// </summary>
/// <param name="TagReads">Total tag reads the correlator has processed.</param>
/// <param name="PresenceEvents">Total presence events observed by the correlator.</param>
/// <param name="Alarms">Total correlated alarms raised.</param>
/// <param name="LastPresenceAt">Timestamp of the most recent presence event, or null if none observed yet.</param>
/// <param name="PendingTags">Number of tags currently pending correlation against a presence event.</param>
/// <param name="TrackedTags">Number of distinct tags currently tracked by the correlator.</param>
/// <param name="CorrelationEnabled">Whether presence/tag correlation is enabled on the gate.</param>
/// <param name="RequireIr">Whether the correlator requires an IR presence signal.</param>
/// <param name="WindowMs">Correlation window, in milliseconds.</param>
/// <param name="CooldownMs">Alarm cooldown, in milliseconds, between correlated alarms.</param>
/// <param name="PresenceFallbackActive">Whether the correlator has fallen back from IR-gated detection to tag-only detection.</param>
public sealed record GateRuntimeStatsDto(
    long TagReads,
    long PresenceEvents,
    long Alarms,
    DateTime? LastPresenceAt,
    int PendingTags,
    int TrackedTags,
    bool CorrelationEnabled,
    bool RequireIr,
    int WindowMs,
    int CooldownMs,
    bool PresenceFallbackActive);
