using ZalleRen.Models;

namespace ZalleRen.Services;

/// <summary>
/// Quyết định báo động của một lần đọc chip — đủ thông tin để log và chẩn đoán.
/// </summary>
public readonly record struct AlarmDecision(
    string Epc,
    AlarmOutcome Outcome,
    string Reason,
    long LatencyMs)
{
    public bool ShouldAlarm => Outcome == AlarmOutcome.Alarm;
}

/// <summary>
/// Tương quan "người đi qua" với "chip whitelist vừa được đọc".
///
/// Cơ chế:
///   - Khi có sự kiện người thì ghi nhận "có người lúc nào".
///   - Khi đọc được chip whitelist ở lượt mới: nếu có người trong cửa sổ → báo động;
///     nếu chưa có người → chờ, người đến trong cửa sổ → báo động, hết cửa sổ → bỏ qua.
///   - Đọc lại trong DedupTtlMs vẫn là cùng một lượt.
///   - Đã báo động EPC này trong cooldown thì không báo động lại dù gate đọc nhiều lần.
///
/// Lớp này không biết thiết bị, socket hay phần cứng — có thể test tất định
/// bằng cách truyền <see cref="Func{T}"/> thay đồng hồ (ms đơn điệu).
/// </summary>
public sealed class PresenceCorrelator
{
    private readonly GateCorrelationOptions _opt;
    private readonly Func<long> _clockMs;
    private readonly int _maxTracked;
    private readonly Dictionary<string, TagState> _tags =
        new(StringComparer.OrdinalIgnoreCase);

    public PresenceCorrelator(GateCorrelationOptions options, Func<long>? clockMs = null)
    {
        _opt = options;
        // Environment.TickCount64 is monotonic, so wall-clock changes do not shift windows or
        // cooldowns.
        _clockMs = clockMs ?? (() => Environment.TickCount64);
        // The limit is kept within 256..200000 whatever the setting. Prune starts at half of it
        // and Evict at all of it.
        _maxTracked = Math.Clamp(options.MaxTrackedTags, 256, 200_000);
    }

    /// <summary>Thời điểm (ms đơn điệu) gần nhất nhìn thấy người qua cửa; null nếu chưa.</summary>
    public long? LastPresenceMs => _lastPresenceMs;
    /// <summary>Số EPC đang được theo dõi (debug/tình trạng bộ nhớ).</summary>
    public int TrackedTagCount => _tags.Count;
    /// <summary>Số EPC vừa đọc được trong cửa sổ và đang chờ người.</summary>
    public int PendingCount
    {
        get
        {
            // The clock is read at access time, so the count can fall with no call while tags pass
            // their window.
            var now = _clockMs();
            var n = 0;
            foreach (var t in _tags.Values)
            {
                // The window includes its end: elapsed == WindowMs still counts, the same as
                // OnPresence. Sweep expires only when elapsed > WindowMs.
                if (t.Pending && now - t.ArmedAtMs <= _opt.WindowMs) n++;
            }
            return n;
        }
    }

    private long? _lastPresenceMs;

    /// <summary>
    /// Gọi cho MỖI lần đọc chip. <paramref name="inWhitelist"/> = false thì
    /// trả luôn <see cref="AlarmOutcome.NotInWhitelist"/>.
    /// </summary>
    public AlarmDecision OnTagRead(string epc, bool inWhitelist)
        => OnTagRead(epc, inWhitelist, _clockMs());

