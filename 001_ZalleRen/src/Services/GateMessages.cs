namespace ZalleRen.Services;

public sealed record GateMessage(int ReturnCode, byte PacketNo, byte MsgType, byte MsgLength, byte[] Buffer)
{
    public bool HasData => ReturnCode == 0 && MsgLength > 0;
    public bool IsInventory => GateMsgType.IsInventory(MsgType);
    public bool IsEas => GateMsgType.IsEas(MsgType);
    public bool IsTagBearing => IsInventory || IsEas;
    public bool IsPerson => MsgType == GateMsgType.Person;
    public bool IsIr => MsgType == GateMsgType.Ir;

    /// <summary>
    /// Empty when the frame is too short to hold the six time bytes.
    /// </summary>
    public string DeviceTimeHex =>
        MsgLength >= 6 ? Convert.ToHexString(Buffer, 0, 6) : string.Empty;

    // Parse every tag in a frame, including optional metadata. Layout:
    //   0..5 device time, 6 tag count (inventory) or status (EAS), 7 tag list
    //   Tag entry: length, code, then extra bytes depending on the message type:
    //     RSSI (1 byte)
    //     raw phase (deg = raw * 0.08789 % 180) and 24-bit frequency
    //     antenna id (antenna = XX + 1)
    public List<GateTag> TryParseAllTags()
    {
        var tags = new List<GateTag>();
        if (ReturnCode != 0 || MsgLength < 7 || !IsTagBearing) return tags;

        // Extra bytes that follow each tag code, depending on the message type.
        var extra = GateMsgType.TagExtraLength(MsgType);

        int count;
        if (IsInventory)
        {
            count = Buffer[6];
        }
        else
        {
            // EAS: byte 6 is a status code; 00 and 02 carry a single tag.
            var status = Buffer[6];
            // Only status 00 or 02 with bytes after the status byte yields one tag; every other
            // status yields an empty list.
            count = (status == 0 || status == 2) && MsgLength > 7 ? 1 : 0;
        }
        if (count <= 0) return tags;

        var pos = 7;
        for (var i = 0; i < count; i++)
        {
            if (pos >= MsgLength) break;
            var tagLen = Buffer[pos];
            pos += 1;
            // Stops at the first zero-length or truncated entry, so a short frame yields only the
            // tags fully inside MsgLength.
            if (tagLen <= 0 || pos + tagLen + extra > MsgLength) break;

            var code = new byte[tagLen];
            Array.Copy(Buffer, pos, code, 0, tagLen);
            pos += tagLen;

            int? rssi = null;
            int? antenna = null;
            double? phase = null;
            int? freq = null;

            if (extra >= 1)
            {
                rssi = Buffer[pos];
                pos += 1;
            }
            if (extra >= 8)
            {
                // Phase is the first two bytes of a four-byte field; the next two are skipped, so
                // pos advances by 4. Example: raw 0x0800 = 2048 gives 2048 * 0.08789 = 180.0,
                // which wraps to about 0.
                var rawPhase = (Buffer[pos] << 8) + Buffer[pos + 1];
                pos += 4;
                phase = rawPhase * 0.08789 % 180.0;
                // Big-endian 24-bit value, e.g. 0x0D5A6C = 875116.
                freq = (Buffer[pos] << 16) + (Buffer[pos + 1] << 8) + Buffer[pos + 2];
                pos += 3;
            }
            if (extra >= 9)
            {
                // The wire value is zero-based, so byte 00 becomes antenna 1.
                antenna = Buffer[pos] + 1;
                pos += 1;
            }
            // Index is the tag's position within this frame.
            tags.Add(new GateTag(Convert.ToHexString(code), rssi, i, antenna, phase, freq));
        }
        return tags;
    }

    public string? TryParseEpc()
    {
        var tags = TryParseAllTags();
        return tags.Count > 0 ? tags[0].Epc : null;
    }
    public GateIrEvent? TryParseIr()
    {
        if (ReturnCode != 0 || !IsIr || MsgLength < 8) return null;
        return new GateIrEvent(Buffer[6], Buffer[7], DeviceTimeHex);
    }
    public GatePersonEvent? TryParsePerson()
    {
        if (ReturnCode != 0 || !IsPerson || MsgLength < 19) return null;
        // Byte 6 then three big-endian 32-bit counters at offsets 7, 11 and 15, so at least 19
        // bytes are needed.
        return new GatePersonEvent(Buffer[6], Be32(Buffer, 7), Be32(Buffer, 11), Be32(Buffer, 15), DeviceTimeHex);
    }

    /// <summary>
    /// Byte values of 0x80 and above in the first byte make the result negative.
    /// </summary>
    private static int Be32(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

    public string RawHex() => MsgLength > 0 ? Convert.ToHexString(Buffer, 0, MsgLength) : string.Empty;
}

// One tag decoded from an inventory or EAS frame.
public sealed record GateTag(
    string Epc,
    int? Rssi,
    int Index,
    int? Antenna = null,
    double? PhaseDeg = null,
    int? FreqKHz = null);
public sealed record GateIrEvent(int Channel, int Active, string DeviceTimeHex);
