/*
 * Describes gate hardware settings: nullable register values, plus alarm patterns for alarms and
 * for people entering or leaving. GateAlarmAction turns a pattern into a 16-byte image, either as
 * configured or with relay times zeroed for the device register. It also computes the buzzer
 * length and a readable Vietnamese summary.
 */
namespace ZalleRen.Models;

public sealed class GateDeviceProfile
{
    /// <summary>
    /// Configuration key. The colon makes Device a child of Gate in .NET configuration paths.
    /// </summary>
    public const string SectionName = "Gate:Device";

    /// <summary>
    /// The byte? fields are register values. Null leaves the register as the device has it
    /// (GateService.ApplyProfile skips it).
    /// </summary>
    public byte? WorkMode { get; set; }
    public byte? EventEnable { get; set; }
    public byte? MessageEnable { get; set; }
    public byte? MsgAutoUpload { get; set; }
    public byte? MsgAck { get; set; }
    public byte? PersonDirection { get; set; }
    public byte? IrTriggerEnable { get; set; }
    /// <summary>
    /// The unit is 100 ms, so 5 means 500 ms.
    /// </summary>
    public byte? IrTriggerDelay100Ms { get; set; }
    public byte? TagFilterSeconds { get; set; }
    public byte? InventoryType { get; set; }
    public byte? QValue { get; set; }
    public byte? Session { get; set; }
    public int[]? PowerPerAntenna { get; set; }
    public byte? AntennaMask { get; set; }
    public byte? RssiPhaseMode { get; set; }
    public byte? RangeControl { get; set; }
    public GateAlarmAction? AlarmAction { get; set; }
    public GateAlarmAction? PersonEnterAction { get; set; }
    public GateAlarmAction? PersonLeaveAction { get; set; }
    public bool ApplyOnConnect { get; set; } = true;
    public bool VerifyReadBack { get; set; } = true;
    public int ReadBackDelayMs { get; set; } = 40;
}

public sealed class GateAlarmAction
{
    /// <summary>
    /// Upper bound for BuzzerVolume. ToBytes and Describe clamp to it, so a configured 25 is sent
    /// and shown as 10.
    /// </summary>
    public const byte MaxVolume = 10;

    public byte Relay1Time { get; set; }
    public byte Relay2Time { get; set; }

    /// <summary>
    /// Sets every field to zero, overriding the nonzero defaults below. HasBuzzer and HasLed are
    /// then false and no relay time is set.
    /// </summary>
    public static GateAlarmAction Silent() => new()
    {
        BuzzerOnTime = 0,
        BuzzerOffTime = 0,
        BuzzerCount = 0,
        BuzzerVolume = 0,
        LedEnable = 0,
        LedOnTime = 0,
        LedOffTime = 0,
        LedCount = 0,
        Relay1Time = 0,
        Relay2Time = 0,
        OnboardBeepTime = 0,
    };

    /// <summary>
    /// The byte order is buzzer on, off, count, volume; LED enable, on, off, count; relay 1, relay
    /// 2, onboard beep; then five zeros, 16 bytes in all. ToDeviceRegisterBytes relies on the
    /// relays sitting at indexes 8 and 9.
    /// </summary>
    public byte[] ToBytes() => new byte[]
    {
        BuzzerOnTime, BuzzerOffTime, BuzzerCount, Math.Min(BuzzerVolume, MaxVolume),
        LedEnable, LedOnTime, LedOffTime, LedCount,
        Relay1Time, Relay2Time, OnboardBeepTime,
        0, 0, 0, 0, 0,
    };

    /// <summary>Bản ghi vào thanh ghi thiết bị: rơ-le không do thiết bị tự đóng.</summary>
    public byte[] ToDeviceRegisterBytes()
    {
        var bytes = ToBytes();
        bytes[8] = 0;
        bytes[9] = 0;
        return bytes;
    }

    public bool HasBuzzer => BuzzerCount > 0 && BuzzerOnTime > 0 && BuzzerVolume > 0;

    public bool HasLed => LedEnable != 0 && LedCount > 0 && LedOnTime > 0;

    /// <summary>
    /// Buzzer times are in 10 ms units. With the defaults, 2 × (120 + 10) × 10 = 2600 ms.
    /// </summary>
    public int BuzzerDurationMs => HasBuzzer
        ? BuzzerCount * (BuzzerOnTime + BuzzerOffTime) * 10
        : 0;

    /// <summary>
    /// Every property is a byte, so the memberwise copy is fully independent of the source.
    /// </summary>
    public GateAlarmAction Clone() => (GateAlarmAction)MemberwiseClone();

    public string Describe()
    {
        var buzzer = HasBuzzer
            ? $"còi {BuzzerCount} tiếng × {BuzzerOnTime * 10}ms kêu / {BuzzerOffTime * 10}ms nghỉ, âm lượng {Math.Min(BuzzerVolume, MaxVolume)}/{MaxVolume} (≈{BuzzerDurationMs}ms)"
            : "còi TẮT";
        var led = HasLed ? $"đèn 0x{LedEnable:X2} × {LedCount}" : "đèn tắt";
        // Relay times use 100 ms units, unlike the 10 ms buzzer times, so a Relay1Time of 5 reads
        // as 500ms.
        var relay1 = Relay1Time > 0 ? $"rơ-le 1 đóng {Relay1Time * 100}ms" : "rơ-le 1 không dùng";
        var relay2 = Relay2Time > 0 ? $"rơ-le 2 đóng {Relay2Time * 100}ms" : "rơ-le 2 không dùng";
        return $"{buzzer}; {led}; {relay1}; {relay2}";
    }

    public byte BuzzerOnTime { get; set; } = 120;
    public byte BuzzerOffTime { get; set; } = 10;
    public byte BuzzerCount { get; set; } = 2;
    public byte BuzzerVolume { get; set; } = 10;
    public byte LedEnable { get; set; } = 10;
    public byte LedOnTime { get; set; } = 2;
    public byte LedOffTime { get; set; } = 2;
    public byte LedCount { get; set; } = 3;
    public byte OnboardBeepTime { get; set; } = 1;
}