    public AlarmDecision OnTagRead(string epc, bool inWhitelist, long nowMs)
    {
        if (string.IsNullOrWhiteSpace(epc))
            return new AlarmDecision(epc ?? string.Empty, AlarmOutcome.NotInWhitelist, "EPC rỗng", 0);
        if (!inWhitelist)
            return new AlarmDecision(epc, AlarmOutcome.NotInWhitelist, "Không có trong whitelist", 0);

        // Touch runs before the cooldown check so a tag read during cooldown still refreshes
        // TouchedAtMs and is not the first picked by Evict.
        var state = Touch(epc, nowMs, out var firstSight);

        // Cooldown: vừa báo động xong, gate có thể tiếp tục đọc chip —
        // không báo động lại.
        if (_opt.CooldownMs > 0 && nowMs < state.CooldownUntilMs)
        {
            var remain = state.CooldownUntilMs - nowMs;
            state.LastSeenMs = nowMs;
            return new AlarmDecision(epc, AlarmOutcome.Cooldown,
                $"Đã báo động gần đây — còn chờ {remain}ms (cooldown {_opt.CooldownMs}ms)", 0);
        }

        if (!_opt.Enabled || !_opt.RequireIr)
        {
            Fire(state, nowMs);
            var reason = _opt.Enabled ? "Correlation.RequireIr=false" : "Correlation.Enabled=false";
            return new AlarmDecision(epc, AlarmOutcome.Alarm,
                $"Chip whitelist ({reason} nên không cần sự kiện người)", 0);
        }

        // For a first sight LastSeenMs equals nowMs, so sinceLast is 0; firstSight keeps that from
        // counting as a duplicate.
        var sinceLast = nowMs - state.LastSeenMs;
        // A read closer than DedupTtlMs to the previous read is the same pass. Each read moves
        // LastSeenMs, so a tag kept in the field stays one pass for as long as reads keep coming.
        var isDup = !firstSight
                    && _opt.DedupTtlMs > 0
                    && sinceLast < _opt.DedupTtlMs;

        // Lượt mới: bắt đầu cửa sổ chờ người từ lần đọc này.
        if (!isDup)
        {
            state.ArmedAtMs = nowMs;
            state.Pending = true;
        }
        state.LastSeenMs = nowMs;

        // Người có trước, chip đọc được trong cửa sổ sau đó.
        if (!isDup && _lastPresenceMs is { } lp && nowMs - lp <= _opt.WindowMs)
        {
            var gap = nowMs - lp;
            Fire(state, nowMs);
            return new AlarmDecision(epc, AlarmOutcome.Alarm,
                $"Chip whitelist đọc được {gap}ms SAU khi có người (cửa sổ {_opt.WindowMs}ms)",
                -gap);
        }

        if (state.Pending)
        {
            // This can go negative once the window has passed and Sweep has not yet cleared
            // Pending.
            var remainWindow = _opt.WindowMs - (nowMs - state.ArmedAtMs);
            return new AlarmDecision(epc,
                !isDup ? AlarmOutcome.WaitingForPresence : AlarmOutcome.Duplicate,
                !isDup
                    ? $"Chip whitelist nhưng CHƯA có người — chờ tối đa {_opt.WindowMs}ms"
                    : $"Đọc lại sau {sinceLast}ms (dưới {_opt.DedupTtlMs}ms) — vẫn là lượt cũ, còn chờ người {remainWindow}ms",
                0);
        }

        // Reached only for a duplicate whose pass already fired or expired. The tag must leave the
        // field longer than DedupTtlMs to start a new pass.
        return new AlarmDecision(epc, AlarmOutcome.Duplicate,
            $"Chip vẫn nằm trong vùng đọc từ {nowMs - state.ArmedAtMs}ms trước " +
            "(cùng một lượt) — phải rời vùng đọc rồi quay lại mới tính là lượt đi qua mới", 0);
    }

    /// <summary>
    /// Gọi cho MỖI sự kiện người đi qua. Mọi chip whitelist đang chờ trong cửa sổ
    /// (và không trong cooldown) đều được báo động.
    /// </summary>
    public IReadOnlyList<AlarmDecision> OnPresence(PresenceSource source)
        => OnPresence(source, _clockMs());

    public IReadOnlyList<AlarmDecision> OnPresence(PresenceSource source, long nowMs)
    {
        // Presence is recorded even when nothing is pending, so a tag read later within WindowMs
        // still fires in OnTagRead.
        _lastPresenceMs = nowMs;
        List<AlarmDecision>? fired = null;

        foreach (var (epc, state) in _tags)
        {
            if (state.Pending)
            {
                var elapsed = nowMs - state.ArmedAtMs;
                // A pending tag past its window is skipped but left pending; only Sweep turns it
                // into ExpiredWithoutPresence.
                if (elapsed > _opt.WindowMs) continue;
                // A pending tag in cooldown stays pending, so a later presence inside the window
                // can still fire it.
                if (_opt.CooldownMs <= 0 || nowMs >= state.CooldownUntilMs)
                {
                    Fire(state, nowMs);
                    fired ??= new List<AlarmDecision>();
                    fired.Add(new AlarmDecision(epc, AlarmOutcome.Alarm,
                        $"Có người ({source}) {elapsed}ms SAU khi đọc chip whitelist (cửa sổ {_opt.WindowMs}ms)",
                        elapsed));
                }
            }
        }

        // Prune runs after the loop because removing entries while enumerating the dictionary
        // would throw.
        Prune(nowMs);
        return fired ?? (IReadOnlyList<AlarmDecision>)Array.Empty<AlarmDecision>();
    }

