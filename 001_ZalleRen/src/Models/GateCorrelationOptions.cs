/*
 * Holds the settings for linking tag reads with person events, under the Gate:Correlation section
 * name. PresenceCorrelator reads WindowMs, CooldownMs and DedupTtlMs as milliseconds and clamps
 * MaxTrackedTags to 256–200000.
 */
namespace ZalleRen.Models;

public sealed class GateCorrelationOptions
{
    public const string SectionName = "Gate:Correlation";

    public int[]? IrChannels { get; set; }
    public int[]? PersonDirections { get; set; }
    public bool Enabled { get; set; } = true;
    public int WindowMs { get; set; } = 1200;
    public int CooldownMs { get; set; } = 5000;
    public int DedupTtlMs { get; set; } = 1000;
    /// <summary>
    /// If Enabled or RequireIr is false, PresenceCorrelator alarms on every whitelisted read
    /// outside cooldown without waiting for a person.
    /// </summary>
    public bool RequireIr { get; set; } = true;
    public int PresenceFallbackSeconds { get; set; } = 60;
    public int[] IrActiveValues { get; set; } = Array.Empty<int>();
    public bool PersonCountsAsPresence { get; set; } = true;
    public int MaxTrackedTags { get; set; } = 8192;
}
