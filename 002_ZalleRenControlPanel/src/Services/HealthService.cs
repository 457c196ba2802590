using System.Text.Json;

namespace ZalleRen.ControlPanel.Services;

/// <summary>
/// Ảnh chụp trạng thái nhanh của dịch vụ, dùng để cập nhật banner trên cùng.
/// Online=false khi API không phản hồi/timeout.
/// </summary>
public sealed class HealthSnapshot
{
    public bool Online { get; init; }
    public bool GateConnected { get; init; }
    public bool GateScanning { get; init; }
    public int WhitelistCount { get; init; }
    public bool RealtimeConnected { get; init; }
}

/// <summary>
/// Poll endpoint /health của dịch vụ để biết dịch vụ còn sống hay không
/// (khác ServiceManager: đây là HTTP healthcheck của ứng dụng, còn ServiceManager là
/// SCM control trên Windows Service). Timeout ngắn (2s) để banner phản ứng nhanh khi
/// dịch vụ bị dừng đột ngột hoặc treo.
/// </summary>
public sealed class HealthService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HealthService(int httpPort)
    {
        _baseUrl = $"http://localhost:{httpPort}";
        // The 2s timeout applies to both the /health call and the follow-up status call, so one
        // poll can take up to about 4s.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
    }

    public async Task<HealthSnapshot> PollAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(_baseUrl + "/health", ct);
            // Any non-2xx from /health counts as offline, just like no response.
            if (!resp.IsSuccessStatusCode) return new HealthSnapshot { Online = false };
        }
        catch
        {
            return new HealthSnapshot { Online = false };
        }

        // Online is decided by /health alone; if the status call fails, data is default and every
        // gate field reads false/0 while Online stays true.
        var data = await TryGetDataAsync(_baseUrl + "/api/gate/status", ct);
        return new HealthSnapshot
        {
            Online = true,
            GateConnected = GetBool(data, "isConnected"),
            GateScanning = GetBool(data, "isScanning"),
            WhitelistCount = GetInt(data, "whitelistCount"),
            RealtimeConnected = GetBool(data, "realtimeConnected")
        };
    }

    private async Task<JsonElement> TryGetDataAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(url, ct);
            // default(JsonElement) has ValueKind Undefined, which every Get* helper treats as
            // missing.
            if (!resp.IsSuccessStatusCode) return default;
            using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                // Clone is required because doc is disposed on return, and an uncloned element
                // would point into freed memory.
                return data.Clone();
            }
        }
        catch
        {
            // bỏ qua — trả về giá trị mặc định
        }
        return default;
    }

    /// <summary>
    /// Only a literal JSON true counts; strings like "true", numbers or null read as false.
    /// </summary>
    private static bool GetBool(JsonElement el, string prop) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-numeric values or numbers outside Int32 range read as 0.
    /// </summary>
    private static int GetInt(JsonElement el, string prop) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n : 0;

    private static string GetString(JsonElement el, string prop) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
