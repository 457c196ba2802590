/*
 * Defines the one-byte gateway message type codes, predicates that group the inventory and EAS
 * variants, the extra per-tag byte count for each RSSI variant, and readable names for logging. It
 * also declares a record for a parsed person-passage event, including the device time kept as hex
 * text.
 */
using System.Buffers.Binary;

namespace ZalleRen.Services;

/// <summary>
/// X1 / X2 网关消息标识。
/// </summary>
public static class GateMsgType
{
    public const byte None = 0x00;
    public const byte Inventory = 0x01;
    public const byte Eas = 0x02;
    public const byte Person = 0x03;          // X1 人员通过
    public const byte Ir = 0x04;              // X2 红外开关状态
    public const byte InventoryRssi = 0x05;
    public const byte EasRssi = 0x06;
    public const byte InventoryRssiPhase = 0x07;
    public const byte EasRssiPhase = 0x08;
    public const byte InventoryRssiPhaseAnt = 0x09;
    public const byte EasRssiPhaseAnt = 0x0A;

    /// <summary>
    /// Each family has four codes: plain, +RSSI, +RSSI+Phase and +RSSI+Phase+Ant. None, Person and
    /// Ir belong to neither family, so both predicates return false for them.
    /// </summary>
    public static bool IsInventory(byte t) => t == Inventory || t == InventoryRssi || t == InventoryRssiPhase || t == InventoryRssiPhaseAnt;
    public static bool IsEas(byte t) => t == Eas || t == EasRssi || t == EasRssiPhase || t == EasRssiPhaseAnt;

    /// <summary>带 RSSI 的类型 → 需要从电子标签条目里多取的额外字节数。</summary>
    public static int TagExtraLength(byte t) => t switch
    {
        InventoryRssi or EasRssi => 1,
        InventoryRssiPhase or EasRssiPhase => 8,
        InventoryRssiPhaseAnt or EasRssiPhaseAnt => 9,
        _ => 0,
    };

    /// <summary>
    /// Unlisted codes fall through to a text form rather than throwing; for example, 0x0B yields
    /// "Unknown(11)".
    /// </summary>
    public static string Name(byte t) => t switch
    {
        None => "None",
        Inventory => "Inventory",
        Eas => "EAS",
        Person => "Person",
        Ir => "IR",
        InventoryRssi => "Inventory+RSSI",
        EasRssi => "EAS+RSSI",
        InventoryRssiPhase => "Inventory+RSSI+Phase",
        EasRssiPhase => "EAS+RSSI+Phase",
        InventoryRssiPhaseAnt => "Inventory+RSSI+Phase+Ant",
        EasRssiPhaseAnt => "EAS+RSSI+Phase+Ant",
        _ => $"Unknown({t})",
    };
}

/// <summary>
/// X1「人员通过」事件数据的解析结果。
/// </summary>
public sealed record GatePersonEvent(int Direction, int Positive, int Reverse, int Online, string DeviceTimeHex);
