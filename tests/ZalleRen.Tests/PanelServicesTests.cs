/*
 * Tests for the control panel's services. AppSettingsService reads and rewrites a JSON settings
 * file by key path and updates branch profiles in place. GalmevelApiClient is tested against the
 * stub server from the assembly reached through the extern alias stub. HealthService and
 * GateClient are tested against the gate service listening on real Kestrel ports. Settings tests
 * each use their own temp file, and the network tests pick free loopback ports and dispose both
 * the GateHost and the Kestrel factory.
 */
extern alias stub;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using ZalleRen.ControlPanel.Services;
using ZalleRen.Models;
using Xunit;

namespace ZalleRen.Tests;

public class PanelServicesTests
{
    private static string TempSettings(string json)
    {
        // The GUID gives each test its own file, so tests that run in parallel never share a
        // settings file.
        var path = Path.Combine(Path.GetTempPath(), $"zallerenpanel-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void Settings_read_by_key_path_and_saved_keeping_unknown_keys()
    {
        var path = TempSettings("""{ "Server": { "Port": 5102 }, "Gate": { "Ip": "10.0.0.9", "Device": { "Keep": true } }, "Other": [1, "x"] }""");
        var settings = new AppSettingsService(path);
        settings.Load();
        // Lookup ignores case: "server", "port" finds Server:Port. Gate:Ip holds a string that is
        // not an integer, so GetInt returns the default 7, and a missing key returns the default
        // "d".
        Assert.Equal(5102, settings.GetInt(1, "server", "port"));
        Assert.Equal(7, settings.GetInt(7, "Gate", "Ip"));
        Assert.Equal("d", settings.GetString("d", "Gate", "Missing"));
        Assert.False(settings.Has("Gate", "Correlation"));

        // The setters create missing sections along the path, such as Gate:Correlation, which the
        // test first confirmed was absent.
        settings.SetInt(6001, "Gate", "Port");
        settings.SetBool(false, "Gate", "Correlation", "RequireIr");
        settings.SetIntArray([20, 25], "Gate", "Device", "PowerPerAntenna");
        settings.SetStringArray(["http://a", "http://b"], "Cors", "Origins");
        settings.Save();

        var reread = new AppSettingsService(path);
        reread.Load();
        Assert.Equal(6001, reread.GetInt(0, "Gate", "Port"));
        Assert.False(reread.GetBool(true, "Gate", "Correlation", "RequireIr"));
        Assert.Equal([20, 25], reread.GetIntArray("Gate", "Device", "PowerPerAntenna"));
        Assert.Equal(["http://a", "http://b"], reread.GetStringArray("Cors", "Origins"));
        // Keys the setters never touched, Gate:Device:Keep, Gate:Ip and the Other array, survive
        // the save and reload.
        Assert.True(reread.GetBool(false, "Gate", "Device", "Keep"));
        Assert.Equal("10.0.0.9", reread.GetString("", "Gate", "Ip"));
        // Checking the raw text also shows that the saved file puts a space after each colon.
        Assert.Contains("\"Other\": [", File.ReadAllText(path));

        // Once the file holds invalid JSON, Load throws.
        File.WriteAllText(path, "{ broken");
        Assert.ThrowsAny<Exception>(() => reread.Load());
    }

    [Fact]
    public void Branch_profile_antenna_is_updated_in_place_or_added_as_the_service_reads_it()
    {
        var path = TempSettings("""{ "Gate": { "BranchProfiles": [ { "Name": "Hà Nội", "BranchId": "br-hn-01", "AntennaMask": 1 } ] } }""");
        var settings = new AppSettingsService(path);
        settings.Load();
        // The branch id match ignores case, so BR-HN-01 updates the existing br-hn-01 profile and
        // keeps its stored spelling. The unknown br-hcm-01 is appended. The empty id with no name
        // adds nothing, which leaves two profiles.
        settings.SetBranchProfileAntenna("BR-HN-01", "Hà Nội", 3, [6, 6]);
        settings.SetBranchProfileAntenna("br-hcm-01", "Hồ Chí Minh", 15, [20]);
        settings.SetBranchProfileAntenna("", null, 1, [1]);
        settings.Save();

        // Binding through Microsoft.Extensions.Configuration reads the file the way the service
        // reads it, so the written shape must bind to GateBranchProfile.
        var profiles = new ConfigurationBuilder().AddJsonFile(path).Build()
            .GetSection("Gate:BranchProfiles").Get<List<GateBranchProfile>>()!;
        Assert.Equal(2, profiles.Count);
        Assert.Equal(("br-hn-01", (byte?)3), (profiles[0].BranchId, profiles[0].AntennaMask));
        Assert.Equal([6, 6], profiles[0].PowerPerAntenna!);
        Assert.Equal(("Hồ Chí Minh", (byte?)15), (profiles[1].Name, profiles[1].AntennaMask));
    }

    [Fact]
    public async Task Galmevel_client_signs_in_lists_branches_and_shows_a_refusal()
    {
        // Port 0 in --urls lets Kestrel choose a free port, which is then read back from Urls.
        await using var galmevel = stub::Galmevel.Stub.GalmevelStub.Build(["--urls", "http://127.0.0.1:0"]);
        await galmevel.StartAsync();
        // The base URL ends in /api/ here but in /api for the refused login below, so the client
        // has to work with both forms.
        var api = new GalmevelApiClient(galmevel.Urls.First() + "/api/");
        await api.LoginAsync("admin@galmevel.local", "galmevel123");
        Assert.Equal("Quản trị cửa hàng", api.UserName);
        var branches = await api.GetBranchesAsync();
        Assert.Equal(["Chi nhánh Hà Nội", "Chi nhánh Hồ Chí Minh"], branches.Select(b => b.ToString()));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new GalmevelApiClient(galmevel.Urls.First() + "/api").LoginAsync("admin@galmevel.local", "nope"));
        // A refused sign-in surfaces as InvalidOperationException, and its message is expected to
        // be the text the stub returns.
        Assert.Equal("Email hoặc mật khẩu không đúng", refused.Message);
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// The service on Kestrel with Program.cs's own listeners. On Linux the first start writes
    /// localhost.pfx and then fails at the Windows-only root store step (Program.cs); the next start
    /// uses the file.
    /// </summary>
    private static async Task<(GateHost Host, WebApplicationFactory<Program> Kestrel, int Port)> StartOnHttpPortAsync()
    {
        int port = FreePort();
        var host = await GateHost.StartAsync(false);
        // A local function, so that the retry can build a new factory with the same port settings
        // after the failed one is disposed; HttpsPort gets its own free port so that the two
        // listeners do not collide.
        WebApplicationFactory<Program> Kestrel() => host.Factory.WithWebHostBuilder(b =>
        {
            b.UseSetting("Server:Port", port.ToString());
            b.UseSetting("Server:HttpsPort", FreePort().ToString());
        });
        var factory = Kestrel();
        // UseKestrel makes the factory listen on real sockets instead of the in-memory test
        // server, so clients can reach it by port number.
        try { factory.UseKestrel(); factory.StartServer(); }
        catch (Exception) { await factory.DisposeAsync(); factory = Kestrel(); factory.UseKestrel(); factory.StartServer(); }
        return (host, factory, port);
    }

    [Fact]
    public async Task Health_poll_reports_the_gate_and_whitelist_or_offline()
    {
        // Nothing listens on a freshly freed port, so the poll reports offline.
        Assert.False((await new HealthService(FreePort()).PollAsync()).Online);
        var (host, kestrel, port) = await StartOnHttpPortAsync();
        await using var _ = host;
        await using var __ = kestrel;
        var health = new HealthService(port);
        // The poll is repeated for up to 10 seconds, because the reader connection and the
        // whitelist load finish after the server starts; 3 is the size of the branch whitelist
        // from the stub.
        await GateHost.EventuallyAsync(async () =>
            await health.PollAsync() is { Online: true, GateConnected: true, GateScanning: true, WhitelistCount: 3 }, 10000);
    }

    [Fact]
    public async Task Gate_client_reaches_the_service_on_its_http_port()
    {
        var (host, kestrel, port) = await StartOnHttpPortAsync();
        await using var _ = host;
        await using var __ = kestrel;
        var gate = new GateClient(port);
        // The padded, lower-case code still counts as listed, so the check trims it and ignores
        // case.
        await GateHost.EventuallyAsync(async () => (await gate.CheckAsync(" e28011700000020f1a2b3c01 "))?.InWhitelist == true, 10000);
        // The query "3C0" with a limit of 2 is expected to match 3 chips and return 2.
        Assert.Equal((3, 2), await gate.QueryAsync("3C0", 2) is { } q ? (q.Total, q.Returned) : default);
        Assert.Equal(GateHost.Listed, (await gate.GetNearestAsync("E28011700000020F1A2B3C21", 1))![0].Code);
        Assert.True(await gate.ReloadAsync());
        // The first four arguments appear in order in the BUZZER line, "100 10 1 5", that the
        // reader receives.
        var (ok, message) = await gate.TestAlarmAsync(100, 10, 1, 5, 0, 0);
        Assert.True(ok);
        Assert.StartsWith("Đã phát", message);
        Assert.Equal("BUZZER 100 10 1 5", host.Reader.WaitFor("BUZZER"));
        Assert.True(await gate.SetAntennaMaskAsync(3));
        Assert.Equal(3, (await gate.GetDeviceConfigAsync())!.AntennaMask);
        Assert.True((await gate.GetDiagnosticsAsync(0, 10))!.Enabled);
    }
}
