/*
 * Fires the outputs of one alarm action on a gate and reports the pattern and each output's
 * result.
 */
using ZalleRen.Models;

namespace ZalleRen.Services;

public static class GateAlarmOutputs
{
    /// <summary>
    /// An output runs only when the action enables it, so skipped outputs keep their default flag.
    /// </summary>
    public static GateAlarmTestResult Fire(IGateService gate, GateAlarmAction a)
    {
        var result = new GateAlarmTestResult
        {
            Pattern = a.Describe(),
            BuzzerDurationMs = a.BuzzerDurationMs
        };

        // Thứ tự: còi → LED → relay.
        if (a.HasBuzzer)
            result.BuzzerOk = gate.Buzzer(a.BuzzerOnTime, a.BuzzerOffTime, a.BuzzerCount, a.BuzzerVolume);
        if (a.HasLed)
            result.LedOk = gate.FlashLed(a.LedOnTime, a.LedOffTime, a.LedCount, a.LedEnable);
        // Relay indexes 0 and 1 stand for Relay1 and Relay2, and their times count in 100 ms
        // steps, so Relay1Time 5 holds relay 0 on for 500 ms.
        if (a.Relay1Time > 0)
            result.Relay1Ok = gate.SetRelay(0, active: true, time100Ms: a.Relay1Time);
        if (a.Relay2Time > 0)
            result.Relay2Ok = gate.SetRelay(1, active: true, time100Ms: a.Relay2Time);

        return result;
    }
}
