/*
 * Runs three concurrent loops for one gate reader. The first polls the device for frames and turns
 * tag, person and infrared messages into alarm decisions through a PresenceCorrelator. The second
 * reloads the chip-code whitelist over HTTP on a fixed period. The third keeps a SignalR
 * connection that applies pushed additions and deletions to the same set, and it waits until the
 * first reload has stored an access token. The whitelist, branch name and token are shared with
 * the controller-facing methods. The set is only touched under _wlSync and the correlator only
 * under a lock on the correlator itself.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using ZalleRen.Hubs;
using ZalleRen.Models;

namespace ZalleRen.Services;

/// <summary>
/// Worker nền của cổng từ: giữ kết nối thiết bị, đọc frame, ghép chip whitelist với người đi qua
/// để báo động; nạp whitelist từ Galmevel theo chu kỳ và nhận thay đổi realtime.
/// Đăng ký một instance duy nhất (singleton + hosted service) để controller thấy đúng trạng thái.
/// </summary>
public sealed class GateBackgroundService : BackgroundService
{
    /// <summary>
    /// Wait after a failed reader connect, and the interval between realtime connection checks.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Number of consecutive non-zero poll return codes accepted before the reader connection is
    /// dropped and reopened.
    /// </summary>
    private const int MaxPollFailures = 3;

    private readonly IGateService _gate;
    private readonly GateGalmevelClient _galmevel;
    private readonly GateDiagnosticsService _diag;
    private readonly IHubContext<GateHub> _hub;
    private readonly GateOptions _opt;
    private readonly GateDeviceProfile _device;
    private readonly GateCorrelationOptions _corr;
    private readonly PresenceCorrelator _correlator;
    private readonly ILogger<GateBackgroundService> _logger;

    /// <summary>
    /// Guards _whitelist, _whitelistLoaded and _branchName. The set is replaced whole on refresh
    /// but changed in place by realtime messages, so every reader of it must also hold this lock.
    /// </summary>
    private readonly object _wlSync = new();
    private HashSet<string> _whitelist = new();
    private bool _whitelistLoaded;
    private string _branchName = string.Empty;
    /// <summary>
    /// Empty until the first successful refresh. The realtime loop does not connect while it is
    /// empty, and the hub's token provider reads the current value each time it connects.
    /// </summary>
    private volatile string _accessToken = string.Empty;

    /// <summary>
    /// True only while ExecuteAsync's loops are running. It and the two flags below are written
    /// from other threads (the host or controller calls), hence volatile.
    /// </summary>
    private volatile bool _running;
    private volatile bool _paused;
    private volatile bool _reconnect;
    /// <summary>
    /// Environment.TickCount64 at the last successful connect. The presence fallback measures from
    /// here when the correlator has not yet seen any presence.
    /// </summary>
    private long _connectedAtMs;
    /// <summary>
    /// These three counters are only changed with Interlocked.Increment and read with
    /// Interlocked.Read.
    /// </summary>
    private long _tagReads;
    private long _presenceEvents;
    private long _alarms;
    private DateTime? _lastPresenceAt;

    private volatile bool _realtimeConnected;
    private volatile bool _realtimeJoined;
    private DateTime? _realtimeLastEventAt;
    private string? _realtimeLastError;

    public GateBackgroundService(IGateService gate, GateGalmevelClient galmevel, GateDiagnosticsService diagnostics,
        IHubContext<GateHub> hub, IOptions<GateOptions> options, IOptions<GateDeviceProfile> device,
        IOptions<GateCorrelationOptions> correlation, ILogger<GateBackgroundService> logger)
    {
        _gate = gate;
        _galmevel = galmevel;
        _diag = diagnostics;
        _hub = hub;
        _opt = options.Value;
        _device = device.Value;
        // Gate:Power là công suất dự phòng khi hồ sơ thiết bị không khai báo PowerPerAntenna.
        if (_device.PowerPerAntenna is not { Length: > 0 })
            _device.PowerPerAntenna = [_opt.Power];
        _corr = correlation.Value;
        // Correlation and device options are read once here, so the correlator and profile keep
        // the values present at construction.
        _correlator = new PresenceCorrelator(_corr);
        _logger = logger;
    }

    /// <summary>
    /// Result of the last profile push, from OnConnected or ApplyDeviceConfigAsync; null until one
    /// has run.
    /// </summary>
    public GateConfigApplyResult? LastConfigApply { get; private set; }

    /// <summary>
    /// A profile without AlarmAction yields a default-constructed action on every read.
    /// </summary>
    public GateAlarmAction CurrentAlarmAction => _device.AlarmAction ?? new GateAlarmAction();

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Returns control to the host first, so host startup is not held by the synchronous part
        // of this method.
        await Task.Yield();
        if (!_opt.Enabled)
        {
            _logger.LogInformation("Gate:Enabled=false — worker cổng từ không chạy");
            return;
        }
        _running = true;
        try
        {
            // The three loops share ct. On shutdown each ends through a cancelled Task.Delay, and
            // the filter below swallows that only when the host itself asked to stop.
            await Task.WhenAll(WhitelistLoopAsync(ct), RealtimeLoopAsync(ct), GateLoopAsync(ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            _running = false;
            // Runs on every exit, including a disabled-realtime or failed loop, so the reader
            // connection is always released.
            _gate.Disconnect();
        }
    }

    // ──────────────────────────── gate ────────────────────────────

    private async Task GateLoopAsync(CancellationToken ct)
    {
        // ComAddr is parsed as hexadecimal text, for example "FF" gives 255. Text that is not hex,
        // or does not fit a byte, throws here before any connect attempt.
        byte comAddr = Convert.ToByte(_opt.ComAddr, 16);
        // Counts consecutive failed polls. It is reset by a successful poll or a fresh connection.
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            // A ForceReconnect request is taken at the top of the pass. Disconnecting here makes
            // the connection check below reconnect and rerun OnConnected.
            if (_reconnect)
            {
                _reconnect = false;
                _logger.LogInformation("Gate: kết nối lại theo yêu cầu");
                _gate.Disconnect();
            }
            if (!_gate.Status.IsConnected)
            {
                // Failed connects retry every RetryDelay until cancellation; no pass goes further
                // until one succeeds.
                if (!_gate.Connect(_opt.Ip, _opt.Port, comAddr))
                {
                    await Task.Delay(RetryDelay, ct);
                    continue;
                }
                OnConnected();
                failures = 0;
            }
            // While paused, the connection is kept but nothing is polled; the flag is rechecked
            // every 200 ms.
            if (_paused)
            {
                await Task.Delay(200, ct);
                continue;
            }

            var batch = _gate.PollBatch(out int rc);
            if (rc != 0)
            {
                // With MaxPollFailures at 3, the third failure in a row disconnects. The next pass
                // then reconnects and resets the count.
                if (++failures >= MaxPollFailures)
                {
                    _logger.LogWarning("Gate: đầu đọc không phản hồi (0x{Code:X2}) — kết nối lại", rc);
                    _gate.Disconnect();
                }
                // Math.Max keeps a zero or negative IdlePollDelayMs from turning into a busy loop.
                await Task.Delay(Math.Max(1, _opt.IdlePollDelayMs), ct);
                continue;
            }
            failures = 0;
            if (batch.Count > 0)
            {
                // Frames are acknowledged only when some arrived, and before any of them is
                // handled.
                _gate.Acknowledge();
                foreach (var m in batch) Handle(m);
            }
            // Runs after every successful poll, empty or not, so the correlator's sweep still
            // happens when no frames arrive.
            lock (_correlator) _correlator.Sweep();
            // After a non-empty batch the loop polls again at once; only idle polls wait.
            if (batch.Count == 0) await Task.Delay(Math.Max(1, _opt.IdlePollDelayMs), ct);
        }
    }

    /// <summary>
    /// Order on each connect: record the connect time, optionally push the device profile, switch
    /// the reader to pull mode, then clear its buffer. A pull-mode failure is only logged, and
    /// polling still goes ahead.
    /// </summary>
    private void OnConnected()
    {
        _connectedAtMs = Environment.TickCount64;
        if (_device.ApplyOnConnect)
            LastConfigApply = _gate.ApplyProfile(_device);
        if (!_gate.TryEnablePullMode())
            _logger.LogWarning("Gate: không bật được chế độ pull (CFG8)");
        _gate.ClearBuffer();
    }

    /// <summary>
    /// Tag-bearing frames are checked first. A person frame counts as presence only if
    /// PersonCountsAsPresence is set and either no direction filter is configured or the direction
    /// is listed; for example, PersonDirections [1] with direction 2 is recorded as an event and
    /// alarms nothing. For IR frames, an empty channel filter accepts any channel, and
    /// IrActiveValues, when set, lists the Active values that count; otherwise any non-zero Active
    /// counts.
    /// </summary>
    private void Handle(GateMessage m)
    {
        if (m.IsTagBearing)
        {
            HandleTags(m);
        }
        else if (m.IsPerson)
        {
            var p = m.TryParsePerson();
            if (p is null) Record(m, "ParseError", "Bản tin người quá ngắn");
            else OnPresence(m, PresenceSource.Person,
                _corr.PersonCountsAsPresence && (_corr.PersonDirections is not { Length: > 0 } || _corr.PersonDirections.Contains(p.Direction)),
                $"Người qua cổng: hướng {p.Direction}, vào {p.Positive}, ra {p.Reverse}");
        }
        else if (m.IsIr)
        {
            var ir = m.TryParseIr();
            if (ir is null) Record(m, "ParseError", "Bản tin hồng ngoại quá ngắn");
            else OnPresence(m, PresenceSource.Ir,
                (_corr.IrChannels is not { Length: > 0 } || _corr.IrChannels.Contains(ir.Channel))
                && (_corr.IrActiveValues is { Length: > 0 } ? _corr.IrActiveValues.Contains(ir.Active) : ir.Active != 0),
                $"Hồng ngoại: kênh {ir.Channel}, trạng thái {ir.Active}");
        }
        else
        {
            Record(m, "Event", "Bản tin " + GateMsgType.Name(m.MsgType));
        }
    }

    /// <summary>
    /// Every parsed tag adds to _tagReads, repeats included. Membership is looked up before the
    /// repeat check, so the diagnostic record of a repeat still shows whether it is whitelisted.
    /// Only the first copy of an EPC within one message reaches the correlator.
    /// </summary>
    private void HandleTags(GateMessage m)
    {
        var tags = m.TryParseAllTags();
        if (tags.Count == 0)
        {
            Record(m, "ParseError", "Không tách được chip nào từ bản tin " + GateMsgType.Name(m.MsgType));
            return;
        }
        var seen = new HashSet<string>();
        foreach (var tag in tags)
        {
            Interlocked.Increment(ref _tagReads);
            bool inWhitelist = WhitelistContains(tag.Epc);
            if (!seen.Add(tag.Epc))
            {
                Record(m, "SecondaryTag", "Chip lặp lại trong cùng bản tin", tag, tags.Count, inWhitelist);
                continue;
            }
            AlarmDecision d;
            // The decision and the fallback override are made under one lock, so no presence event
            // can slip in between them.
            lock (_correlator)
            {
                d = _correlator.OnTagRead(tag.Epc, inWhitelist);
                if (d.Outcome == AlarmOutcome.WaitingForPresence && PresenceFallbackActive)
                {
                    // Không thấy người quá lâu (cảm biến hỏng?): chip whitelist tự báo động và bắt đầu cooldown.
                    _correlator.NotifyExternalAlarm(tag.Epc, Environment.TickCount64);
                    d = d with
                    {
                        Outcome = AlarmOutcome.Alarm,
                        Reason = $"Không thấy người quá {_corr.PresenceFallbackSeconds}s — báo động theo chip (dự phòng)"
                    };
                }
            }
            // Cooldown and Duplicate map to "DroppedDedupe", NotInWhitelist keeps its name, and
            // every other outcome, including waiting for presence, is recorded as "Matched".
            string outcome = d.Outcome switch
            {
                AlarmOutcome.NotInWhitelist => "NotInWhitelist",
                AlarmOutcome.Cooldown or AlarmOutcome.Duplicate => "DroppedDedupe",
                _ => "Matched",
            };
            Record(m, outcome, d.Reason, tag, tags.Count, inWhitelist);
            if (d.ShouldAlarm) Alarm(d, m.MsgType);
        }
    }

    /// <summary>
    /// Frames that do not count are only recorded. _lastPresenceAt is a UTC timestamp used for
    /// stats; the fallback uses the correlator's own LastPresenceMs.
    /// </summary>
    private void OnPresence(GateMessage m, PresenceSource source, bool counts, string what)
    {
        if (!counts)
        {
            Record(m, "Event", what + " — không tính là có người");
            return;
        }
        Interlocked.Increment(ref _presenceEvents);
        _lastPresenceAt = DateTime.UtcNow;
        IReadOnlyList<AlarmDecision> fired;
        // The correlator returns the decisions this presence releases; each one is recorded in the
        // same line and then alarmed.
        lock (_correlator) fired = _correlator.OnPresence(source);
        Record(m, "Event", fired.Count == 0 ? what : $"{what} → báo động {string.Join(", ", fired.Select(d => d.Epc))}");
        foreach (var d in fired) Alarm(d, m.MsgType);
    }

    /// <summary>
    /// Outputs fire synchronously on the calling loop's thread. The hub push is not awaited, so the
    /// poll loop never waits on connected clients.
    /// </summary>
    private void Alarm(AlarmDecision d, byte msgType)
    {
        Interlocked.Increment(ref _alarms);
        var result = GateAlarmOutputs.Fire(_gate, CurrentAlarmAction);
        _logger.LogWarning("BÁO ĐỘNG chip {Epc}: {Reason} ({Summary})", d.Epc, d.Reason, result.Summary);
        _ = _hub.Clients.All.SendAsync("TagEvent", new GateTagEvent { Epc = d.Epc, MsgType = msgType, Matched = true });
    }

    /// <summary>
    /// Requires a positive fallback time, correlation enabled with RequireIr, and a connected
    /// reader. Time is measured from the last presence, or from the connect time if there was none.
    /// For example, with 30 s, a connect at tick 100000 and no presence, a read at tick 131000
    /// gives 31000 &gt; 30000, so the fallback is active. Both callers evaluate it under the
    /// correlator lock.
    /// </summary>
    private bool PresenceFallbackActive =>
        _corr.PresenceFallbackSeconds > 0 && _corr.Enabled && _corr.RequireIr && _gate.Status.IsConnected
        && Environment.TickCount64 - (_correlator.LastPresenceMs ?? _connectedAtMs) > _corr.PresenceFallbackSeconds * 1000L;

    /// <summary>
    /// Records without a tag get an empty EPC, index 0 and a tag count of 0.
    /// </summary>
    private void Record(GateMessage m, string outcome, string reason, GateTag? tag = null, int tagCount = 0, bool inWhitelist = false) =>
        _diag.Record(new GateReadRecord
        {
            Epc = tag?.Epc ?? string.Empty,
            AntennaPort = tag?.Antenna,
            Rssi = tag?.Rssi,
            TagCount = tagCount,
            IndexInMessage = tag?.Index ?? 0,
            Outcome = outcome,
            Reason = reason,
            MsgType = m.MsgType,
            InWhitelist = inWhitelist,
            RawHex = m.RawHex(),
        });

    // ──────────────────────────── whitelist ────────────────────────────

    private async Task WhitelistLoopAsync(CancellationToken ct)
    {
        // Refresh period in minutes, at least 1. The first load runs at once; after a failure the
        // next try waits a full period.
        var period = TimeSpan.FromMinutes(Math.Max(1, _opt.WhitelistRefreshMinutes));
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RefreshWhitelistAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // A failed load leaves the previous set and _whitelistLoaded unchanged.
                _logger.LogError("Tải whitelist thất bại: {Error}", ex.Message);
            }
            await Task.Delay(period, ct);
        }
    }

    /// <summary>
    /// Signs in again on every call and uses the fresh token for both GETs. Codes are trimmed and
    /// upper-cased, blanks are dropped and duplicates collapse. Any failure throws to the caller
    /// before the set is touched.
    /// </summary>
    public async Task RefreshWhitelistAsync(CancellationToken ct)
    {
        var login = await _galmevel.LoginAsync(_opt.Email, _opt.Password, ct);
        var branches = await _galmevel.GetBranchesAsync(login.AccessToken, ct);
        var codes = await _galmevel.GetChipCodesAsync(login.AccessToken, _opt.BranchId, ct);
        var set = codes.Select(Normalize).Where(c => c.Length > 0).ToHashSet();
        lock (_wlSync)
        {
            // Swapping in the new set discards realtime changes made since the last load; the
            // backend's list wins.
            _whitelist = set;
            _whitelistLoaded = true;
            // The name stays empty when the configured BranchId is not among the returned
            // branches.
            _branchName = branches.FirstOrDefault(b =>
                string.Equals(b.Id, _opt.BranchId, StringComparison.OrdinalIgnoreCase))?.Name ?? string.Empty;
        }
        // Stored after the swap, so the realtime loop only starts once a whitelist is loaded.
        _accessToken = login.AccessToken;
        _logger.LogInformation("Whitelist: {Count} mã chip của chi nhánh {BranchId} ({BranchName})",
            set.Count, _opt.BranchId, _branchName);
    }

    public bool WhitelistContains(string code)
    {
        // Both sides are normalized, so " e2801170" matches a stored "E2801170".
        lock (_wlSync) return _whitelist.Contains(Normalize(code));
    }

    public WhitelistQueryResult QueryWhitelist(string? query, int take)
    {
        // An empty or null query matches every code, since every string contains "". Total counts
        // the whole set, Matched counts the filtered codes, and Returned is at most take (zero or
        // less returns none).
        string q = Normalize(query ?? string.Empty);
        int total;
        List<string> matched;
        lock (_wlSync)
        {
            total = _whitelist.Count;
            matched = _whitelist.Where(c => c.Contains(q, StringComparison.Ordinal)).Order(StringComparer.Ordinal).ToList();
        }
        var items = matched.Take(take).ToList();
        return new WhitelistQueryResult { Total = total, Matched = matched.Count, Returned = items.Count, Items = items };
    }

    /// <summary>Các mã whitelist gần EPC nhất: ít ký tự khác nhất (Levenshtein), rồi trùng phần đầu dài nhất.</summary>
    public List<WhitelistNearest> FindNearest(string epc, int take)
    {
        string target = Normalize(epc);
        string[] codes;
        // The set is copied under the lock and scored outside it, so realtime updates are not
        // blocked during the ranking.
        lock (_wlSync) codes = _whitelist.ToArray();
        // Example: for target "ABCD", "ABCE" and "XBCD" are both distance 1, but "ABCE" shares a
        // 3-character prefix against 0, so it ranks first; ordinal code order breaks remaining
        // ties.
        return codes
            .Select(c => new WhitelistNearest { Code = c, Distance = EditDistance(target, c), CommonPrefix = CommonPrefix(target, c) })
            .OrderBy(n => n.Distance).ThenByDescending(n => n.CommonPrefix).ThenBy(n => n.Code, StringComparer.Ordinal)
            .Take(take)
            .ToList();
    }

    private static string Normalize(string code) => code.Trim().ToUpperInvariant();

    /// <summary>
    /// Levenshtein distance using one row. row[j] holds the previous row's value until it is
    /// overwritten, and diag carries the previous row's j-1 value. Trace for "AB" against "AC":
    /// after 'A' the row is [1,0,1], after 'B' it is [2,1,1], giving 1.
    /// </summary>
    private static int EditDistance(string a, string b)
    {
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++)
        {
            int diag = row[0];
            row[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int up = row[j];
                row[j] = Math.Min(Math.Min(up, row[j - 1]) + 1, diag + (a[i - 1] == b[j - 1] ? 0 : 1));
                diag = up;
            }
        }
        return row[b.Length];
    }

    /// <summary>
    /// Number of leading characters the two strings share; 0 when either is empty.
    /// </summary>
    private static int CommonPrefix(string a, string b)
    {
        int n = 0;
        while (n < a.Length && n < b.Length && a[n] == b[n]) n++;
        return n;
    }

    // ──────────────────────────── realtime ────────────────────────────

    private async Task RealtimeLoopAsync(CancellationToken ct)
    {
        // With realtime disabled this loop ends at once, and the other two keep running.
        if (!_opt.RealtimeEnabled) return;
        await using var conn = new HubConnectionBuilder()
            .WithUrl(_opt.RealtimeUrl, o => o.AccessTokenProvider = () => Task.FromResult<string?>(_accessToken))
            .Build();
        // Handlers are registered before the first StartAsync, so no push after joining is missed.
        conn.On<ChipsAddedMessage>("ChipsAdded", m => ApplyChips(m.BranchId, m.ChipCodes, add: true));
        conn.On<ChipsDeletedMessage>("ChipsDeleted", m => ApplyChips(m.BranchId, m.ChipCodes, add: false));
        // A null exception means the connection closed without error. The loop below reconnects;
        // the builder sets up no automatic reconnect.
        conn.Closed += ex =>
        {
            _realtimeConnected = _realtimeJoined = false;
            _realtimeLastError = ex?.Message ?? "Realtime đã đóng kết nối";
            _logger.LogWarning("Realtime: mất kết nối: {Error}", _realtimeLastError);
            return Task.CompletedTask;
        };
        while (!ct.IsCancellationRequested)
        {
            // Chỉ nối khi đã đăng nhập (có token); mất kết nối thì thử lại sau RetryDelay.
            if (conn.State == HubConnectionState.Disconnected && _accessToken.Length > 0)
            {
                try
                {
                    await conn.StartAsync(ct);
                    _realtimeConnected = true;
                    // If joining fails (for example, the hub refuses the branch), the catch stops
                    // the started connection so the next pass retries from Disconnected.
                    await conn.InvokeAsync("JoinBranch", _opt.BranchId, ct);
                    _realtimeJoined = true;
                    _realtimeLastError = null;
                    _logger.LogInformation("Realtime: đã kết nối, vào nhóm chi nhánh {BranchId}", _opt.BranchId);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    if (conn.State != HubConnectionState.Disconnected) await conn.StopAsync(ct);
                    // Only a changed error is logged, so a backend that stays down does not log
                    // the same warning every RetryDelay.
                    if (ex.Message != _realtimeLastError)
                        _logger.LogWarning("Realtime: không kết nối được {Url}: {Error}", _opt.RealtimeUrl, ex.Message);
                    _realtimeConnected = _realtimeJoined = false;
                    _realtimeLastError = ex.Message;
                }
            }
            await Task.Delay(RetryDelay, ct);
        }
    }

    /// <summary>
    /// Runs on the SignalR callback thread, hence the lock. Messages for other branches are
    /// ignored, with case-insensitive comparison. Adding a code already present, or removing one
    /// that is absent, changes nothing. The logged count is of the raw input, blanks and repeats
    /// included.
    /// </summary>
    private void ApplyChips(string branchId, List<string> codes, bool add)
    {
        if (!string.Equals(branchId, _opt.BranchId, StringComparison.OrdinalIgnoreCase)) return;
        lock (_wlSync)
        {
            foreach (var code in codes.Select(Normalize).Where(c => c.Length > 0))
            {
                if (add) _whitelist.Add(code);
                else _whitelist.Remove(code);
            }
        }
        _realtimeLastEventAt = DateTime.UtcNow;
        _logger.LogInformation("Realtime: {Action} {Count} mã chip", add ? "thêm" : "xoá", codes.Count);
    }

    // ──────────────────────────── API of the controller ────────────────────────────

    public GateStatus GetStatus()
    {
        // Fills in the status object from IGateService with worker, whitelist and realtime fields.
        // IsScanning is true only while connected and not paused.
        var s = _gate.Status;
        s.IsScanning = s.IsConnected && !_paused;
        s.WorkerRunning = _running;
        s.BranchId = _opt.BranchId;
        lock (_wlSync)
        {
            s.WhitelistLoaded = _whitelistLoaded;
            s.WhitelistCount = _whitelist.Count;
            s.BranchName = _branchName;
        }
        s.RealtimeEnabled = _opt.RealtimeEnabled;
        s.RealtimeConnected = _realtimeConnected;
        s.RealtimeJoined = _realtimeJoined;
        s.RealtimeLastEventAt = _realtimeLastEventAt;
        s.RealtimeLastError = _realtimeLastError;
        return s;
    }

    /// <summary>
    /// Only sets the flag; the connection stays open and the loop stops polling on its next pass.
    /// </summary>
    public void Pause()
    {
        _paused = true;
        _logger.LogInformation("Gate: tạm dừng quét");
    }

    public void Resume()
    {
        _paused = false;
        _logger.LogInformation("Gate: quét tiếp");
    }

    /// <summary>
    /// Handled on the next gate-loop pass. If the reader is already disconnected, that pass simply
    /// connects.
    /// </summary>
    public void ForceReconnect() => _reconnect = true;

    public GateRuntimeStats GetRuntimeStats()
    {
        // Taken under the correlator lock, so the pending and tracked counts and the fallback
        // state come from one consistent moment.
        lock (_correlator)
        {
            return new GateRuntimeStats
            {
                TagReads = Interlocked.Read(ref _tagReads),
                PresenceEvents = Interlocked.Read(ref _presenceEvents),
                Alarms = Interlocked.Read(ref _alarms),
                LastPresenceAt = _lastPresenceAt,
                PendingTags = _correlator.PendingCount,
                TrackedTags = _correlator.TrackedTagCount,
                CorrelationEnabled = _corr.Enabled,
                RequireIr = _corr.RequireIr,
                WindowMs = _corr.WindowMs,
                CooldownMs = _corr.CooldownMs,
                PresenceFallbackActive = PresenceFallbackActive,
                AlarmPattern = CurrentAlarmAction.Describe(),
            };
        }
    }

    /// <summary>
    /// These run IGateService calls on the thread pool, alongside the gate loop's own polling. A
    /// null config gives an empty GateDeviceConfig and a null power reading gives an empty array.
    /// </summary>
    public Task<GateDeviceConfig> GetDeviceConfigAsync() =>
        Task.Run(() => _gate.GetDeviceConfig() ?? new GateDeviceConfig());

    public Task<bool> SetRssiPhaseModeLiveAsync(byte mode) => Task.Run(() => _gate.SetRssiPhase(mode));

    public Task<bool> SetAntennaMaskLiveAsync(byte mask) => Task.Run(() => _gate.SetAntennaMask(mask));

    public Task<bool> SetAntennaPowerLiveAsync(byte[] power) => Task.Run(() => _gate.SetPowerPerAntenna(power));

    public Task<Dictionary<string, int>> GetAntennaReturnLossAsync() => Task.Run(_gate.GetAntennaReturnLoss);

    public Task<byte[]> GetPowerAsync() => Task.Run(() => _gate.GetPower() ?? []);

    public Task<bool> SetPowerAsync(byte power) => Task.Run(() => _gate.SetPower(power));

    public Task<GateConfigSnapshot> GetConfigSnapshotAsync() => Task.Run(_gate.GetConfigSnapshot);

    /// <summary>
    /// Also replaces LastConfigApply, as a reconnect does.
    /// </summary>
    public Task<GateConfigApplyResult> ApplyDeviceConfigAsync() =>
        Task.Run(() => LastConfigApply = _gate.ApplyProfile(_device));

    public async Task<GateAlarmTestResult> TestAlarmAsync(GateAlarmAction? custom)
    {
        // Throws while disconnected. Otherwise it fires the given action, or the configured one
        // when custom is null.
        if (!_gate.Status.IsConnected)
            throw new InvalidOperationException("Gate not connected");
        return await Task.Run(() => GateAlarmOutputs.Fire(_gate, custom ?? CurrentAlarmAction));
    }
}
