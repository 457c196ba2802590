/*
 * Holds settings bound from the "Gate" configuration section for the reader connection, transmit
 * power, backend login, alarm beeps, polling and diagnostics, plus an optional per-branch profile
 * that can carry its own antenna settings.
 */
namespace ZalleRen.Models;

public sealed class GateBranchProfile
{
    public string Name { get; set; }

    public string BranchId { get; set; } = string.Empty;

    public byte? AntennaMask { get; set; }

    public int[]? PowerPerAntenna { get; set; }

    public byte? RssiPhaseMode { get; set; }
}

public sealed class GateOptions
{
    /// <summary>
    /// The configuration key that these options are bound from.
    /// </summary>
    public const string SectionName = "Gate";

    /// <summary>
    /// Defaults to false, so the gate stays off unless configuration turns it on.
    /// </summary>
    public bool Enabled { get; set; } = false;

    public string Ip { get; set; } = "192.168.1.192";
    public int Port { get; set; } = 6000;
    public string ComAddr { get; set; } = "0xFF";

    public int AntennaMask { get; set; }
    public byte Power { get; set; } = 10;

    /// <summary>
    /// Nullable, so an absent setting is distinguishable from an empty array.
    /// </summary>
    public int[]? PowerPerAntenna { get; set; }

    public string ApiBaseUrl { get; set; } = "https://api.gate-backend.example/api";
    public string RealtimeUrl { get; set; } = "https://realtime.gate-backend.example";

    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;

    public byte BeepCount { get; set; } = 2;
    public byte BeepVolume { get; set; } = 10;

    /// <summary>
    /// Defaults to 0 when not configured.
    /// </summary>
    public int IdlePollDelayMs { get; set; }
    public int WhitelistRefreshMinutes { get; set; } = 30;

    public bool RealtimeEnabled { get; set; } = true;

    public bool Diagnostics { get; set; } = true;

    public int DiagnosticsBufferSize { get; set; } = 1000;

    public byte RssiPhaseMode { get; set; }

    /// <summary>
    /// Marked obsolete; the attribute points to the Gate:Correlation dedup and cooldown settings
    /// instead.
    /// </summary>
    [Obsolete("Dùng Gate:Correlation:DedupTtlMs và Gate:Correlation:CooldownMs thay thế.")]
    public int DedupeSeconds { get; set; }
}
