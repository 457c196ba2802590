/*
 * Exposes the gate's HTTP API under api/gate. Nearly every call is handed to
 * GateBackgroundService, which owns the reader session, the whitelist and the alarm pattern.
 * IGateService is read only to refuse device reads and writes while the gate is disconnected.
 * GateDiagnosticsService serves the buffer of logged reads. Every reply is wrapped in ApiResponse,
 * and rejected input or device refusals come back as 400 with a Fail message.
 */
using ZalleRen.Models;
using ZalleRen.Services;
using Microsoft.AspNetCore.Mvc;

namespace ZalleRen.Controllers;

[ApiController]
[Route("api/gate")]
public sealed class GateController : ControllerBase
{
    /// <summary>
    /// Read only through Status.IsConnected, as the guard in front of endpoints that talk to the
    /// device.
    /// </summary>
    private readonly IGateService _gate;
    /// <summary>
    /// The worker that performs pause and resume, whitelist, device register and alarm operations.
    /// </summary>
    private readonly GateBackgroundService _worker;
    private readonly GateDiagnosticsService _diag;

    public GateController(IGateService gate, GateBackgroundService worker, GateDiagnosticsService diagnostics)
    {
        _gate = gate;
        _worker = worker;
        _diag = diagnostics;
    }

    /// <summary>
    /// Status comes from the worker, not from _gate.Status, so it includes whitelist and realtime
    /// fields as well as connection state.
    /// </summary>
    [HttpGet("status")]
    public IActionResult GetStatus() =>
        Ok(ApiResponse<GateStatus>.Ok(_worker.GetStatus(), "OK"));

    [HttpPost("start")]
    public IActionResult Start()
    {
        // Always answers OK; the controller does not check whether the gate was already running.
        _worker.Resume();
        return Ok(ApiResponse.Ok("Gate resumed"));
    }

    [HttpPost("stop")]
    public IActionResult Stop()
    {
        _worker.Pause();
        return Ok(ApiResponse.Ok("Gate paused"));
    }

    [HttpPost("reconnect")]
    public IActionResult Reconnect()
    {
        _worker.ForceReconnect();
        return Ok(ApiResponse.Ok("Reconnecting"));
    }

    [HttpPost("reload-whitelist")]
    public async Task<IActionResult> ReloadWhitelist(CancellationToken ct)
    {
        // Any exception from the refresh, cancellation included, is turned into a 400 carrying the
        // exception message.
        try
        {
            await _worker.RefreshWhitelistAsync(ct);
            // Status is read after the reload so the returned whitelist count reflects the new
            // data.
            return Ok(ApiResponse<GateStatus>.Ok(_worker.GetStatus(), "Whitelist reloaded"));
        }
        catch (Exception ex)
        {
            return BadRequest(ApiResponse.Fail("Reload failed: " + ex.Message));
        }
    }

    [HttpGet("whitelist")]
    public IActionResult GetWhitelist([FromQuery] string? query = null, [FromQuery] int take = 200)
    {
        // take=0 becomes 1 and take=5000 becomes 2000; a null query is passed through unchanged.
        take = Math.Clamp(take, 1, 2000);
        return Ok(ApiResponse<WhitelistQueryResult>.Ok(_worker.QueryWhitelist(query, take), "OK"));
    }

    [HttpGet("whitelist/check")]
    public IActionResult CheckWhitelist([FromQuery] string code)
    {
        // Null, empty or whitespace-only codes are refused before any lookup.
        if (string.IsNullOrWhiteSpace(code))
            return BadRequest(ApiResponse.Fail("code is required"));
        // Normalized echoes the trimmed upper-case form, so " ab12 " shows as "AB12", but the raw
        // code is what goes to WhitelistContains.
        return Ok(ApiResponse<WhitelistCheckResult>.Ok(new WhitelistCheckResult
        {
            Code = code,
            Normalized = code.Trim().ToUpperInvariant(),
            InWhitelist = _worker.WhitelistContains(code)
        }, "OK"));
    }

    // ---- Diagnostics ----

    [HttpGet("diagnostics")]
    public IActionResult GetDiagnostics([FromQuery] long since = 0, [FromQuery] int max = 500)
    {
        // max=0 becomes 1 and max=9000 becomes 5000; since is passed as given, together with the
        // current UTC time.
        max = Math.Clamp(max, 1, 5000);
        var result = _diag.GetSince(since, max, DateTime.UtcNow);
        return Ok(ApiResponse<GateDiagnosticsResult>.Ok(result, "OK"));
    }

    [HttpPost("diagnostics/clear")]
    public IActionResult ClearDiagnostics()
    {
        _diag.Clear();
        return Ok(ApiResponse.Ok("Cleared"));
    }

    [HttpPost("diagnostics/enabled")]
    public IActionResult SetDiagnosticsEnabled([FromQuery] bool value)
    {
        // The flag is set directly on the shared diagnostics service and the new value is echoed
        // back.
        _diag.Enabled = value;
        return Ok(ApiResponse<bool>.Ok(value, value ? "Diagnostics ON" : "Diagnostics OFF"));
    }

