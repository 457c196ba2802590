/*
 * Startup checks. The service answers /health, the worker connects to the fake reader and reports
 * the product code and version the reader gives, and a branch profile matching the loaded branch
 * replaces the antenna settings applied on connect.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace ZalleRen.Tests;

public class ServiceStartTests
{
    [Fact]
    public async Task Health_answers_and_worker_connects_to_the_reader()
    {
        await using var host = await GateHost.StartAsync();
        var health = await host.Http.GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("Running", health.GetProperty("status").GetString());

        var status = await host.GetAsync("/api/gate/status");
        Assert.True(status.GetProperty("isConnected").GetBoolean());
        Assert.True(status.GetProperty("isScanning").GetBoolean());
        Assert.Equal(0x16, status.GetProperty("productCode").GetInt32());
        Assert.Equal("01.00", status.GetProperty("version").GetString());
    }

    [Fact]
    public async Task Branch_profile_overrides_the_device_antennas_applied_on_connect()
    {
        // Only one power value is configured, and the eighth antenna reading 6 shows that this
        // value reaches antennas beyond the first.
        await using var host = await GateHost.StartAsync(true,
            ("Gate:BranchProfiles:0:Name", "Hà Nội"), ("Gate:BranchProfiles:0:BranchId", GateHost.Branch),
            ("Gate:BranchProfiles:0:AntennaMask", "3"), ("Gate:BranchProfiles:0:PowerPerAntenna:0", "6"));
        var cfg = await host.GetAsync("/api/gate/diagnostics/device-config");
        Assert.Equal(3, cfg.GetProperty("antennaMask").GetInt32());
        Assert.Equal(6, cfg.GetProperty("power")[7].GetInt32());
    }
}
