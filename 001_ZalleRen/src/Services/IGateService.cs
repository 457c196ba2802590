/*
 * Defines the contract for the gate controller service: connecting, polling messages, driving the
 * buzzer, LED and relay, and reading or writing configuration. The file also holds the
 * presence-source and alarm-outcome enums and the LED colour bit constants.
 */
using ZalleRen.Models;
using System.Collections.Generic;

namespace ZalleRen.Services
{
    public interface IGateService
    {
        GateStatus Status { get; }

        bool Connect(string ip, int port, byte comAddr);
        void Disconnect();

        bool TryEnablePullMode();

        /// <summary>
        /// Returns null when no message is produced.
        /// </summary>
        GateMessage? Poll();

        /// <summary>
        /// Returns the raw native status through returnCode, so a caller can tell an empty list
        /// from a failed call.
        /// </summary>
        IReadOnlyList<GateMessage> PollBatch(out int returnCode);
        void Acknowledge();
        bool ClearBuffer();

        bool Buzzer(byte onTime, byte offTime, byte count, byte volume);

        bool FlashLed(byte onTime, byte offTime, byte count, byte color);

        bool SetRelay(byte relay, bool active, byte time100Ms);

        byte[]? ReadConfig(byte cfgNo);

        int WriteConfig(byte cfgNo, byte[] data);

        /// <summary>
        /// Takes a name and a read-back delay in milliseconds for the optional verify step, and
        /// reports the outcome as a result object rather than a bool.
        /// </summary>
        ConfigRegisterResult WriteConfigVerified(byte cfgNo, string name, byte[] data, bool verify, int readBackDelayMs);

        GateConfigApplyResult ApplyProfile(GateDeviceProfile profile);

        GateConfigSnapshot GetConfigSnapshot();

        Dictionary<string, int> GetAntennaReturnLoss();
        GateDeviceConfig? GetDeviceConfig();

        /// <summary>Doc cong suat phat. null neu loi.</summary>
        byte[]? GetPower();

        /// <summary>Ghi cong suat phat.</summary>
        bool SetPower(byte dbm);

        /// <summary>Ghi bit-mask cong anten.</summary>
        bool SetAntennaMask(byte mask);
        bool SetPowerPerAntenna(byte[] perAntenna);
        bool SetRssiPhase(byte mode);
    }

    public enum PresenceSource
    {
        Ir,
        Person
    }

    public enum AlarmOutcome
    {
        Alarm,
        NotInWhitelist,
        WaitingForPresence,
        Cooldown,
        Duplicate,
        ExpiredWithoutPresence
    }

    /// <summary>
    /// Mau LED: bit0..1 kenh 1 (do/xanh), bit2..3 kenh 2 (do/xanh).
    /// </summary>
    public static class GateLedColor
    {
        public const byte Ch1Red = 0x01;
        public const byte Ch1Blue = 0x02;
        public const byte Ch2Red = 0x04;
        public const byte Ch2Blue = 0x08;
        /// <summary>
        /// 0x01 | 0x04 = 0x05 lights red on both channels.
        /// </summary>
        public const byte BothRed = Ch1Red | Ch2Red;
        /// <summary>
        /// 0x02 | 0x08 = 0x0A.
        /// </summary>
        public const byte BothBlue = Ch1Blue | Ch2Blue;
        /// <summary>
        /// Sets all four bits, giving 0x0F.
        /// </summary>
        public const byte All = Ch1Red | Ch1Blue | Ch2Red | Ch2Blue;
    }
}
