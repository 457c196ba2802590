namespace ZalleRen.Models;

/// <summary>
/// Trạng thái đọc được sau khi ghi một thanh ghi.
/// </summary>
public enum ConfigWriteStatus
{
    /// <summary>Không đụng tới.</summary>
    Skipped,
    /// <summary>Đọc lại khớp sẵn từ đầu, không cần ghi.</summary>
    AlreadySet,
    /// <summary>Đã ghi và đọc lại khớp.</summary>
    Verified,
    /// <summary>Đã ghi nhưng đọc lại KHÔNG khớp.</summary>
    Mismatch,
    /// <summary>Lệnh ghi bị firmware trả lỗi.</summary>
    WriteFailed,
    /// <summary>Không đọc lại được thanh ghi.</summary>
    ReadBackFailed,
    /// <summary>Đã ghi OK nhưng chưa xác minh bằng đọc lại.</summary>
    WrittenUnverified,
}