    /// <summary>
    /// Dọn các chip đã quá cửa sổ mà không có người (đọc nền/đọc ngang qua cửa).
    /// Tách riêng để có thể gọi định kỳ mà không cần đợi sự kiện người tiếp theo.
    /// </summary>
    public IReadOnlyList<AlarmDecision> Sweep() => Sweep(_clockMs());

    public IReadOnlyList<AlarmDecision> Sweep(long nowMs)
    {
        List<AlarmDecision>? expired = null;
        foreach (var (epc, state) in _tags)
        {
            // Pending is cleared here, so each expired pass is reported only once.
            if (state.Pending && nowMs - state.ArmedAtMs > _opt.WindowMs)
            {
                state.Pending = false;
                expired ??= new List<AlarmDecision>();
                expired.Add(new AlarmDecision(epc, AlarmOutcome.ExpiredWithoutPresence,
                    $"Hết {_opt.WindowMs}ms mà không có người đi qua → KHÔNG báo động",
                    nowMs - state.ArmedAtMs));
            }
        }
        Prune(nowMs);
        return expired ?? (IReadOnlyList<AlarmDecision>)Array.Empty<AlarmDecision>();
    }

    /// <summary>Ghi nhận một lần báo động từ nguồn khác cho EPC này (bắt đầu cooldown).</summary>
    public void NotifyExternalAlarm(string epc, long nowMs)
    {
        if (string.IsNullOrWhiteSpace(epc)) return;
        var state = Touch(epc, nowMs, out _);
        Fire(state, nowMs);
    }

    /// <summary>Reset hoàn toàn (đổi cổng truyền, hoặc test bị ô nhiễm giữa chừng).</summary>
    public void Reset()
    {
        _tags.Clear();
        _lastPresenceMs = null;
    }

    // -------------------- helpers --------------------

    private void Fire(TagState state, long nowMs)
    {
        state.Pending = false;
        state.LastSeenMs = nowMs;
        // A value of 0 means no cooldown. nowMs < 0 is then false for any non-negative clock.
        state.CooldownUntilMs = _opt.CooldownMs > 0 ? nowMs + _opt.CooldownMs : 0;
    }

    private TagState Touch(string epc, long nowMs, out bool firstSight)
    {
        if (_tags.TryGetValue(epc, out var existing))
        {
            firstSight = false;
            existing.TouchedAtMs = nowMs;
            return existing;
        }

        firstSight = true;
        // The cap is checked only when inserting a new EPC; existing entries are never evicted on
        // a read.
        if (_tags.Count >= _maxTracked)
        {
            Evict(nowMs);
        }

        var fresh = new TagState { ArmedAtMs = nowMs, LastSeenMs = nowMs, TouchedAtMs = nowMs };
        _tags[epc] = fresh;
        return fresh;
    }

    private void Prune(long nowMs)
    {
        // Below half of the cap Prune does nothing, which keeps frequent presence events cheap on
        // small tables.
        if (_tags.Count < _maxTracked / 2)
            return;

        List<string>? drop = null;
        foreach (var (epc, v) in _tags)
        {
            // An entry is kept only while its window is open or its cooldown runs. Once dropped,
            // that EPC's next read is a first sight again.
            var pendingActive = v.Pending && (nowMs - v.ArmedAtMs) <= _opt.WindowMs;
            var inCooldown = _opt.CooldownMs > 0 && nowMs < v.CooldownUntilMs;
            if (!pendingActive && !inCooldown)
                (drop ??= new List<string>()).Add(epc);
        }

        if (drop is null)
            return;
        foreach (var epc in drop) _tags.Remove(epc);
    }

    /// <summary>Đầy bảng: dọn trước, nếu vẫn đầy thì bỏ các EPC lâu nhất không được chạm tới.</summary>
    private void Evict(long nowMs)
    {
        Prune(nowMs);
        // Prune alone may leave the table full when every entry is active. In that case the least
        // recently touched tenth is removed, at least one, even if still pending.
        if (_tags.Count < _maxTracked)
            return;

        var oldest = _tags
            .OrderBy(kv => kv.Value.TouchedAtMs)
            .Take(Math.Max(1, _maxTracked / 10))
            .Select(kv => kv.Key)
            .ToList();
        foreach (var epc in oldest) _tags.Remove(epc);
    }

    private sealed class TagState
    {
        /// <summary>
        /// These fields are mutable because the dictionary holds references that are updated in
        /// place without writing them back.
        /// </summary>
        public long ArmedAtMs;
        public long LastSeenMs;
        public bool Pending;
        public long CooldownUntilMs;
        public long TouchedAtMs;
    }
}