    [HttpGet("diagnostics/nearest")]
    public IActionResult GetNearest([FromQuery] string epc, [FromQuery] int take = 5)
    {
        // Unlike the whitelist query, take is not clamped here.
        if (string.IsNullOrWhiteSpace(epc))
            return BadRequest(ApiResponse.Fail("epc is required"));
        return Ok(ApiResponse<List<WhitelistNearest>>.Ok(_worker.FindNearest(epc, take), "OK"));
    }

    [HttpGet("diagnostics/device-config")]
    public async Task<IActionResult> GetDeviceConfig()
    {
        // Status and whitelist endpoints work without a connection; device reads like this one do
        // not.
        if (!_gate.Status.IsConnected)
            return BadRequest(ApiResponse.Fail("Gate not connected"));

        var cfg = await _worker.GetDeviceConfigAsync();
        return Ok(ApiResponse<GateDeviceConfig>.Ok(cfg, "OK"));
    }

    [HttpPost("diagnostics/rssi-mode")]
    public async Task<IActionResult> SetRssiMode([FromQuery] byte mode)
    {
        // Mode is a byte, so only 0, 1 and 2 pass; 3 and above are rejected.
        if (mode > 2)
            return BadRequest(ApiResponse.Fail("mode phải là 0, 1 hoặc 2"));

        if (!await _worker.SetRssiPhaseModeLiveAsync(mode))
            return BadRequest(ApiResponse.Fail("Thiết bị không nhận CFG37 (firmware cũ có thể không hỗ trợ)"));

        return Ok(ApiResponse<byte>.Ok(mode, $"RSSI mode = {mode}"));
    }

    [HttpPost("diagnostics/antenna-mask")]
    public async Task<IActionResult> SetAntennaMask([FromQuery] byte mask)
    {
        // A zero mask is refused; any non-zero byte such as 0x05 is sent to the worker unchanged.
        if (mask == 0)
            return BadRequest(ApiResponse.Fail("mask=0 sẽ tắt hết anten — chọn ít nhất 1 anten"));

        if (!await _worker.SetAntennaMaskLiveAsync(mask))
            return BadRequest(ApiResponse.Fail("Thiết bị không nhận CFG36"));

        return Ok(ApiResponse<byte>.Ok(mask, $"CFG36 = 0x{mask:X2}"));
    }

    [HttpPost("diagnostics/antenna-power")]
    public async Task<IActionResult> SetAntennaPower([FromQuery] string power)
    {
        if (string.IsNullOrWhiteSpace(power))
            return BadRequest(ApiResponse.Fail("power là chuỗi số cách nhau dấu phẩy, vd 6,6,20,20"));

        // Empty entries are dropped and whitespace trimmed, so "6, 6,,20" yields three values: 6,
        // 6 and 20.
        var parts = power.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var vals = new List<byte>();
        foreach (var p in parts)
        {
            // One entry that is not a byte, such as "300" or "-1", rejects the whole request.
            if (!byte.TryParse(p, out var v))
                return BadRequest(ApiResponse.Fail($"Giá trị không hợp lệ: '{p}'"));
            // Values above 30 are capped, so 45 is sent as 30.
            vals.Add(v > 30 ? (byte)30 : v);
        }
        // Reached when the input holds only separators, such as ",,".
        if (vals.Count == 0)
            return BadRequest(ApiResponse.Fail("Cần ít nhất 1 giá trị công suất"));

        if (!await _worker.SetAntennaPowerLiveAsync(vals.ToArray()))
            return BadRequest(ApiResponse.Fail("Thiết bị không nhận CFG35"));

        // The echoed list shows the capped values actually sent, not the raw input.
        return Ok(ApiResponse<string>.Ok(string.Join(",", vals), "CFG35 đã đặt"));
    }

    [HttpGet("config/antenna-return-loss")]
    public async Task<IActionResult> GetAntennaReturnLoss()
    {
        if (!_gate.Status.IsConnected)
            return BadRequest(ApiResponse.Fail("Gate not connected"));
        var dict = await _worker.GetAntennaReturnLossAsync();
        return Ok(ApiResponse<Dictionary<string, int>>.Ok(dict, "OK"));
    }

    [HttpGet("runtime-stats")]
    public IActionResult GetRuntimeStats() =>
        Ok(ApiResponse<GateRuntimeStats>.Ok(_worker.GetRuntimeStats(), "OK"));

    [HttpGet("config/power")]
    public async Task<IActionResult> GetPower()
    {
        if (!_gate.Status.IsConnected)
            return BadRequest(ApiResponse.Fail("Gate not connected"));
        var val = await _worker.GetPowerAsync();
        // Only the first power value is returned, or 0 when the device gives an empty array.
        return Ok(ApiResponse<byte>.Ok(val.Length > 0 ? val[0] : (byte)0, "OK"));
    }

