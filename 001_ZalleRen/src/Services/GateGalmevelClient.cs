/*
 * Wraps the three backend calls the gate service needs: sign-in, branch list and one branch's chip
 * codes. Each call uses a fresh client from IHttpClientFactory. The GETs send the token as a
 * bearer header, and every reply is unwrapped from GalmevelEnvelope by ReadAsync. Callers pass the
 * token returned by LoginAsync into the other two calls; nothing is cached here.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZalleRen.Models;

namespace ZalleRen.Services;

/// <summary>
/// Client HTTP tới Galmevel backend: đăng nhập, danh sách chi nhánh, mã chip của một chi nhánh.
/// Mọi phản hồi nằm trong <see cref="GalmevelEnvelope{T}"/>; lỗi ném kèm message của backend.
/// </summary>
public sealed class GateGalmevelClient
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<GateGalmevelClient> _logger;
    private readonly string _apiBaseUrl;

    public GateGalmevelClient(IHttpClientFactory httpFactory, ILogger<GateGalmevelClient> logger, string apiBaseUrl)
    {
        _httpFactory = httpFactory;
        _logger = logger;
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
    }

    public async Task<GalmevelLoginData> LoginAsync(string email, string password, CancellationToken ct)
    {
        using var http = _httpFactory.CreateClient();
        using var resp = await http.PostAsJsonAsync(_apiBaseUrl + "/auth/login",
            new GalmevelLoginRequest { Email = email, Password = password }, ct);
        var data = await ReadAsync<GalmevelLoginData>(resp, ct);
        // Reached only after ReadAsync has accepted the reply.
        _logger.LogInformation("Galmevel: đăng nhập {Email} thành công", email);
        return data;
    }

    public Task<List<GalmevelBranch>> GetBranchesAsync(string accessToken, CancellationToken ct) =>
        GetAsync<List<GalmevelBranch>>("/branches", accessToken, ct);

    public Task<List<string>> GetChipCodesAsync(string accessToken, string branchId, CancellationToken ct) =>
        GetAsync<List<string>>($"/branches/{Uri.EscapeDataString(branchId)}/chips", accessToken, ct);

    private async Task<T> GetAsync<T>(string path, string accessToken, CancellationToken ct) where T : class
    {
        using var http = _httpFactory.CreateClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, _apiBaseUrl + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await http.SendAsync(req, ct);
        return await ReadAsync<T>(resp, ct);
    }

    /// <summary>
    /// A body that is not the envelope's JSON is ignored and the error is reported by status code
    /// instead. Success needs both a 2xx status and non-null Data, so a 200 with null data still
    /// throws. For example, a 404 whose message is blank throws "Galmevel trả về HTTP 404";
    /// otherwise the backend's message is used.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct) where T : class
    {
        GalmevelEnvelope<T>? env = null;
        try { env = await resp.Content.ReadFromJsonAsync<GalmevelEnvelope<T>>(ct); }
        catch (JsonException) { /* không phải envelope — báo theo mã HTTP */ }
        if (!resp.IsSuccessStatusCode || env?.Data is not { } data)
            throw new HttpRequestException(string.IsNullOrWhiteSpace(env?.Message)
                ? $"Galmevel trả về HTTP {(int)resp.StatusCode}"
                : env.Message);
        return data;
    }
}
