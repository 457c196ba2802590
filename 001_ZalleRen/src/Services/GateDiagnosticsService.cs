using Microsoft.Extensions.Options;
using ZalleRen.Models;

namespace ZalleRen.Services;

/// <summary>
/// Bộ đệm vòng các lần đọc chip / sự kiện người cho tab "Lịch sử đọc" của bảng điều khiển.
/// Seq tăng dần trong một tiến trình; Epoch đổi khi service khởi động lại.
/// </summary>
public sealed class GateDiagnosticsService
{
    private readonly object _sync = new();
    private readonly Queue<GateReadRecord> _records = new();
    private readonly int _bufferSize;
    private readonly long _epoch = DateTime.UtcNow.Ticks;
    private long _seq;
    private long _total;

    public GateDiagnosticsService(IOptions<GateOptions> options)
    {
        Enabled = options.Value.Diagnostics;
        _bufferSize = Math.Max(1, options.Value.DiagnosticsBufferSize);
    }

    public bool Enabled { get; set; }

    public void Record(GateReadRecord record)
    {
        if (!Enabled) return;
        lock (_sync)
        {
            record.Seq = ++_seq;
            record.Timestamp = DateTime.UtcNow;
            _records.Enqueue(record);
            _total++;
            while (_records.Count > _bufferSize) _records.Dequeue();
        }
    }

    /// <summary>Các bản ghi có Seq &gt; since (tối đa max, cũ trước), kèm tốc độ đọc 5 giây gần nhất.</summary>
    public GateDiagnosticsResult GetSince(long since, int max, DateTime now)
    {
        lock (_sync)
        {
            return new GateDiagnosticsResult
            {
                Enabled = Enabled,
                Epoch = _epoch,
                LastSeq = _seq,
                ReadsPerSecond = _records.Count(r => now - r.Timestamp <= TimeSpan.FromSeconds(5)) / 5.0,
                TotalReads = _total,
                BufferSize = _bufferSize,
                Records = _records.Where(r => r.Seq > since).Take(max).ToList(),
            };
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _records.Clear();
            _total = 0;
        }
    }
}
