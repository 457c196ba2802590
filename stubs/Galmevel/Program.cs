// Stand-in for the Galmevel backend (not its code), for running and testing the gate service and
// its control panel here. Sign-in against its own data file (galmevel-data.json), the branch list,
// the chip codes of a branch, endpoints that add or delete chip codes, and a SignalR hub that pushes
// ChipsAddedMessage / ChipsDeletedMessage to the clients that joined that branch. Same paths and
// JSON shapes (GalmevelEnvelope etc.) as GateGalmevelClient and the panel's GalmevelApiClient.
// Data changes live in memory only.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using ZalleRen.Models;

namespace Galmevel.Stub;

public static class GalmevelStub
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Listens on http://127.0.0.1:5180 unless --urls says otherwise.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null)
            builder.WebHost.UseUrls("http://127.0.0.1:5180");
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<StubStore>();
        var app = builder.Build();

        app.MapPost("/api/auth/login", (GalmevelLoginRequest req, StubStore store) =>
        {
            var account = store.Data.Accounts.FirstOrDefault(a =>
                string.Equals(a.Email, req.Email, StringComparison.OrdinalIgnoreCase) && a.Password == req.Password);
            if (account is null)
                return Envelope<GalmevelLoginData>(null, 401, "Email hoặc mật khẩu không đúng");
            var token = Guid.NewGuid().ToString("N");
            lock (store) store.Tokens[token] = account;
            return Envelope(new GalmevelLoginData
            {
                UserName = account.UserName,
                Role = account.Role,
                BranchIds = account.BranchIds,
                AccountId = account.AccountId,
                AccessToken = token,
            });
        });

        app.MapGet("/api/branches", (HttpContext http, StubStore store) =>
        {
            if (store.Caller(http) is not { } account)
                return Envelope<List<GalmevelBranch>>(null, 401, "Chưa đăng nhập");
            lock (store)
            {
                return Envelope(store.Data.Branches.Where(b => account.BranchIds.Contains(b.Id))
                    .Select(b => new GalmevelBranch { Id = b.Id, Code = b.Code, Name = b.Name, Address = b.Address })
                    .ToList());
            }
        });

        app.MapGet("/api/branches/{id}/chips", (string id, HttpContext http, StubStore store) =>
        {
            if (store.Branch(http, id, out var error) is not { } branch)
                return error;
            lock (store) return Envelope(branch.ChipCodes.ToList());
        });

        app.MapPost("/api/branches/{id}/chips", async (string id, ChipsAddedMessage body, HttpContext http,
            StubStore store, IHubContext<ChipsHub> hub) =>
        {
            if (store.Branch(http, id, out var error) is not { } branch)
                return error;
            List<string> codes;
            lock (store)
            {
                codes = body.ChipCodes.Where(c => !branch.ChipCodes.Contains(c)).ToList();
                branch.ChipCodes.AddRange(codes);
            }
            await hub.Clients.Group(branch.Id).SendAsync("ChipsAdded",
                new ChipsAddedMessage { At = DateTime.UtcNow, BranchId = branch.Id, ChipCodes = codes });
            return Envelope(codes);
        });

        app.MapPost("/api/branches/{id}/chips/delete", async (string id, ChipsDeletedMessage body, HttpContext http,
            StubStore store, IHubContext<ChipsHub> hub) =>
        {
            if (store.Branch(http, id, out var error) is not { } branch)
                return error;
            List<string> codes;
            lock (store) codes = body.ChipCodes.Where(branch.ChipCodes.Remove).ToList();
            await hub.Clients.Group(branch.Id).SendAsync("ChipsDeleted",
                new ChipsDeletedMessage { At = DateTime.UtcNow, BranchId = branch.Id, ChipCodes = codes });
            return Envelope(codes);
        });

        app.MapHub<ChipsHub>("/hubs/chips");
        return app;
    }

    internal static IResult Envelope<T>(T? data, int status = 200, string message = "OK") =>
        Results.Json(new GalmevelEnvelope<T> { StatusCode = status, Data = data, Message = message }, statusCode: status);
}

/// <summary>Clients join the group of one branch and receive "ChipsAdded" / "ChipsDeleted" for it.</summary>
public sealed class ChipsHub(StubStore store) : Hub
{
    public Task JoinBranch(string branchId)
    {
        if (store.Branch(Context.GetHttpContext()!, branchId, out _) is null)
            throw new HubException("Không có quyền với chi nhánh " + branchId);
        return Groups.AddToGroupAsync(Context.ConnectionId, branchId);
    }
}

public sealed class StubStore
{
    public StubData Data { get; } = JsonSerializer.Deserialize<StubData>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "galmevel-data.json")), JsonSerializerOptions.Web)!;

    public Dictionary<string, StubAccount> Tokens { get; } = new();

    /// <summary>The account of the bearer token (header, or access_token in the query for the hub).</summary>
    public StubAccount? Caller(HttpContext http)
    {
        string auth = http.Request.Headers.Authorization.ToString();
        string token = auth.StartsWith("Bearer ") ? auth[7..] : http.Request.Query["access_token"].ToString();
        lock (this) return Tokens.GetValueOrDefault(token);
    }

    public StubBranch? Branch(HttpContext http, string id, out IResult error)
    {
        error = GalmevelStub.Envelope<object>(null, 401, "Chưa đăng nhập");
        if (Caller(http) is not { } account) return null;
        error = GalmevelStub.Envelope<object>(null, 404, "Không có chi nhánh " + id);
        return account.BranchIds.Contains(id) ? Data.Branches.FirstOrDefault(b => b.Id == id) : null;
    }
}

public sealed record StubData(List<StubAccount> Accounts, List<StubBranch> Branches);

public sealed record StubAccount(string Email, string Password, string UserName, string Role, string AccountId, List<string> BranchIds);

public sealed record StubBranch(string Id, string Code, string Name, string? Address, List<string> ChipCodes);
