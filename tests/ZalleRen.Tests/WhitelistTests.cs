/*
 * Tests of the branch whitelist. They cover loading from the stub server, querying, exact and
 * nearest-code checks, manual reload, failure on a wrong password, and realtime add and delete
 * pushes filtered by branch. ChangeChipsAsync alters chips on the stub server only, so the service
 * sees a change through a reload or a realtime event.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace ZalleRen.Tests;

public class WhitelistTests
{
    /// <summary>
    /// Waits for whitelistLoaded, then fetches a fresh status, so that the name and count are read
    /// after loading.
    /// </summary>
    private static async Task<JsonElement> LoadedStatusAsync(GateHost host)
    {
        await GateHost.EventuallyAsync(async () =>
            (await host.GetAsync("/api/gate/status")).GetProperty("whitelistLoaded").GetBoolean());
        return await host.GetAsync("/api/gate/status");
    }

    private static async Task<bool> InWhitelistAsync(GateHost host, string code) =>
        (await host.GetAsync("/api/gate/whitelist/check?code=" + Uri.EscapeDataString(code))).GetProperty("inWhitelist").GetBoolean();

    [Fact]
    public async Task Whitelist_of_the_branch_is_loaded_queried_checked_and_reloaded()
    {
        // Realtime is off, so the chip added later can reach the service only through the explicit
        // reload.
        await using var host = await GateHost.StartAsync(false, ("Gate:RealtimeEnabled", "false"));
        var status = await LoadedStatusAsync(host);
        Assert.Equal("Chi nhánh Hà Nội", status.GetProperty("branchName").GetString());
        Assert.Equal(3, status.GetProperty("whitelistCount").GetInt32());

        var query = await host.GetAsync("/api/gate/whitelist?query=3c0&take=2");
        Assert.Equal(3, query.GetProperty("matched").GetInt32());
        Assert.Equal(2, query.GetProperty("returned").GetInt32());
        // Surrounding spaces and lower case are accepted by the check.
        Assert.True(await InWhitelistAsync(host, " e28011700000020f1a2b3c01 "));
        var nearest = await host.GetAsync("/api/gate/diagnostics/nearest?epc=E28011700000020F1A2B3C21&take=2");
        Assert.Equal(GateHost.Listed, nearest[0].GetProperty("code").GetString());
        // A code differing from GateHost.Listed in one position returns that chip first, at
        // distance 1.
        Assert.Equal(1, nearest[0].GetProperty("distance").GetInt32());

        // An empty suffix adds a chip on the stub, and "/delete" removes one.
        await host.ChangeChipsAsync(GateHost.Branch, "", "E2000000000000000000ABCD");
        Assert.False(await InWhitelistAsync(host, "E2000000000000000000ABCD"));
        Assert.True((await host.PostAsync("/api/gate/reload-whitelist")).IsSuccessStatusCode);
        Assert.True(await InWhitelistAsync(host, "E2000000000000000000ABCD"));
    }

    [Fact]
    public async Task Wrong_password_makes_reload_answer_400_and_the_service_keeps_running()
    {
        // A wrong Gate:Password makes loading fail. Reload answers 400 with the message, while
        // /health still succeeds and whitelistLoaded stays false.
        await using var host = await GateHost.StartAsync(false, ("Gate:Password", "wrong"));
        var reload = await host.PostAsync("/api/gate/reload-whitelist");
        Assert.Equal(HttpStatusCode.BadRequest, reload.StatusCode);
        Assert.Contains("mật khẩu không đúng", (await reload.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        Assert.True((await host.Http.GetAsync("/health")).IsSuccessStatusCode);
        Assert.False((await host.GetAsync("/api/gate/status")).GetProperty("whitelistLoaded").GetBoolean());
    }

    [Fact]
    public async Task Realtime_adds_and_deletes_chips_of_its_branch_only_and_reports_an_outage()
    {
        await using var host = await GateHost.StartAsync(false);
        await LoadedStatusAsync(host);
        await GateHost.EventuallyAsync(async () =>
            (await host.GetAsync("/api/gate/status")).GetProperty("realtimeJoined").GetBoolean());

        // The chip for another branch must be ignored; polling for the own-branch chip first gives
        // the earlier event time to arrive before the negative check.
        await host.ChangeChipsAsync("br-hcm-01", "", "E200000000000000000000CC");
        await host.ChangeChipsAsync(GateHost.Branch, "", "E200000000000000000000AA");
        await GateHost.EventuallyAsync(() => InWhitelistAsync(host, "E200000000000000000000AA"));
        Assert.False(await InWhitelistAsync(host, "E200000000000000000000CC"));
        // realtimeLastEventAt stops being null once an event has arrived.
        Assert.NotEqual(JsonValueKind.Null, (await host.GetAsync("/api/gate/status")).GetProperty("realtimeLastEventAt").ValueKind);

        await host.ChangeChipsAsync(GateHost.Branch, "/delete", "E200000000000000000000AA");
        await GateHost.EventuallyAsync(async () => !await InWhitelistAsync(host, "E200000000000000000000AA"));

        // Stopping the stub server should drop the realtime connection, which then shows as not
        // connected with a string error.
        await host.Galmevel.StopAsync();
        await GateHost.EventuallyAsync(async () =>
            (await host.GetAsync("/api/gate/status")) is var s && !s.GetProperty("realtimeConnected").GetBoolean()
            && s.GetProperty("realtimeLastError").ValueKind == JsonValueKind.String);
    }
}
