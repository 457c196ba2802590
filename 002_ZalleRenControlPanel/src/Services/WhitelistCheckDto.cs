namespace ZalleRen.ControlPanel.Services;

// ─── DTOs ───────────────────────────────────────────────────────────────────

public sealed record WhitelistCheckDto(string Code, string Normalized, bool InWhitelist);
