/*
 * Wraps the local service's gate HTTP API for the control panel. Public methods build a localhost
 * URL with escaped query values and pass it to one of three private helpers: GetDataAsync unwraps
 * the Success/Message/Data envelope for reads, PostAsync reduces bodyless commands to a
 * status-code boolean, and PostWithMessageAsync keeps the envelope's message. One HttpClient and
 * one JsonSerializerOptions instance are shared by all calls on an instance. Network failures and
 * timeouts come back as null, default, false or a message.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalleRen.ControlPanel.Services;

/// <summary>
/// Deserialized through its constructor, so JSON keys match these parameter names
/// case-insensitively under JsonOpts.
/// </summary>
public sealed record GateDeviceConfigDto(
    byte WorkMode,
    byte InventoryType,
    byte AntennaMask,
    byte RssiPhaseMode,
    int[] Power,
    byte MessageEnable,
    byte TagFilterSeconds,
    byte QValue,
    byte Session,
    byte IrTriggerEnable,
    byte IrTriggerDelay100Ms,
    bool Available);

/// <summary>
/// Client HTTP không đồng bộ trỏ về HTTP API (cổng httpPort trên localhost) của dịch vụ.
/// Các phương thức gói lỗi mạng, dịch vụ có thể chưa bật thành giá trị mặc định
/// (null/false), để giao diện tự hiển thị trạng thái "mất kết nối" thay vì crash.
/// </summary>
public sealed class GateClient
{
    /// <summary>
    /// Case-insensitive matching lets keys in any casing, such as success or data, bind to the
    /// envelope and DTO members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public GateClient(int httpPort)
    {
        _baseUrl = $"http://localhost:{httpPort}";
        // When the 4-second timeout elapses, HttpClient throws, and the helpers' catch blocks turn
        // that into null, false or a failure message.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
    }

    public async Task<WhitelistQueryDto?> QueryAsync(string? query, int take, CancellationToken ct = default)
    {
        var url = $"{_baseUrl}/api/gate/whitelist?take={take}";
        // The query parameter is added only when it has visible characters. It is trimmed and
        // escaped, so " AB 12 " becomes &query=AB%2012.
        if (!string.IsNullOrWhiteSpace(query))
        {
            url += "&query=" + Uri.EscapeDataString(query.Trim());
        }
        return await GetDataAsync<WhitelistQueryDto>(url, ct);
    }

    public async Task<WhitelistCheckDto?> CheckAsync(string code, CancellationToken ct = default)
    {
        // Blank or null codes return null without a request. A network failure or a Success=false
        // envelope returns the same null.
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }
        var url = $"{_baseUrl}/api/gate/whitelist/check?code=" + Uri.EscapeDataString(code.Trim());
        return await GetDataAsync<WhitelistCheckDto>(url, ct);
    }

    public async Task<bool> ReloadAsync(CancellationToken ct = default)
    {
        try
        {
            // This is the same logic as PostAsync: a non-2xx status, a transport error or a
            // timeout all yield false.
            using var resp = await _http.PostAsync($"{_baseUrl}/api/gate/reload-whitelist", null, ct);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // ---- Chẩn Đoán Đọc Gate ----

    public Task<GateDiagnosticsDto?> GetDiagnosticsAsync(long since, int max, CancellationToken ct = default) =>
        GetDataAsync<GateDiagnosticsDto>($"{_baseUrl}/api/gate/diagnostics?since={since}&max={max}", ct);

    public Task<GateRuntimeStatsDto?> GetRuntimeStatsAsync(CancellationToken ct = default) =>
        GetDataAsync<GateRuntimeStatsDto>($"{_baseUrl}/api/gate/runtime-stats", ct);

    /// <summary>
    /// epc must not be null, because it is escaped while the URL is built, before the helper's try
    /// block runs.
    /// </summary>
    public Task<List<WhitelistNearestDto>?> GetNearestAsync(string epc, int take, CancellationToken ct = default) =>
        GetDataAsync<List<WhitelistNearestDto>>(
            $"{_baseUrl}/api/gate/diagnostics/nearest?epc={Uri.EscapeDataString(epc)}&take={take}", ct);

    public Task<GateDeviceConfigDto?> GetDeviceConfigAsync(CancellationToken ct = default) =>
        GetDataAsync<GateDeviceConfigDto>($"{_baseUrl}/api/gate/diagnostics/device-config", ct);

    public Task<bool> ClearDiagnosticsAsync(CancellationToken ct = default) =>
        PostAsync($"{_baseUrl}/api/gate/diagnostics/clear", ct);

    public Task<bool> SetDiagnosticsEnabledAsync(bool value, CancellationToken ct = default) =>
        PostAsync($"{_baseUrl}/api/gate/diagnostics/enabled?value={(value ? "true" : "false")}", ct);

    public Task<bool> SetRssiModeAsync(byte mode, CancellationToken ct = default) =>
        PostAsync($"{_baseUrl}/api/gate/diagnostics/rssi-mode?mode={mode}", ct);

    public Task<bool> SetAntennaMaskAsync(byte mask, CancellationToken ct = default) =>
        PostAsync($"{_baseUrl}/api/gate/diagnostics/antenna-mask?mask={mask}", ct);

    /// <summary>
    /// Values are joined with commas and escaped as one parameter, so [30, 30, 25] becomes
    /// power=30%2C30%2C25. An empty sequence sends power= with no value.
    /// </summary>
    public Task<bool> SetAntennaPowerAsync(IEnumerable<int> power, CancellationToken ct = default) =>
        PostAsync($"{_baseUrl}/api/gate/diagnostics/antenna-power?power={Uri.EscapeDataString(string.Join(",", power))}", ct);

    /// <summary>
    /// Kích hoạt thử âm thanh/relay của đầu đọc UHF. Service trả về thông điệp rõ ràng
    /// (OK / lý do lỗi) trong envelope chung — không bao giờ ném exception, khác với
    /// các lệnh chỉ cần true/false ở trên.
    /// </summary>
    public Task<(bool Success, string Message)> TestAlarmAsync(
        int onTime, int offTime, int count, int volume, int relay1, int relay2, CancellationToken ct = default) =>
        PostWithMessageAsync(
            $"{_baseUrl}/api/gate/alarm/test?onTime={onTime}&offTime={offTime}" +
            $"&count={count}&volume={volume}&relay1={relay1}&relay2={relay2}", ct);

    /// <summary>
    /// Only the status code counts here. Any response body is ignored and disposed with the
    /// response.
    /// </summary>
    private async Task<bool> PostAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.PostAsync(url, null, ct);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private async Task<(bool Success, string Message)> PostWithMessageAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.PostAsync(url, null, ct);
            // The body is read even for error statuses, so a message the service sends with a
            // failure can still be shown.
            var body = await resp.Content.ReadAsStringAsync(ct);
            ApiEnvelope<JsonElement>? env = null;
            // If the body is not an envelope, env stays null and the status code alone decides the
            // result.
            try { env = JsonSerializer.Deserialize<ApiEnvelope<JsonElement>>(body, JsonOpts); }
            catch { /* không phải JSON envelope hợp lệ */ }
            var message = env?.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                // A fallback is used when the service sends no message. For example, a 500 with an
                // empty body yields "Service trả về HTTP 500".
                message = resp.IsSuccessStatusCode ? "OK" : $"Service trả về HTTP {(int)resp.StatusCode}";
            }
            // A 200 with a plain-text body gives (true, "OK"). An envelope that omits Success
            // deserializes it as false and so counts as failure.
            return (resp.IsSuccessStatusCode && (env?.Success ?? true), message);
        }
        catch (Exception ex)
        {
            // Connection failures, timeouts and cancellation all end here, with the exception's
            // text appended.
            return (false, "Không gọi được service (service có đang chạy không?): " + ex.Message);
        }
    }

    private async Task<T?> GetDataAsync<T>(string url, CancellationToken ct)
    {
        try
        {
            // GetFromJsonAsync throws on a non-2xx status or on JSON that does not fit the
            // envelope, and the catch below absorbs both.
            var env = await _http.GetFromJsonAsync<ApiEnvelope<T>>(url, JsonOpts, ct);
            // Data is returned only when Success is true. A Success=false envelope, or a JSON null
            // body giving a null env, yields default.
            return env is { Success: true } ? env.Data : default;
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// This is the common response shape for every call. Data is typed per call, or kept as raw
    /// JsonElement when only Success and Message are read.
    /// </summary>
    private sealed class ApiEnvelope<T>
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public T? Data { get; set; }
    }
}
