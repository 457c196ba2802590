/*
 * Declares the native entry points of UHFGate.dll for a network-attached gate controller, so
 * callers can open a TCP port, read and write configuration blocks, pull channel messages and
 * drive the buzzer, LED, relay and GPIO lines. OpenNetPort fills a port handle that every later
 * call takes as its last argument, so it must succeed before any other method is used. Every
 * method returns the native int status code unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalleRen.Native
{
    /// <summary>P/Invoke wrapper toi UHFGate.dll - cac ham Controller.</summary>
    internal static class GateNativeMethods
    {
        /// <summary>
        /// The DLL is loaded on the first call to any method here; if it cannot be found, that call
        /// throws DllNotFoundException.
        /// </summary>
        private const string DllName = "UHFGate.dll";

        /// <summary>
        /// IPaddr is marshalled as an ANSI string by default. ComAddr and PortHandle are passed by
        /// reference, so the native side can update the address and write back the handle.
        /// </summary>
        [DllImport(DllName, EntryPoint = "OpenNetPort", CallingConvention = CallingConvention.StdCall)]
        public static extern int OpenNetPort(int Port, string IPaddr, ref byte ComAddr, ref int PortHandle);

        [DllImport(DllName, EntryPoint = "CloseNetPort", CallingConvention = CallingConvention.StdCall)]
        public static extern int CloseNetPort(int PortHandle);

        /// <summary>
        /// Version and DevSN are caller-allocated buffers with no length argument, so the caller
        /// must size them for whatever the DLL writes.
        /// </summary>
        [DllImport(DllName, EntryPoint = "GetControllerInfo", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetControllerInfo(ref byte ConAddr, ref byte ProductCode,
            byte[] Version, byte[] DevSN, int PortHandle);

        /// <summary>
        /// CFGLen comes back by reference with the number of bytes placed in the caller-allocated
        /// CFGData.
        /// </summary>
        [DllImport(DllName, EntryPoint = "GetControllerConfig", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetControllerConfig(byte ConAddr, byte CFGNo, ref byte CFGLen,
            byte[] CFGData, int PortHandle);

        /// <summary>
        /// Sends CFGLen bytes from CFGData as configuration block CFGNo; CFGLen should not exceed
        /// the array length.
        /// </summary>
        [DllImport(DllName, EntryPoint = "ConfigureController", CallingConvention = CallingConvention.StdCall)]
        public static extern int ConfigureController(byte ConAddr, byte CFGNo, byte CFGLen,
            byte[] CFGData, int PortHandle);

        /// <summary>
        /// PacketNo, MsgLength and MsgType are written back by reference along with the message
        /// bytes in Msg.
        /// </summary>
        [DllImport(DllName, EntryPoint = "GetChannelMessage", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetChannelMessage(byte ConAddr, ref byte PacketNo,
            byte[] Msg, ref byte MsgLength, ref byte MsgType, int PortHandle);

        /// <summary>
        /// Like GetChannelMessage, but it also returns MsgNum by reference and has no MsgType.
        /// </summary>
        [DllImport(DllName, EntryPoint = "GetChannelAdvMessage", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetChannelAdvMessage(byte ConAddr, ref byte PacketNo, ref byte MsgNum,
            byte[] Msg, ref byte MsgLength, int PortHandle);

        [DllImport(DllName, EntryPoint = "Acknowledge", CallingConvention = CallingConvention.StdCall)]
        public static extern int Acknowledge(byte ConAddr, int PortHandle);

        [DllImport(DllName, EntryPoint = "ClearBuffer", CallingConvention = CallingConvention.StdCall)]
        public static extern int ClearBuffer(byte ConAddr, int PortHandle);

        [DllImport(DllName, EntryPoint = "SetBuzzer", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetBuzzer(byte ConAddr, byte onTime, byte offTime, byte Count, byte vol, int PortHandle);

        [DllImport(DllName, EntryPoint = "SetLED", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetLED(byte ConAddr, byte onTime, byte offTime, byte Count, byte color, int PortHandle);

        [DllImport(DllName, EntryPoint = "SetRelay", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetRelay(byte ConAddr, byte num, byte status, byte time, int PortHandle);

        [DllImport(DllName, EntryPoint = "GetGPIO", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetGPIO(byte ConAddr, ref byte GPI, int PortHandle);

        [DllImport(DllName, EntryPoint = "SetGPIO", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetGPIO(byte ConAddr, byte GPIO_OUT, int PortHandle);

        [DllImport(DllName, EntryPoint = "GetControllerReaderConnectionStatus", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetControllerReaderConnectionStatus(byte ConAddr, ref byte ConnectStatus, int PortHandle);

        /// <summary>
        /// The entry point is spelled exactly as the DLL exports it, so the name cannot be
        /// corrected without breaking the binding.
        /// </summary>
        [DllImport(DllName, EntryPoint = "GetRerurnLoss", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetRerurnLoss(byte ConAddr, byte antenna, ref byte returnloss, int PortHandle);

        [DllImport(DllName, EntryPoint = "GetReaderVersion", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetReaderVersion(byte ConAddr, byte[] version, int PortHandle);

        [DllImport(DllName, EntryPoint = "ControllerRestart", CallingConvention = CallingConvention.StdCall)]
        public static extern int ControllerRestart(byte ConAddr, int PortHandle);

        [DllImport(DllName, EntryPoint = "LoadDefault", CallingConvention = CallingConvention.StdCall)]
        public static extern int LoadDefault(byte ConAddr, int PortHandle);
    }
}
