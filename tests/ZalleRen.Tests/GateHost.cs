/*
 * Test fixtures that start three pieces on loopback: the backend app from the stub assembly, a TCP
 * listener acting as the gate reader, and the service in memory through WebApplicationFactory, all
 * joined by configuration settings. With waitForReader, StartAsync forces the service to start and
 * waits until the reader receives a command line starting with "CLEAR". The helpers read the
 * "data" field of service replies, poll a condition until it holds, and change chip codes on the
 * backend so realtime pushes can be observed. DisposeAsync stops the pieces in reverse order.
 */
extern alias stub;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using stub::Galmevel.Stub;
using Xunit;

namespace ZalleRen.Tests;

/// <summary>Plays the gate reader at the other end of the UHFGate stand-in: frame lines out, command lines in.</summary>
public sealed class FakeReader : IDisposable
{
    private readonly TcpListener _listener;
    /// <summary>
    /// Lines from every connection go into this one queue, which WaitFor drains.
    /// </summary>
    private readonly BlockingCollection<string> _lines = new();
    /// <summary>
    /// Points at the most recently accepted connection, so Send needs at least one accepted
    /// connection.
    /// </summary>
    private StreamWriter? _writer;
    private int _connections;

    /// <summary>
    /// Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
    /// </summary>
    public FakeReader(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    public int Port { get; }
    public int Connections => _connections;

    /// <summary>
    /// Ends when Dispose stops the listener, which surfaces as one of the exceptions swallowed
    /// below. Each connection gets its own read task that runs until its stream ends.
    /// </summary>
    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                Interlocked.Increment(ref _connections);
                var stream = client.GetStream();
                _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                _ = Task.Run(async () =>
                {
                    using var reader = new StreamReader(stream);
                    try { while (await reader.ReadLineAsync() is { } line) _lines.Add(line); }
                    catch (IOException) { }
                });
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    public void Send(string frameLine) => _writer!.WriteLine(frameLine);

    /// <summary>The next command line that starts with prefix, skipping others; null after the timeout.</summary>
    public string? WaitFor(string prefix, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The remaining time is recomputed before each take. Lines that do not match are consumed
        // and lost; for example, with a 5000 ms timeout, a non-matching line taken at 1200 ms
        // leaves about 3800 ms for the next wait.
        while (_lines.TryTake(out var line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            if (line.StartsWith(prefix)) return line;
        return null;
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>The service as Program.cs joins it (in memory), wired to a fake reader and a Galmevel stand-in on loopback.</summary>
public sealed class GateHost : IAsyncDisposable
{
    public const string Branch = "br-hn-01";
    public const string Listed = "E28011700000020F1A2B3C01";

    private GateHost(WebApplication galmevel, FakeReader reader, WebApplicationFactory<Program> factory)
    {
        Galmevel = galmevel;
        GalmevelUrl = galmevel.Urls.First();
        Reader = reader;
        Factory = factory;
    }

    public WebApplication Galmevel { get; }
    public string GalmevelUrl { get; }
    public FakeReader Reader { get; }
    public WebApplicationFactory<Program> Factory { get; }
    private HttpClient? _http;

    /// <summary>A client of the in-memory server; the first use starts the service.</summary>
    public HttpClient Http => _http ??= Factory.CreateClient();

    /// <summary>Starts everything; with waitForReader, returns once the worker has connected and cleared the reader.</summary>
    public static async Task<GateHost> StartAsync(bool waitForReader = true, params (string Key, string Value)[] settings)
    {
        // Port 0 gets a free port; the real address is read from Urls only after StartAsync.
        var galmevel = GalmevelStub.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await galmevel.StartAsync();
        var reader = new FakeReader();
        var url = galmevel.Urls.First();
        // Default settings for the service. IdlePollDelayMs of 5 keeps idle polling fast, and
        // entries in settings with the same key override these defaults.
        var all = new Dictionary<string, string>
        {
            ["Gate:Enabled"] = "true",
            ["Gate:Ip"] = "127.0.0.1",
            ["Gate:Port"] = reader.Port.ToString(),
            ["Gate:ApiBaseUrl"] = url + "/api",
            ["Gate:RealtimeUrl"] = url + "/hubs/chips",
            ["Gate:Email"] = "admin@galmevel.local",
            ["Gate:Password"] = "galmevel123",
            ["Gate:BranchId"] = Branch,
            ["Gate:IdlePollDelayMs"] = "5",
        };
        foreach (var (key, value) in settings) all[key] = value;
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            foreach (var (key, value) in all) b.UseSetting(key, value);
        });
        var host = new GateHost(galmevel, reader, factory);
        if (waitForReader)
        {
            // Reading Http is what starts the service.
            _ = host.Http;
            Assert.NotNull(reader.WaitFor("CLEAR", 10000));
        }
        return host;
    }

    public async Task<JsonElement> GetAsync(string path) =>
        (await Http.GetFromJsonAsync<JsonElement>(path)).GetProperty("data");

    public async Task<HttpResponseMessage> PostAsync(string path) => await Http.PostAsync(path, null);

    /// <summary>Polls cond every 50 ms until it holds; fails after timeoutMs.</summary>
    public static async Task EventuallyAsync(Func<Task<bool>> cond, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!await cond())
        {
            Assert.True(DateTime.UtcNow < end, "condition not met in time");
            await Task.Delay(50);
        }
    }

    /// <summary>Signs in to the stand-in and posts chip codes to a branch (path "" adds, "/delete" deletes).</summary>
    public async Task ChangeChipsAsync(string branchId, string path, params string[] codes)
    {
        using var http = new HttpClient();
        var login = await http.PostAsJsonAsync(GalmevelUrl + "/api/auth/login",
            new { email = "admin@galmevel.local", password = "galmevel123" });
        // The login reply carries the token under data."access-token".
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("access-token").GetString();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        (await http.PostAsJsonAsync($"{GalmevelUrl}/api/branches/{branchId}/chips{path}", new { chipCodes = codes }))
            .EnsureSuccessStatusCode();
    }

    public async ValueTask DisposeAsync()
    {
        // The client goes first, then the service host, which stops the worker and its reader
        // connection, then the reader listener, and last the backend.
        _http?.Dispose();
        await Factory.DisposeAsync();
        Reader.Dispose();
        await Galmevel.DisposeAsync();
    }
}
