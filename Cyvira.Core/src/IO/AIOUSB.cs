/*
 * Declares native entry points of the AIOUSB library for device discovery, digital IO, analog
 * input and analog output, each returning a uint status. QueryDeviceInformation wraps its native
 * call so that the name buffer comes back as a string.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Cyvira.Core.IO
{
    public static class AIOUSB
    {
        private const string Lib = "AIOUSB";

        [DllImport(Lib)] public static extern uint ClearDevices();
        [DllImport(Lib)] public static extern uint GetDevices();
        [DllImport(Lib)] public static extern uint GetDeviceSerialNumber(uint deviceIndex, out ulong serialNumber);
        [DllImport(Lib)] public static extern uint DIO_ReadAll(uint deviceIndex, [Out] byte[] buffer);
        [DllImport(Lib)] public static extern uint DIO_WriteAll(uint deviceIndex, byte[] buffer);
        [DllImport(Lib)] public static extern uint ADC_GetScanV(uint deviceIndex, [Out] double[] volts);
        /// <summary>
        /// configSize passes the buffer size in and can come back changed from the native call, as
        /// the ref modifier allows.
        /// </summary>
        [DllImport(Lib)] public static extern uint ADC_GetConfig(uint deviceIndex, [Out] byte[] config, ref uint configSize);
        [DllImport(Lib)] public static extern uint ADC_SetConfig(uint deviceIndex, byte[] config, ref uint configSize);
        [DllImport(Lib)] public static extern uint ADC_SetOversample(uint deviceIndex, byte oversample);
        [DllImport(Lib)] public static extern uint ADC_SetScanLimits(uint deviceIndex, uint startChannel, uint endChannel);
        [DllImport(Lib)] public static extern uint DACSetBoardRange(uint deviceIndex, uint rangeCode);
        [DllImport(Lib)] public static extern uint DACMultiDirect(uint deviceIndex, ushort[] channelCountPairs, uint pairCount);

        [DllImport(Lib, EntryPoint = "QueryDeviceInformation")]
        private static extern uint QueryDeviceInformationNative(uint deviceIndex, out uint pid, ref uint nameSize,
            [Out] byte[] name, out uint dioBytes, out uint counters);

        /// <summary>
        /// nameSize carries the buffer size in, and the native call writes a length back. The name
        /// is decoded as ASCII only when the call returns 0, with the length clamped to 256, so a
        /// reported 300 still reads 256 bytes. On any other result the name is empty.
        /// </summary>
        public static uint QueryDeviceInformation(uint deviceIndex, out uint pid, out uint nameSize, out string name,
            out uint dioBytes, out uint counters)
        {
            var buffer = new byte[256];
            nameSize = (uint)buffer.Length;
            var result = QueryDeviceInformationNative(deviceIndex, out pid, ref nameSize, buffer, out dioBytes, out counters);
            name = result == 0 ? Encoding.ASCII.GetString(buffer, 0, (int)Math.Min(nameSize, (uint)buffer.Length)) : "";
            return result;
        }
    }
}
