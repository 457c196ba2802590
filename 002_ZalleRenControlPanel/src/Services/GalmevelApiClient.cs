/*
 * Signs in to the backend and lists branches for the control panel. The token from LoginAsync is
 * kept in the instance, so GetBranchesAsync depends on an earlier successful login and sends an
 * empty bearer token before one. Replies are unwrapped under the same rule as the service's
 * client, but failures are thrown as InvalidOperationException. One HttpClient with a 10-second
 * timeout serves the instance for its whole lifetime.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZalleRen.Models;

namespace ZalleRen.ControlPanel.Services;

/// <summary>Chi nhánh trong combo box: hiển thị theo tên, lưu theo Id.</summary>
public sealed record BranchItem(string Id, string Code, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// Client Galmevel API cho bảng điều khiển: đăng nhập rồi lấy danh sách chi nhánh
/// (cùng đường dẫn và JSON với GateGalmevelClient của service).
/// </summary>
public sealed class GalmevelApiClient
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string _baseUrl;
    /// <summary>
    /// Set only by LoginAsync; a failed login leaves the previous token in place.
    /// </summary>
    private string _accessToken = "";

    public GalmevelApiClient(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public string UserName { get; private set; } = "";

    public async Task LoginAsync(string email, string password)
    {
        using var resp = await _http.PostAsJsonAsync(_baseUrl + "/auth/login",
            new GalmevelLoginRequest { Email = email, Password = password });
        GalmevelLoginData data = await ReadAsync<GalmevelLoginData>(resp);
        _accessToken = data.AccessToken;
        // Empty when the backend sends no user name.
        UserName = data.UserName ?? "";
    }

    public async Task<List<BranchItem>> GetBranchesAsync()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/branches");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        using var resp = await _http.SendAsync(req);
        List<GalmevelBranch> branches = await ReadAsync<List<GalmevelBranch>>(resp);
        // Only Id, Code and Name are carried into BranchItem; the address is dropped.
        return branches.Select(b => new BranchItem(b.Id, b.Code, b.Name)).ToList();
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage resp) where T : class
    {
        GalmevelEnvelope<T>? env = null;
        try { env = await resp.Content.ReadFromJsonAsync<GalmevelEnvelope<T>>(); }
        catch (JsonException) { /* không phải envelope — báo theo mã HTTP */ }
        // Success needs a 2xx status and non-null Data; a blank backend message falls back to the
        // status code.
        if (!resp.IsSuccessStatusCode || env?.Data is not { } data)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(env?.Message)
                ? $"Galmevel trả về HTTP {(int)resp.StatusCode}"
                : env!.Message);
        }
        return data;
    }
}
