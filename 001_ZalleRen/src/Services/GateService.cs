using ZalleRen.Models;
using ZalleRen.Native;

namespace ZalleRen.Services;

/// <summary>
/// Wraps the vendor gate reader's native library behind a stable managed API.
///
/// Threading: all methods serialise on a single lock; the reader loop, config reads and
/// LED flashes all share one connection.
/// </summary>
public sealed class GateService : IGateService, IDisposable
{
    private const int MessageBufferSize = 256;

    private const int InvalidHandleCode = 0x37;

    private static readonly TimeSpan ConnectErrorLogInterval = TimeSpan.FromMinutes(1);

    private readonly ILogger<GateService> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);

    private int _handle = -1;
    private byte _comAddr;
    private string _version = string.Empty;
    private string _devSn = string.Empty;
    private byte _productCode;
    private bool _connected;
    private byte _power;
    private readonly byte[] _pollBuffer = new byte[MessageBufferSize];

    // Dedup for the connect-failure log: the caller retries repeatedly.
    private int _lastConnectError = int.MinValue;
    private DateTime _lastConnectErrorLoggedAt = DateTime.MinValue;
    private int _suppressedConnectErrors;

    public GateService(ILogger<GateService> logger)
    {
        _logger = logger;
    }

    public GateStatus Status => new()
    {
        IsConnected = _connected,
        ProductCode = _productCode,
        Version = _version,
        DevSn = _devSn,
        Power = _power
    };

    public bool Connect(string ip, int port, byte comAddr)
    {
        _lock.Wait();
        try
        {
            // A repeated call while already connected returns true without checking whether ip,
            // port or comAddr have changed.
            if (_connected) return true;

            _comAddr = comAddr;
            int handle = 0;
            // _comAddr is passed by ref, so the device can replace the requested address; the
            // value it reports is the one kept and logged.
            int ret = GateNativeMethods.OpenNetPort(port, ip, ref _comAddr, ref handle);
            if (ret != 0)
            {
                // OpenNetPort can write a handle through the out-parameter even when the call fails;
                // releasing it avoids leaking one handle per retry.
                if (handle > 0)
                {
                    try { GateNativeMethods.CloseNetPort(handle); }
                    catch (Exception closeEx)
                    {
                        _logger.LogDebug(closeEx, "Đóng handle sau OpenNetPort lỗi thất bại");
                    }
                }
                LogConnectFailure(ip, port, ret);
                return false;
            }
            _handle = handle;

            byte productCode = 0;
            byte[] version = new byte[2];
            byte[] devSn = new byte[4];
            // A connection only counts as established once the controller info is readable; if
            // that fails, the open handle is closed so no half-open state remains.
            ret = GateNativeMethods.GetControllerInfo(ref _comAddr, ref productCode, version, devSn, _handle);
            if (ret != 0)
            {
                _logger.LogError("Gate GetControllerInfo failed: 0x{Code:X2}", ret);
                GateNativeMethods.CloseNetPort(_handle);
                _handle = -1;
                return false;
            }

            _productCode = productCode;
            // Two version bytes are shown zero-padded, so bytes 1 and 5 display as "01.05".
            _version = $"{version[0]:D2}.{version[1]:D2}";
            _devSn = Convert.ToHexString(devSn);
            _connected = true;

            _logger.LogInformation("Gate connected {Ip}:{Port} addr=0x{Addr:X2} product={Product} v{Ver} sn={Sn}",
                ip, port, _comAddr, _productCode, _version, _devSn);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gate connect error");
            return false;
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Disconnect()
    {
        _lock.Wait();
        try
        {
            if (!_connected) return;
            GateNativeMethods.CloseNetPort(_handle);
            _handle = -1;
            _connected = false;
            _logger.LogInformation("Gate disconnected");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>One pull cycle. Returns an InvalidHandle message when the channel is closed so callers
    /// can treat both failure paths the same way.</summary>
    public GateMessage Poll()
    {
        _lock.Wait();
        try
        {
            if (!_connected)
                return new GateMessage(InvalidHandleCode, 0, 0, 0, []);

            // Unlike PollBatch, Poll allocates a fresh buffer per call, because the buffer itself
            // is handed to the returned message.
            byte[] buffer = new byte[MessageBufferSize];
            byte len = 0;
            byte packetNo = 0, msgType = 0;
            int ret = GateNativeMethods.GetChannelMessage(_comAddr, ref packetNo, buffer, ref len, ref msgType, _handle);
            return new GateMessage(ret, packetNo, msgType, len, buffer);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Reads everything queued on the reader in ONE call and splits it into messages.
    ///
    /// Returns an empty list on both "no data" and channel errors; the caller polls
    /// continuously so a transient error self-recovers on the next pass.
    /// </summary>
    public IReadOnlyList<GateMessage> PollBatch(out int returnCode)
    {
        _lock.Wait();
        try
        {
            if (!_connected)
            {
                returnCode = InvalidHandleCode;
                return Array.Empty<GateMessage>();
            }

            byte total = 0;
            byte frames = 0;
            byte packetNo = 0;
            // _pollBuffer is reused across calls, which is only sound because every access to it
            // happens under _lock; each returned message gets its own copied data array.
            returnCode = GateNativeMethods.GetChannelAdvMessage(_comAddr, ref packetNo, ref frames, _pollBuffer, ref total, _handle);

            if (returnCode != 0 || total == 0 || frames == 0)
                return Array.Empty<GateMessage>();

            // frames is the count the reader reports. The loop stops early when the buffer runs
            // out, so the list can hold fewer messages than frames.
            var messages = new List<GateMessage>(frames);
            int offset = 0;
            for (int i = 0; i < frames; i++)
            {
                if (offset >= total) break;
                // Each sub-entry is laid out as [length][type][payload…], and length counts the type
                // byte. For example, bytes 05 01 AA BB CC DD give message type 1 with a 4-byte
                // payload.
                int entryLen = _pollBuffer[offset];
                // Sub-entry length counts the type byte plus the payload. Anything
                // inconsistent means the stream and frame count disagree — stop rather than misparse.
                if (entryLen < 1 || offset + 1 + entryLen > total) break;

                offset++;                 // skip the length byte
                byte msgType = _pollBuffer[offset];
                offset++;                 // skip the type byte
                int dataLen = entryLen - 1; // payload bytes after the type byte
                // An entryLen of 1 gives a message with an empty payload; the Max guard keeps the
                // array size non-negative.
                var data = new byte[Math.Max(dataLen, 0)];
                if (dataLen > 0) Array.Copy(_pollBuffer, offset, data, 0, dataLen);
                offset += dataLen;

                messages.Add(new GateMessage(0, packetNo, msgType, (byte)dataLen, data));
            }
            return messages;
        }
        finally
        {
            _lock.Release();
        }
    }

    // ──────────────────────────── actuators ────────────────────────────

    public void Acknowledge()
    {
        _lock.Wait();
        try
        {
            if (_connected) GateNativeMethods.Acknowledge(_comAddr, _handle);
        }
        finally
        {
            _lock.Release();
        }
    }

    public bool ClearBuffer()
    {
        _lock.Wait();
        try
        {
            return _connected && GateNativeMethods.ClearBuffer(_comAddr, _handle) == 0;
        }
        finally
        {
            _lock.Release();
        }
    }

    public bool Buzzer(byte onTime, byte offTime, byte count, byte volume)
    {
        // Volume is capped at 10, the top of the 0–10 scale that Decode shows as VOLUME=n/10.
        if (volume > GateAlarmAction.MaxVolume) volume = GateAlarmAction.MaxVolume;
        return Actuate($"còi on={onTime}×10ms off={offTime}×10ms count={count} vol={volume}",
            () => GateNativeMethods.SetBuzzer(_comAddr, onTime, offTime, count, volume, _handle));
    }

    public bool FlashLed(byte onTime, byte offTime, byte count, byte color)
    {
        return Actuate($"đèn on={onTime} off={offTime} count={count} color=0x{color:X2}",
            () => GateNativeMethods.SetLED(_comAddr, onTime, offTime, count, color, _handle));
    }

    public bool SetRelay(byte relay, bool active, byte time100Ms)
    {
        // Only relays 0 and 1 are supported.
        if (relay > 1) return false;
        // Activating with time 0 is refused rather than given another meaning.
        if (active && time100Ms == 0) return false;
        return Actuate($"rơ-le {relay + 1} {(active ? "đóng" : "nhả")} {time100Ms}×100ms",
            () => GateNativeMethods.SetRelay(_comAddr, relay, active ? (byte)1 : (byte)0, time100Ms, _handle));
    }

    /// <summary>
    /// Shared body for the three actuator commands: lock + liveness check, retry on "channel busy"
    /// (0x30), and log any non-zero vendor result so a silent NACK is diagnosable.
    /// </summary>
    private bool Actuate(string what, Func<int> call)
    {
        _lock.Wait();
        try
        {
            if (!_connected)
            {
                _logger.LogWarning("Gate lệnh {What}: bỏ qua vì đã mất kết nối", what);
                return false;
            }
            int ret = RetryOnBusy(call);
            if (ret != 0)
                _logger.LogWarning("Gate lệnh {What}: thiết bị trả về 0x{Code:X2}", what, ret);
            return ret == 0;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Retries a device call briefly while it returns 0x30 (channel busy); any other code is final.
    /// </summary>
    private static int RetryOnBusy(Func<int> call, int attempts = 3, int delayMs = 60)
    {
        int ret = 0;
        // If attempts is 0 the call is never made and 0 is returned, which reads as success.
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            ret = call();
            // At the defaults this makes at most 3 calls and sleeps 60 ms after each busy reply,
            // about 180 ms in all. The sleep blocks while the caller holds _lock, so polling is
            // held up for that time too.
            if (ret != 0x30) return ret; // 0x30 = channel busy, anything else is final
            Thread.Sleep(delayMs);
        }
        return ret;
    }

    // ──────────────────────────── config ────────────────────────────

    /// <summary>Direct controller config read.</summary>
    public byte[] ReadConfig(byte cfgNo)
    {
        _lock.Wait();
        try { return ReadConfigLocked(cfgNo); }
        finally { _lock.Release(); }
    }

    /// <summary>Writes a controller config block.</summary>
    public int WriteConfig(byte cfgNo, byte[] data)
    {
        _lock.Wait();
        try { return WriteConfigLocked(cfgNo, data); }
        finally { _lock.Release(); }
    }

    /// <summary>Result of one register write attempt: skipped if the device already holds the value,
    /// verified if it reads back equal, and a failure if it does not.</summary>
    public ConfigRegisterResult WriteConfigVerified(byte cfgNo, string name, byte[] data, bool verify, int readBackDelayMs)
    {
        _lock.Wait();
        try { return WriteVerifiedLocked(cfgNo, name, data, verify, readBackDelayMs); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Pushes every configurable register from the profile into the reader and reports, per register,
    /// whether the value is live (read back) or was refused by the firmware.
    /// </summary>
    public GateConfigApplyResult ApplyProfile(GateDeviceProfile p)
    {
        string Dash(string kv) => string.IsNullOrEmpty(kv) ? "—" : kv; // em dash

        // Connected is sampled before the lock is taken, so a disconnect that lands in between
        // still leads to register calls on a closed handle; those reads and writes then report
        // failures.
        var result = new GateConfigApplyResult { Connected = _connected };
        if (!_connected) return result;

        _lock.Wait();
        try
        {
            bool verify = p.VerifyReadBack;
            int delay = Math.Clamp(p.ReadBackDelayMs, 0, 2000);

            void Register(byte cfgNo, string name, byte[]? data)
            {
                // A register the deployment did not declare is left untouched, so the device's own
                // setting stays in force.
                result.Registers.Add(data is null
                    ? new ConfigRegisterResult { Register = cfgNo, Name = name, Status = ConfigWriteStatus.Skipped,
                                                  Note = "Không khai báo trong cấu hình → giữ nguyên giá trị của thiết bị" }
                    : WriteVerifiedLocked(cfgNo, name, data, verify, delay));
            }

            // ---- Behaviour ----
            Register(2, "CFG2 Work mode", p.WorkMode is { } wm ? [wm] : null);

            Register(4, "CFG4 Event enable", p.EventEnable is { } ee ? [ee, 0, 0, 0] : null);

            Register(6, "CFG6 Alarm event action (gồm âm lượng còi)", p.AlarmAction?.ToDeviceRegisterBytes());

            Register(7, "CFG7 Message enable (bit1 = message hồng ngoại)", p.MessageEnable is { } me ? [me, 0, 0, 0] : null);
            if (p.MsgAutoUpload is not null || p.MsgAck is not null)
            {
                // Read-modify-write of CFG8: a value the profile omits is taken from the device.
                // If the read fails, the defaults are upload 0 and ack 1, which matches the
                // pull-mode pair written by TryEnablePullMode.
                byte[] cur = ReadConfigLocked(8);
                byte upload = p.MsgAutoUpload ?? (cur.Length >= 1 ? cur[0] : (byte)0);
                byte ack = p.MsgAck ?? (cur.Length >= 2 ? cur[1] : (byte)1);
                Register(8, "CFG8 Message transmission (auto-upload / ACK)", [upload, ack]);
            }
            else
            {
                Register(8, "CFG8 Message transmission (auto-upload / ACK)", null);
            }

            Register(9, "CFG9 Person direction", p.PersonDirection is { } pd ? [pd] : null);
            Register(10, "CFG10 Person enter action (còi khi người VÀO)", p.PersonEnterAction?.ToBytes());
            Register(11, "CFG11 Person leave action (còi khi người RA)", p.PersonLeaveAction?.ToBytes());

            if (p.IrTriggerEnable is not null || p.IrTriggerDelay100Ms is not null)
            {
                // Same read-modify-write for CFG12. An unreadable register falls back to trigger 0
                // and delay 10, i.e. 10 × 100 ms = 1 s.
                byte[] cur = ReadConfigLocked(12);
                byte en = p.IrTriggerEnable ?? (cur.Length >= 1 ? cur[0] : (byte)0);
                byte delay100 = p.IrTriggerDelay100Ms ?? (cur.Length >= 2 ? cur[1] : (byte)10);
                Register(12, "CFG12 IR trigger enable / delay", [en, delay100]);
            }
            else
            {
                Register(12, "CFG12 IR trigger enable / delay", null);
            }

            Register(13, "CFG13 Tag filter time (giây)", p.TagFilterSeconds is { } tf ? [tf] : null);

            // ---- RFID mechanics ----
            Register(30, "CFG30 Inventory type", p.InventoryType is { } it ? [it] : null);

            // Read-modify-write: a host that declares Q but not Session (or vice versa) only changes
            // the one byte it asked for — the rest of the reader's stored value is preserved.
            if (p.QValue is not null || p.Session is not null)
            {
                byte[] cur = ReadConfigLocked(31);
                byte q = p.QValue ?? (cur.Length >= 1 ? cur[0] : (byte)4);
                byte s = p.Session ?? (cur.Length >= 2 ? cur[1] : (byte)0);
                // Q is capped at 15, so a profile Q of 20 is written as 15. The Session byte is
                // passed through unchanged.
                Register(31, "CFG31 Inventory param (Q / Session)", [Math.Min(q, (byte)15), s]);
            }
            else
            {
                Register(31, "CFG31 Inventory param (Q / Session)", null);
            }

            Register(35, "CFG35 RF power từng anten", ToPowerPayload(p.PowerPerAntenna));
            Register(36, "CFG36 Antenna mask", p.AntennaMask is { } ant ? [ant] : null);
            Register(37, "CFG37 RSSI / phase / antenna", p.RssiPhaseMode is { } rp ? [rp, 0] : null);
            Register(38, "CFG38 Range control (không có trong tài liệu)", p.RangeControl is { } rng ? [0, 0, 0, rng] : null);

            // What the firmware actually kept — not the number the host asked for.
            byte[] eff = ReadConfigLocked(35);
            if (eff.Length > 0) _power = eff[0];
        }
        finally { _lock.Release(); }

        // Logging happens after the lock is released so that slow log sinks do not hold up
        // polling. Skipped registers are left out to keep the log to real writes.
        foreach (ConfigRegisterResult r in result.Registers)
            if (r.Status != ConfigWriteStatus.Skipped)
                _logger.Log(r.IsProblem ? LogLevel.Warning : LogLevel.Information,
                    "Gate CFG {Register} {Name}: {Status} before={Before} requested={Requested} after={After} ret=0x{Ret:X2} {Note}",
                    r.Register, r.Name, r.Status, Dash(r.Before), Dash(r.Requested), Dash(r.After), r.ReturnCode, r.Note);

        return result;
    }

    /// <summary>Live register dump, raw hex plus decoded meaning where known.</summary>
    public GateConfigSnapshot GetConfigSnapshot()
    {
        var snap = new GateConfigSnapshot { Available = _connected };
        if (!_connected) return snap;

        _lock.Wait();
        try
        {
            foreach ((byte cfgNo, string name) in KnownRegisters)
            {
                byte[] data = ReadConfigLocked(cfgNo);
                // A register that fails to read is left out of both the raw and decoded maps
                // rather than listed as empty.
                if (data.Length == 0) continue;
                snap.Registers[$"CFG{cfgNo}"] = Convert.ToHexString(data);
                string? decoded = Decode(cfgNo, data);
                if (decoded is not null) snap.Decoded[name] = decoded;
            }
            // Mirror CFG35 into the status model too.
            if (snap.Registers.TryGetValue("CFG35", out string? p35) && p35.Length >= 2)
                _power = Convert.FromHexString(p35)[0];
        }
        finally { _lock.Release(); }
        return snap;
    }

    /// <summary>Per-antenna return loss read from the hardware, keyed ANT1–ANT8.
    /// -1 means the value could not be read.</summary>
    public Dictionary<string, int> GetAntennaReturnLoss()
    {
        var result = new Dictionary<string, int>();
        if (!_connected) return result;

        _lock.Wait();
        try
        {
            for (byte ant = 0; ant < 8; ant++)
            {
                byte loss = 0;
                // Port 0 is reported as ANT1.
                int ret = RetryOnBusy(() => GateNativeMethods.GetRerurnLoss(_comAddr, ant, ref loss, _handle));
                // A failed read is stored as -1, which is distinct from any real byte value 0–255.
                result[$"ANT{ant + 1}"] = ret == 0 ? loss : -1;
            }
        }
        finally { _lock.Release(); }
        return result;
    }

    /// <summary>Reads CFG35 (RF power); the first byte is mirrored into the status model.</summary>
    public byte[] GetPower()
    {
        _lock.Wait();
        try
        {
            byte[] d = ReadConfigLocked(35);
            if (d.Length > 0) _power = d[0];
            return d;
        }
        finally { _lock.Release(); }
    }

    public bool SetPower(byte dbm)
    {
        // Power is capped at 30 and the same value is written to all 8 antennas. For example,
        // SetPower(33) writes eight bytes of 30.
        if (dbm > 30) dbm = 30;
        byte[] all = Enumerable.Repeat(dbm, 8).ToArray();

        _lock.Wait();
        try
        {
            ConfigRegisterResult r = WriteVerifiedLocked(35, "CFG35 RF power (đồng đều)", all, verify: true, readBackDelayMs: 40);
            // _power changes only when the device confirms the value, so a refused or mismatched
            // write leaves the old status untouched.
            if (r.Status is ConfigWriteStatus.Verified or ConfigWriteStatus.AlreadySet) _power = dbm;
            return r.Status is ConfigWriteStatus.Verified or ConfigWriteStatus.AlreadySet;
        }
        finally { _lock.Release(); }
    }

    public bool SetAntennaMask(byte mask)
    {
        _lock.Wait();
        try
        {
            ConfigWriteStatus s = WriteVerifiedLocked(36, "CFG36 Antenna mask", [mask], verify: true, readBackDelayMs: 40).Status;
            return s is ConfigWriteStatus.Verified or ConfigWriteStatus.AlreadySet;
        }
        finally { _lock.Release(); }
    }

    public bool SetPowerPerAntenna(byte[]? perAntenna)
    {
        // The same 8-entry padding and clamping as the profile path applies here. For example,
        // [10, 20] becomes 10,20,20,20,20,20,20,20.
        byte[]? payload = ToPowerPayload(perAntenna?.Select(b => (int)b).ToArray());
        if (payload is null) return false;

        _lock.Wait();
        try
        {
            ConfigRegisterResult r = WriteVerifiedLocked(35, "CFG35 RF power từng anten", payload, verify: true, readBackDelayMs: 40);
            if (r.Status is ConfigWriteStatus.Verified or ConfigWriteStatus.AlreadySet) _power = payload[0];
            return r.Status is ConfigWriteStatus.Verified or ConfigWriteStatus.AlreadySet;
        }
        finally { _lock.Release(); }
    }

    public bool SetRssiPhase(byte mode)
    {
        // 0 = none / RSSI / +RSSI&Phase / +RSSI&Phase&Antenna (second byte always 0).
        if (mode > 3) mode = 3;
        _lock.Wait();
        try
        {
            // Firmware without this register refuses the write; that is logged at information level only.
            ConfigRegisterResult r = WriteVerifiedLocked(37, "CFG37 RSSI / phase / antenna", [mode, 0], verify: true, readBackDelayMs: 40);
            if (r.IsProblem)
                _logger.LogInformation("Gate SetRssiPhase(CFG37={Mode}) {Status} — firmware cũ có thể không hỗ trợ, bỏ qua", mode, r.Status);
            return r.Status is ConfigWriteStatus.Verified or ConfigWriteStatus.AlreadySet;
        }
        finally { _lock.Release(); }
    }

    public bool TryEnablePullMode()
    {
        _lock.Wait();
        try
        {
            ConfigWriteStatus s = WriteVerifiedLocked(8, "CFG8 Message transmission", [0, 1], verify: true, readBackDelayMs: 40).Status;
            // Unlike the other setters, a write that could not be verified (its read-back failed)
            // also counts as success here, since the write call itself returned 0.
            return s is ConfigWriteStatus.Verified or ConfigWriteStatus.AlreadySet or ConfigWriteStatus.WrittenUnverified
                or ConfigWriteStatus.ReadBackFailed;
        }
        finally { _lock.Release(); }
    }

    /// <summary>Dumps the reader's CURRENT configuration (not the profile defaults).</summary>
    public GateDeviceConfig GetDeviceConfig()
    {
        // An unreadable register yields 0 for these fields, whereas the fields below use 0xFF for
        // the same case.
        static byte First(byte[] d) => d.Length > 0 ? d[0] : (byte)0;
        _lock.Wait();
        try
        {
            if (!_connected) return new GateDeviceConfig { Available = false };
            byte[] mode = ReadConfigLocked(2);
            byte[] inv = ReadConfigLocked(30);
            byte[] pwr = ReadConfigLocked(35);
            byte[] mask = ReadConfigLocked(36);
            byte[] extra = ReadConfigLocked(37);
            byte[] msg = ReadConfigLocked(7);
            byte[] tft = ReadConfigLocked(13);
            byte[] iq = ReadConfigLocked(31);
            byte[] ir = ReadConfigLocked(12);
            if (pwr.Length > 0) _power = pwr[0];
            return new GateDeviceConfig
            {
                Available = true,
                WorkMode = First(mode), InventoryType = First(inv),
                Power = Array.ConvertAll(pwr, b => (int)b),
                AntennaMask = First(mask),
                RssiPhaseMode = extra.Length > 0 ? extra[0] : (byte)0xFF,
                MessageEnable = msg.Length > 0 ? msg[0] : (byte)0xFF,
                TagFilterSeconds = tft.Length > 0 ? tft[0] : (byte)0xFF,
                QValue = iq.Length > 0 ? iq[0] : (byte)0xFF,
                Session = iq.Length > 1 ? iq[1] : (byte)0xFF,
                IrTriggerEnable = ir.Length > 0 ? ir[0] : (byte)0xFF,
                IrTriggerDelay100Ms = ir.Length > 1 ? ir[1] : (byte)0xFF,
            };
        }
        finally { _lock.Release(); }
    }

    public void Dispose()
    {
        // Disconnect takes _lock, so it must run before the semaphore is disposed.
        if (_connected) Disconnect();
        _lock.Dispose();
    }

    private void LogConnectFailure(string ip, int port, int ret)
    {
        DateTime now = DateTime.UtcNow;
        bool sameError = ret == _lastConnectError;
        TimeSpan since = now - _lastConnectErrorLoggedAt;

        // The same failure code is logged at most once per interval; repeats in between are counted
        // and reported with the next logged line.
        if (!sameError || since >= ConnectErrorLogInterval)
        {
            if (_suppressedConnectErrors > 0)
            {
                _logger.LogError("Gate OpenNetPort {Ip}:{Port} failed: 0x{Code:X2} (đã bỏ qua {Count} lần báo giống hệt trong {Min:0} phút trước)",
                    ip, port, ret, _suppressedConnectErrors, since.TotalMinutes);
            }
            else
            {
                _logger.LogError("Gate OpenNetPort {Ip}:{Port} failed: 0x{Code:X2}", ip, port, ret);
            }
            _lastConnectError = ret;
            _lastConnectErrorLoggedAt = now;
            _suppressedConnectErrors = 0;
        }
        else
        {
            _suppressedConnectErrors++;
        }
    }

    private byte[] ReadConfigLocked(byte cfgNo)
    {
        byte len = 0;
        byte[] buf = new byte[255];
        // len is reset to 255 inside the lambda on every attempt, because the native call
        // overwrites it with the returned length; a busy retry would otherwise pass the previous
        // attempt's smaller length as the buffer capacity.
        int ret = RetryOnBusy(() => { len = 255; return GateNativeMethods.GetControllerConfig(_comAddr, cfgNo, ref len, buf, _handle); });
        if (ret != 0) return [];
        var data = new byte[len];
        Array.Copy(buf, data, len);
        return data;
    }

    private int WriteConfigLocked(byte cfgNo, byte[] data)
    {
        return RetryOnBusy(() => GateNativeMethods.ConfigureController(_comAddr, cfgNo, (byte)data.Length, data, _handle));
    }

    /// <summary>
    /// Reads the register first and only writes when it differs — an already-correct reader is reported
    /// as AlreadySet instead of being written again — then reads it back to confirm
    /// the firmware really stored the value.
    /// </summary>
    private ConfigRegisterResult WriteVerifiedLocked(byte cfgNo, string name, byte[] data, bool verify, int readBackDelayMs)
    {
        var r = new ConfigRegisterResult { Register = cfgNo, Name = name, Requested = Convert.ToHexString(data) };

        byte[] before = ReadConfigLocked(cfgNo);
        r.Before = before.Length > 0 ? Convert.ToHexString(before) : string.Empty;
        // The match compares only the first data.Length bytes, so a register that reads back
        // longer than the request (extra trailing bytes) still counts as already set; a shorter
        // read-back never matches.
        if (before.Length >= data.Length && before.AsSpan(0, data.Length).SequenceEqual(data))
        {
            r.Status = ConfigWriteStatus.AlreadySet;
            r.After = r.Before;
            r.Note = "Thiết bị đã đúng giá trị — không cần ghi";
            return r;
        }

        int ret = WriteConfigLocked(cfgNo, data);
        r.ReturnCode = ret;
        if (ret != 0)
        {
            r.Status = ConfigWriteStatus.WriteFailed;
            r.Note = $"Lệnh ghi trả về 0x{ret:X2} — firmware có thể không hỗ trợ thanh ghi này";
            return r;
        }
        if (!verify)
        {
            r.Status = ConfigWriteStatus.WrittenUnverified;
            r.Note = "Đã ghi, KHÔNG đọc lại (Gate:Device:VerifyReadBack=false)";
            return r;
        }

        // The pause sits between the write and the read-back; with a delay of 0 the read-back
        // follows the write with no wait.
        if (readBackDelayMs > 0) Thread.Sleep(readBackDelayMs);
        byte[] after = ReadConfigLocked(cfgNo);
        r.After = after.Length > 0 ? Convert.ToHexString(after) : string.Empty;
        if (after.Length == 0)
        {
            r.Status = ConfigWriteStatus.ReadBackFailed;
            r.Note = "Ghi OK nhưng không đọc lại được để đối chiếu";
        }
        else if (after.Length >= data.Length && after.AsSpan(0, data.Length).SequenceEqual(data))
        {
            r.Status = ConfigWriteStatus.Verified;
            r.Note = "Ghi xong, đọc lại khớp";
        }
        else
        {
            r.Status = ConfigWriteStatus.Mismatch;
            r.Note = "Ghi OK nhưng đọc lại KHÁC — thiết bị kẹp/không nhận giá trị này";
        }
        return r;
    }

    // ──────────────────────────── helpers ────────────────────────────

    /// <summary>CFG35 payload is 8 bytes, one per antenna. A short list is padded with its last value;
    /// each value is clamped to 0–30.</summary>
    private static byte[]? ToPowerPayload(int[]? values)
    {
        if (values is null || values.Length == 0) return null;
        var p = new byte[8];
        for (int i = 0; i < 8; i++)
        {
            // values[^1] repeats the last entry for antennas beyond the list. An empty list
            // returns null earlier, so the index is never out of range.
            int v = i < values.Length ? values[i] : values[^1];
            // Values are clamped before the cast, so a negative or large int cannot wrap when
            // turned into a byte; for example, -5 becomes 0 and 99 becomes 30.
            p[i] = (byte)Math.Clamp(v, 0, 30);
        }
        return p;
    }

    /// <summary>
    /// Human-readable meaning per config block. Registers without a known layout, or too short
    /// for it, stay as raw hex.
    /// </summary>
    private static string? Decode(byte cfgNo, byte[] d)
    {
        // Callers skip empty reads before this point, so d[0] is always present. Arms that need
        // more bytes are guarded with length checks and fall through to raw hex when the data is
        // too short.
        return cfgNo switch
        {
            // Work mode: 0 Inventory, otherwise EAS.
            2 => d[0] == 0 ? "0 = Inventory" : $"{d[0]} = EAS",
            4 => $"0x{d[0]:X2} (bit0 báo động, bit1 người vào, bit2 người ra)",
            6 when d.Length >= 4 => $"còi on={d[0]}×10ms off={d[1]}×10ms count={d[2]} VOLUME={d[3]}/10",
            7 => $"0x{d[0]:X2} (bit0 Person={d[0] & 0x01}, bit1 IR={(d[0] >> 1) & 0x01}, bit2 thẻ-không-báo-động={(d[0] >> 2) & 0x01})",
            8 when d.Length >= 2 => $"autoUpload={d[0]} ack={d[1]}",
            12 when d.Length >= 2 => $"IR trigger={d[0]} delay={d[1] * 100}ms",
            13 => $"{d[0]} giây",
            14 when d.Length >= 2 => $"syncMode={d[0]} alarArea={d[1]} (KHÔNG có trong tài liệu, lấy từ Manager.cs)",
            15 when d.Length >= 4 => $"accessCtrl={d[0]} beforeTime={d[1]} afterTime={d[2]} relay1T={d[3]} (CHƯA rõ nghĩa — cần đo)",
            30 => d[0] == 0 ? "0 = EPC" : "1 = TID",
            31 when d.Length >= 2 => $"Q={d[0]} Session=S{d[1]}",
            34 when d.Length >= 3 => $"band={d[0]} minFre={d[2]} maxFre={d[1]}",
            // Per-antenna output, one byte per antenna.
            35 => string.Join("/", d.Take(8)),
            36 => $"0x{d[0]:X2} → anten bật: {DescribeMask(d[0])}",
            37 => $"{d[0]} (0 none, 1 +RSSI, 2 +phase, 3 +antenna)",
            38 when d.Length >= 4 => $"{d[3]}",
            _ => d.Length > 0 ? Convert.ToHexString(d) : null
        };
    }

    private static string DescribeMask(byte mask)
    {
        var on = new List<string>();
        for (int i = 0; i < 8; i++)
            if ((mask & (1 << i)) != 0) on.Add($"C{i / 4 + 1}A{i % 4 + 1}");
        return on.Count > 0 ? string.Join(",", on) : "(không có)";
    }

    /// <summary>Registers worth showing, in board order.</summary>
    private static readonly (byte cfgNo, string name)[] KnownRegisters =
    [
        (1, "Address"),
        (2, "WorkMode"),
        (3, "AlarmMode"),
        (4, "EventEnable"),
        (6, "AlarmEventAction"),
        (7, "MessageEnable"),
        (8, "MessageTransmission"),
        (9, "PersonDirection"),
        (10, "PersonEnterAction"),
        (11, "PersonLeaveAction"),
        (12, "IrTrigger"),
        (13, "TagFilterTime"),
        (14, "SyncMode"),
        (15, "GateLinkage"),
        (30, "InventoryType"),
        (31, "InventoryParam"),
        (32, "TidParam"),
        (33, "MaskSet"),
        (34, "WorkRegion"),
        (35, "PowerPerAntenna"),
        (36, "AntennaMask"),
        (37, "RssiPhaseMode"),
        (38, "RangeControl"),
        (52, "TimeoutReconnect"),
        (53, "HeartbeatKeepalive"),
        (54, "Dns"),
        (55, "HostDomain"),
    ];
}
