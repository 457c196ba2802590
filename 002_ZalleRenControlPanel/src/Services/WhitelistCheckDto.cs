namespace ZalleRen.ControlPanel.Services;

// ─── DTOs ───────────────────────────────────────────────────────────────────

public sealed record WhitelistCheckDto(string Code, string Normalized, bool InWhitelist);

public sealed record WhitelistQueryDto(int Total, int Matched, int Returned, List<string> Items);
