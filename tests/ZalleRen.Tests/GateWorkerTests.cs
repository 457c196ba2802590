/*
 * Integration tests that drive the gate worker through its HTTP API while a FakeReader plays the
 * reader on a loopback socket. They check that the worker keeps retrying until a reader listens,
 * and that stop, start and reconnect change scanning and connections. They also check that the
 * device-register endpoints write values and read them back, and that the alarm test sends the
 * expected BUZZER and RELAY lines. Each test awaits a fresh GateHost and disposes it at the end,
 * so no reader or service state is carried from one test to the next.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace ZalleRen.Tests;

public class GateWorkerTests
{
    [Fact]
    public async Task Worker_retries_until_the_reader_listens()
    {
        // Binding port 0 lets the operating system pick a free loopback port, which is then
        // released so that nothing listens there when the service starts; the worker's first
        // connection attempts therefore fail.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // The Gate:Port override points the worker at the port that no one is listening on.
        await using var host = await GateHost.StartAsync(false, ("Gate:Port", port.ToString()));
        Assert.False((await host.GetAsync("/api/gate/status")).GetProperty("isConnected").GetBoolean());
        // While the worker is disconnected, the device-config endpoint answers 400.
        var refused = await host.Http.GetAsync("/api/gate/diagnostics/device-config");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        using var late = new FakeReader(port);
        // The reader appears only after the service is already up, so a CLEAR line arriving within
        // 10 seconds shows the worker retried on its own, and the status then turns connected.
        Assert.NotNull(late.WaitFor("CLEAR", 10000));
        Assert.True((await host.GetAsync("/api/gate/status")).GetProperty("isConnected").GetBoolean());
    }

    [Fact]
    public async Task Stop_pauses_scanning_start_resumes_and_reconnect_reopens()
    {
        await using var host = await GateHost.StartAsync();
        await host.PostAsync("/api/gate/stop");
        Assert.False((await host.GetAsync("/api/gate/status")).GetProperty("isScanning").GetBoolean());
        // This frame is sent while scanning is stopped; the 300 ms delay gives the worker time to
        // handle it before the test asserts that no diagnostic record exists.
        host.Reader.Send(Frames.Tag("AABBCCDD"));
        await Task.Delay(300);
        Assert.Equal(0, (await host.GetAsync("/api/gate/diagnostics")).GetProperty("records").GetArrayLength());

        await host.PostAsync("/api/gate/start");
        Assert.True((await host.GetAsync("/api/gate/status")).GetProperty("isScanning").GetBoolean());
        // The count is polled rather than asserted once, because the record appears asynchronously
        // after scanning resumes.
        await GateHost.EventuallyAsync(async () =>
            (await host.GetAsync("/api/gate/diagnostics")).GetProperty("records").GetArrayLength() == 1);

        await host.PostAsync("/api/gate/reconnect");
        // Reconnect closes and reopens the socket, so the same FakeReader receives another CLEAR
        // and counts a second connection.
        Assert.NotNull(host.Reader.WaitFor("CLEAR"));
        Assert.Equal(2, host.Reader.Connections);
    }

    [Fact]
    public async Task Device_config_endpoints_write_and_read_the_reader_registers()
    {
        await using var host = await GateHost.StartAsync();
        var onConnect = await host.GetAsync("/api/gate/config/apply-result");
        // The result of the apply done on connect lists each register with its status, and
        // register 36 is expected with status 2.
        Assert.Contains(onConnect.GetProperty("registers").EnumerateArray(),
            r => r.GetProperty("register").GetInt32() == 36 && r.GetProperty("status").GetInt32() == 2);
        var apply = await host.Http.PostAsync("/api/gate/config/apply", null);
        Assert.Equal(0, (await apply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("problems").GetInt32());

        Assert.True((await host.Http.PostAsJsonAsync("/api/gate/config/power", new { power = 25 })).IsSuccessStatusCode);
        Assert.Equal(25, (await host.GetAsync("/api/gate/config/power")).GetInt32());
        Assert.True((await host.PostAsync("/api/gate/diagnostics/antenna-mask?mask=3")).IsSuccessStatusCode);
        Assert.True((await host.PostAsync("/api/gate/diagnostics/antenna-power?power=6,6,20,20")).IsSuccessStatusCode);
        Assert.True((await host.PostAsync("/api/gate/diagnostics/rssi-mode?mode=1")).IsSuccessStatusCode);

        var cfg = await host.GetAsync("/api/gate/diagnostics/device-config");
        Assert.Equal(3, cfg.GetProperty("antennaMask").GetInt32());
        Assert.Equal(1, cfg.GetProperty("rssiPhaseMode").GetInt32());
        // Only four antenna powers are sent, yet all eight read back, with antennas 5 to 8 at 20.
        Assert.Equal([6, 6, 20, 20, 20, 20, 20, 20], cfg.GetProperty("power").EnumerateArray().Select(p => p.GetInt32()));
        var snapshot = await host.GetAsync("/api/gate/config/snapshot");
        // After the mask of 3 is set, the snapshot shows CFG36 as the two-digit hex string "03".
        Assert.Equal("03", snapshot.GetProperty("registers").GetProperty("CFG36").GetString());
        Assert.Equal(20, (await host.GetAsync("/api/gate/config/antenna-return-loss")).GetProperty("ANT8").GetInt32());

        // Each malformed request must get 400: a zero antenna mask, a power list that is not
        // numeric, and an alarm volume of 11.
        foreach (var refused in new[] { "diagnostics/antenna-mask?mask=0", "diagnostics/antenna-power?power=abc", "alarm/test?volume=11" })
            Assert.Equal(HttpStatusCode.BadRequest, (await host.PostAsync("/api/gate/" + refused)).StatusCode);
    }

    [Fact]
    public async Task Alarm_test_fires_the_configured_pattern_or_its_overrides()
    {
        await using var host = await GateHost.StartAsync();
        var pattern = await host.Http.GetFromJsonAsync<JsonElement>("/api/gate/alarm/pattern");
        Assert.StartsWith("còi 2 tiếng × 1200ms", pattern.GetProperty("message").GetString());

        Assert.True((await host.PostAsync("/api/gate/alarm/test")).IsSuccessStatusCode);
        // With no overrides the test alarm uses the configured pattern, BUZZER 120 10 2 10. The
        // count=1 override replaces only the third field, and relay1=5 adds a separate RELAY 0 1 5
        // line.
        Assert.Equal("BUZZER 120 10 2 10", host.Reader.WaitFor("BUZZER"));
        Assert.True((await host.PostAsync("/api/gate/alarm/test?count=1&relay1=5")).IsSuccessStatusCode);
        Assert.Equal("BUZZER 120 10 1 10", host.Reader.WaitFor("BUZZER"));
        Assert.Equal("RELAY 0 1 5", host.Reader.WaitFor("RELAY"));
    }
}
