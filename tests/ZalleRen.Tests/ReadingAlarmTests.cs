/*
 * End-to-end tests of the read path. Tag, person and IR frames from the fake reader pass through
 * the service's correlation. The results are observed as BUZZER lines at the reader, SignalR
 * TagEvent messages, runtime counters and diagnostic outcome records. Every test starts through
 * StartLoadedAsync, so GateHost.Listed is already known to the service before any frame is sent.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace ZalleRen.Tests;

public class ReadingAlarmTests
{
    /// <summary>
    /// Starts a host with the given settings overrides and returns only after status reports
    /// whitelistLoaded as true.
    /// </summary>
    private static async Task<GateHost> StartLoadedAsync(params (string, string)[] settings)
    {
        var host = await GateHost.StartAsync(true, settings);
        await GateHost.EventuallyAsync(async () =>
            (await host.GetAsync("/api/gate/status")).GetProperty("whitelistLoaded").GetBoolean());
        return host;
    }

    /// <summary>
    /// Returns the outcome names of all diagnostic records, in the order the endpoint lists them.
    /// </summary>
    private static async Task<string[]> OutcomesAsync(GateHost host) =>
        (await host.GetAsync("/api/gate/diagnostics")).GetProperty("records").EnumerateArray()
            .Select(r => r.GetProperty("outcome").GetString()!).ToArray();

    [Fact]
    public async Task Listed_chip_with_a_person_alarms_once_tells_hub_clients_and_cooldown_holds()
    {
        await using var host = await StartLoadedAsync();
        // The hub client goes through the test server's in-memory handler, and long polling is
        // forced because WebSockets are not served through that handler.
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(host.Http.BaseAddress!, "/hubs/gate"), o =>
            {
                o.HttpMessageHandlerFactory = _ => host.Factory.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        // TrySetResult keeps the first TagEvent, and any later one is ignored without an
        // exception.
        var tagEvent = new TaskCompletionSource<JsonElement>();
        hub.On<JsonElement>("TagEvent", e => tagEvent.TrySetResult(e));
        await hub.StartAsync();

        host.Reader.Send(Frames.Tag(GateHost.Listed));
        host.Reader.Send(Frames.Person(1));
        Assert.Equal("BUZZER 120 10 2 10", host.Reader.WaitFor("BUZZER"));
        var e = await tagEvent.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(GateHost.Listed, e.GetProperty("epc").GetString());

        // The same chip and person again, within the cooldown, must not alarm; WaitFor returning
        // null after one second confirms that.
        host.Reader.Send(Frames.Tag(GateHost.Listed));
        host.Reader.Send(Frames.Person(1));
        Assert.Null(host.Reader.WaitFor("BUZZER", 1000));
        var stats = await host.GetAsync("/api/gate/runtime-stats");
        Assert.Equal(1, stats.GetProperty("alarms").GetInt64());
        Assert.Equal(2, stats.GetProperty("tagReads").GetInt64());
        Assert.Equal(2, stats.GetProperty("presenceEvents").GetInt64());
        // There are two tag reads and two presence events but only one alarm: the second read is
        // recorded as DroppedDedupe, while each person frame still records an Event.
        Assert.Equal(["Matched", "Event", "DroppedDedupe", "Event"], await OutcomesAsync(host));
    }

    [Fact]
    public async Task Diagnostics_record_each_read_and_event_and_can_be_switched_off_and_cleared()
    {
        await using var host = await StartLoadedAsync();
        // A frame with two EPCs gives one record per tag, NotInWhitelist for the first and
        // SecondaryTag for the second. The raw line "01 2512" that follows cannot be parsed, which
        // adds a ParseError record.
        host.Reader.Send(Frames.Tag("E200000000000000000000FF", "E200000000000000000000FF"));
        host.Reader.Send(Frames.Person(1));
        host.Reader.Send("01 2512");
        await GateHost.EventuallyAsync(async () => (await OutcomesAsync(host)).Length == 4);
        Assert.Equal(["NotInWhitelist", "SecondaryTag", "Event", "ParseError"], await OutcomesAsync(host));
        Assert.Null(host.Reader.WaitFor("BUZZER", 300));

        // since=2&max=1 returns only the first record after sequence 2, which is seq 3, while
        // lastSeq still reports the newest, 4.
        var page = await host.GetAsync("/api/gate/diagnostics?since=2&max=1");
        Assert.Equal(3, page.GetProperty("records")[0].GetProperty("seq").GetInt64());
        Assert.Equal(4, page.GetProperty("lastSeq").GetInt64());

        // With recording switched off, the person frame adds nothing; the 300 ms delay lets it be
        // processed before the count is checked.
        await host.PostAsync("/api/gate/diagnostics/enabled?value=false");
        host.Reader.Send(Frames.Person(1));
        await Task.Delay(300);
        Assert.Equal(4, (await OutcomesAsync(host)).Length);
        await host.PostAsync("/api/gate/diagnostics/clear");
        Assert.Empty(await OutcomesAsync(host));
    }

    [Fact]
    public async Task Only_person_directions_and_ir_channels_values_in_the_settings_count_as_presence()
    {
        // Only person direction 2 and IR channel 1 with value 1 count as presence; the 10 s window
        // keeps the listed tag waiting while the frames that do not qualify arrive.
        await using var host = await StartLoadedAsync(("Gate:Correlation:WindowMs", "10000"), ("Gate:Correlation:PersonDirections:0", "2"),
            ("Gate:Correlation:IrChannels:0", "1"), ("Gate:Correlation:IrActiveValues:0", "1"));
        host.Reader.Send(Frames.Tag(GateHost.Listed));
        host.Reader.Send(Frames.Person(1));
        host.Reader.Send(Frames.Ir(2, 1));
        host.Reader.Send(Frames.Ir(1, 0));
        Assert.Null(host.Reader.WaitFor("BUZZER", 500));
        Assert.Equal(0, (await host.GetAsync("/api/gate/runtime-stats")).GetProperty("presenceEvents").GetInt64());

        // IR channel 1 reporting 1 is accepted as presence, and it alarms the tag that is still
        // waiting.
        host.Reader.Send(Frames.Ir(1, 1));
        Assert.NotNull(host.Reader.WaitFor("BUZZER"));
    }

    [Fact]
    public async Task With_no_presence_for_the_fallback_time_a_listed_chip_alarms_alone()
    {
        await using var host = await StartLoadedAsync(("Gate:Correlation:PresenceFallbackSeconds", "1"),
            ("Gate:Correlation:WindowMs", "300"));
        async Task<bool> FallbackAsync() =>
            (await host.GetAsync("/api/gate/runtime-stats")).GetProperty("presenceFallbackActive").GetBoolean();
        // The person frame first makes presenceFallbackActive read false; after one second without
        // presence it turns true.
        host.Reader.Send(Frames.Person(1));
        await GateHost.EventuallyAsync(async () => !await FallbackAsync());
        await GateHost.EventuallyAsync(FallbackAsync);

        host.Reader.Send(Frames.Tag(GateHost.Listed));
        Assert.NotNull(host.Reader.WaitFor("BUZZER"));
        // A second read of the same chip right after the alarm must not sound again.
        host.Reader.Send(Frames.Tag(GateHost.Listed));
        Assert.Null(host.Reader.WaitFor("BUZZER", 500));
        var records = (await host.GetAsync("/api/gate/diagnostics")).GetProperty("records");
        // The second record, the read that alarmed, is expected to give the fallback as its
        // reason.
        Assert.Contains("dự phòng", records[1].GetProperty("reason").GetString());
    }
}