    [HttpPost("config/power")]
    public async Task<IActionResult> SetPower([FromBody] PowerSettings settings)
    {
        if (!_gate.Status.IsConnected)
            return BadRequest(ApiResponse.Fail("Gate not connected"));
        if (!await _worker.SetPowerAsync(settings.Power))
            return BadRequest(ApiResponse.Fail("Thiết bị không nhận CFG35 hoặc đọc lại không khớp"));
        return Ok(ApiResponse.Ok("Power set (đã đọc lại xác nhận)"));
    }

    [HttpGet("config/snapshot")]
    public async Task<IActionResult> GetConfigSnapshot()
    {
        if (!_gate.Status.IsConnected)
            return BadRequest(ApiResponse.Fail("Gate not connected"));
        var snap = await _worker.GetConfigSnapshotAsync();
        return Ok(ApiResponse<GateConfigSnapshot>.Ok(snap, "OK"));
    }

    /// <summary>Result of the last config apply. Does not re-poll device.</summary>
    [HttpGet("config/apply-result")]
    public IActionResult GetApplyResult()
    {
        // A null result, meaning no apply has happened yet, still answers 200 with an empty string
        // as data.
        var apply = _worker.LastConfigApply;
        return apply == null
            ? Ok(ApiResponse<string>.Ok("", "Chưa áp cấu hình lần nào (hoặc Gate:Device:ApplyOnConnect=false)"))
            : Ok(ApiResponse<GateConfigApplyResult>.Ok(apply, "OK"));
    }

    /// <summary>
    /// Áp cấu hình lên thiết bị.
    /// Kết quả per-register nằm trong <c>Registers</c>; <c>Problems</c> &gt; 0 = phải xem lại phần cứng.
    /// </summary>
    [HttpPost("config/apply")]
    public async Task<IActionResult> ApplyConfig()
    {
        if (!_gate.Status.IsConnected)
            return BadRequest(ApiResponse.Fail("Gate not connected"));

        var result = await _worker.ApplyDeviceConfigAsync();
        // The message reports the Written, AlreadyCorrect and Skipped counts when AllGood is true,
        // and otherwise the Problems count.
        return Ok(ApiResponse<GateConfigApplyResult>.Ok(
            result,
            result.AllGood
                ? $"Áp xong: {result.Written} ghi mới, {result.AlreadyCorrect} đã đúng sẵn, {result.Skipped} giữ nguyên"
                : $"Áp xong nhưng {result.Problems} thanh ghi CÓ VẤN ĐỀ — xem chi tiết trong Registers"));
    }

    // ---- BUZZER / RELAY ----

    [HttpGet("alarm/pattern")]
    public IActionResult GetAlarmPattern()
    {
        var p = _worker.CurrentAlarmAction;
        return Ok(ApiResponse<GateAlarmAction>.Ok(p, p.Describe()));
    }

    [HttpPost("alarm/test")]
    public async Task<IActionResult> TestAlarm(
        [FromQuery] byte? onTime, [FromQuery] byte? offTime, [FromQuery] byte? count,
        [FromQuery] byte? volume, [FromQuery] byte? relay1, [FromQuery] byte? relay2)
    {
        // A null volume compares false here, so only an explicit value above MaxVolume is refused,
        // and this happens before the connection check.
        if (volume > GateAlarmAction.MaxVolume)
            return BadRequest(ApiResponse.Fail(
                "volume tối đa là 10 (giao thức không có mức cao hơn)"));
        if (!_gate.Status.IsConnected)
            return BadRequest(ApiResponse.Fail("Gate not connected"));

        GateAlarmAction? custom = null;
        // With no query parameters at all, custom stays null and TestAlarmAsync receives null.
        if (onTime.HasValue || offTime.HasValue || count.HasValue || volume.HasValue || relay1.HasValue || relay2.HasValue)
        {
            // The clone is changed, so the worker's current pattern is left untouched by a test.
            custom = _worker.CurrentAlarmAction.Clone();
            if (onTime.HasValue) custom.BuzzerOnTime = onTime.Value;
            if (offTime.HasValue) custom.BuzzerOffTime = offTime.Value;
            if (count.HasValue) custom.BuzzerCount = count.Value;
            if (volume.HasValue) custom.BuzzerVolume = volume.Value;
            if (relay1.HasValue) custom.Relay1Time = relay1.Value;
            if (relay2.HasValue) custom.Relay2Time = relay2.Value;
        }
        try
        {
            var r = await _worker.TestAlarmAsync(custom);
            // A partial device failure still answers 200, with Success=false and the result
            // attached.
            return r.AllOk
                ? Ok(ApiResponse<GateAlarmTestResult>.Ok(r, "Đã phát: " + r.Pattern))
                : Ok(new ApiResponse<GateAlarmTestResult> { Success = false, Data = r, Message = $"Thiết bị KHÔNG nhận đủ lệnh ({r.Summary}) — mẫu: {r.Pattern}" });
        }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException)
        {
            return BadRequest(ApiResponse.Fail(e.Message));
        }
    }
}
