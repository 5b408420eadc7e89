/*
 * Wraps the native FTD2XX library: counting devices, reading a serial by index, opening by serial,
 * switching a device into MPSSE mode, resetting and closing. Methods take a handle by reference
 * and return the native status, with several calls ORed into one result so FT_OK means all
 * succeeded. Serial strings cross the native boundary as pinned ASCII byte arrays, freed right
 * after the call. Drv_USB_MPSSE_mode expects a handle already opened, e.g. by Drv_USB_Get_Handle,
 * and uses instance buffers to drain pending input.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Config;

namespace driver_USB
{
    /// <summary>
    /// The middle-layer classes create a new drv_USB in each method, so the buffers and counts
    /// below start fresh for every operation.
    /// </summary>
    internal class drv_USB
    {
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_ListDevices(UInt32 pvArg1, IntPtr pvArg2, UInt32 dwFlags);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Open(UInt32 uiPort, ref IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_OpenEx(IntPtr pvArg1, UInt32 dwFlags, ref IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Close(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Read(IntPtr ftHandle, ref byte lpBuffer, UInt32 dwBytesToRead, ref UInt32 lpdwBytesReturned);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Write(IntPtr ftHandle, IntPtr lpBuffer, UInt32 dwBytesToWite, ref UInt32 lpdwBytesWritten);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBaudRate(IntPtr ftHandle, UInt32 dwBaudRate);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetDataCharacteristics(IntPtr ftHandle, byte uWordLength, byte uStopBits, byte uParity);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetFlowControl(IntPtr ftHandle, Char usFlowControl, byte uXon, byte uXoff);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetDtr(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_ClrDtr(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetRts(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_ClrRts(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetModemStatus(IntPtr ftHandle, ref UInt32 lpdwModemStatus);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetChars(IntPtr ftHandle, byte uEventCh, byte uEventChEn, byte uErrorCh, byte uErrorChEn);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Purge(IntPtr ftHandle, UInt32 dwMask);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetTimeouts(IntPtr ftHandle, UInt32 dwReadTimeout, UInt32 dwWriteTimeout);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetQueueStatus(IntPtr ftHandle, ref UInt32 lpdwAmountInRxQueue);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBreakOn(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBreakOff(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetStatus(IntPtr ftHandle, ref UInt32 lpdwAmountInRxQueue, ref UInt32 lpdwAmountInTxQueue, ref UInt32 lpdwEventStatus);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetEventNotification(IntPtr ftHandle, UInt32 dwEventMask, IntPtr pvArg);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_ResetDevice(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetDivisor(IntPtr ftHandle, Char usDivisor);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetLatencyTimer(IntPtr ftHandle, ref byte pucTimer);


        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetLatencyTimer(IntPtr ftHandle, byte ucTimer);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetBitMode(IntPtr ftHandle, ref byte pucMode);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBitMode(IntPtr ftHandle, byte ucMask, byte ucMode);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetUSBParameters(IntPtr ftHandle, UInt32 dwInTransferSize, UInt32 dwOutTransferSize);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_CreateDeviceInfoList(ref UInt32 lpdwNumDevs);

        /// <summary>
        /// Flag values passed as dwFlags to FT_ListDevices and FT_OpenEx; Drv_USB_Get_Serial
        /// combines FT_LIST_BY_INDEX with FT_OPEN_BY_SERIAL_NUMBER into 0x40000001 to ask for the
        /// serial at an index.
        /// </summary>
        private const UInt32 FT_LIST_NUMBER_ONLY = 0x80000000;
        private const UInt32 FT_LIST_BY_INDEX = 0x40000000;
        private const UInt32 FT_LIST_ALL = 0x20000000;
        private const UInt32 FT_OPEN_BY_SERIAL_NUMBER = 0x00000001;
        private const UInt32 FT_OPEN_BY_DESCRIPTION = 0x00000002;
        private const UInt32 FT_OPEN_BY_LOCATION = 0x00000004;

        /// <summary>
        /// Written by Drv_USB_MPSSE_mode: the count of waiting input bytes and the count of bytes
        /// read while draining them.
        /// </summary>
        protected UInt32 dwNumBytesSent;
        protected UInt32 dwNumBytesRead;
        protected UInt32 dwNumInputBuffer;
        protected byte[] OutputBuffer = new byte[512];
        /// <summary>
        /// Holds drained input; starts at 512 bytes and is replaced by a larger array when more
        /// bytes are waiting.
        /// </summary>
        protected byte[] InputBuffer = new byte[512];

        /// <summary>
        /// 65535, passed as both the in and out USB transfer size when entering MPSSE mode.
        /// </summary>
        protected const UInt32 USB_16_BIT = 0xFFFF;

        /// <summary>
        /// Used as both the read and the write timeout, in milliseconds, when entering MPSSE mode.
        /// </summary>
        protected const UInt32 FT232H_RW_WAIT = 3000;


        /// <summary>シリアル番号の取得</summary>
        /// <param name="index">Index of the device.</param>
        /// <param name="SerialNumsBuf">Buffer to store serial number in.</param>
        /// <returns>FT STATUS</returns>
        public FT_STATUS Drv_USB_Get_Serial(UInt32 index, ref string SerialNumsBuf)
        {
            // Sixteen bytes give room for the serial the native call writes; the array is pinned
            // so its address stays fixed while native code fills it.
            Byte[] SerialNumsBufbyte = new byte[16];
            GCHandle hGetStr = GCHandle.Alloc(SerialNumsBufbyte, GCHandleType.Pinned);
            FT_STATUS status;
            status = FT_ListDevices(index, hGetStr.AddrOfPinnedObject(), FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER);

            // On failure SerialNumsBuf keeps its old value, which Mid_SN_Get relies on when it
            // polls for a non-null entry.
            if (status == FT_STATUS.FT_OK)
            {
                ASCIIEncoding enc = new ASCIIEncoding();
                // Only the first 8 bytes are decoded, so a shorter serial keeps its trailing zero
                // bytes as null characters in the string.
                SerialNumsBuf = enc.GetString(SerialNumsBufbyte, 0, (int)SERIAL_NUM_BUF_SIZE.MODULE);
            }
            // The pin is released on both success and failure.
            hGetStr.Free();
            return status;
        }

        /// <summary>デバイスの個数取得</summary>
        /// <param name="GetNum">個数</param>
        /// <returns>FT STATUS</returns>
        public FT_STATUS Drv_USB_Get_Connect_Num(ref UInt32 GetNum)
        {
            // The native call builds the device list and writes how many devices it holds into
            // GetNum.
            return FT_CreateDeviceInfoList(ref GetNum);
        }


        /// <summary>FT232Hをリセットし、MPSSEモードにする</summary>
        /// <param name="ftHandle">FT Handle</param>
        /// <returns> FT STATUS </returns>
        public FT_STATUS Drv_USB_MPSSE_mode(ref IntPtr ftHandle)
        {
            FT_STATUS status = FT_STATUS.FT_OTHER_ERROR;
            // Resetting first and then reading any bytes still queued clears leftovers before the
            // mode changes.
            status = FT_ResetDevice(ftHandle);
            status |= FT_GetQueueStatus(ftHandle, ref dwNumInputBuffer);
            // The drain only runs when both calls so far returned FT_OK and at least one byte is
            // waiting.
            if (status == FT_STATUS.FT_OK && dwNumInputBuffer > 0)
            {
                if (dwNumInputBuffer > InputBuffer.Length)
                {
                    InputBuffer = new byte[dwNumInputBuffer];
                }
                status |= FT_Read(ftHandle, ref InputBuffer[0], dwNumInputBuffer, ref dwNumBytesRead);
            }
            // Sets 65535-byte USB transfers, 3000 ms read and write timeouts and a 1 ms latency
            // timer.
            status |= FT_SetUSBParameters(ftHandle, USB_16_BIT, USB_16_BIT);
            status |= FT_SetTimeouts(ftHandle, FT232H_RW_WAIT, FT232H_RW_WAIT);
            status |= FT_SetLatencyTimer(ftHandle, 1);
            // The bit mode is first reset with mask 255 and only then set to MPSSE with mask 0.
            status |= FT_SetBitMode(ftHandle, (byte)FT_UCMASK.ALL_OUTPUT, (byte)FT_BIT_MODE.RESET);
            status |= FT_SetBitMode(ftHandle, (byte)FT_UCMASK.ALL_INPUT, (byte)FT_BIT_MODE.MPSSE);

            return status;
        }

        /// <summary>Handleを取得</summary>
        /// <param name="SN">着目するデバイスのシリアル番号</param>
        /// <param name="ftHandle">FT Handle</param>
        /// <returns> FT STATUS </returns>
        public FT_STATUS Drv_USB_Get_Handle(ref string SN, ref IntPtr ftHandle)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            FT_STATUS status;
            byte[] strByte = enc.GetBytes(SN + "\0");
            GCHandle hStr = GCHandle.Alloc(strByte, GCHandleType.Pinned);

            // The serial is passed as ASCII bytes with a terminating null added, as the native side
            // reads it up to the null.
            status = FT_OpenEx(hStr.AddrOfPinnedObject(), FT_OPEN_BY_SERIAL_NUMBER, ref ftHandle);

            // The pin is freed only after FT_OpenEx has returned, since the native side reads the
            // bytes during the call.
            hStr.Free();

            return status;
        }

        /// <summary>デバイスリセット</summary>
        /// <param name="SN">着目するデバイスのシリアル番号</param>
        /// <param name="ftHandle">FT Handle</param>
        /// <returns> FT STATUS </returns>
        public FT_STATUS Drv_USB_Reset(ref string SN, ref IntPtr ftHandle)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            FT_STATUS status;
            byte[] strByte = enc.GetBytes(SN + "\0");
            GCHandle hStr = GCHandle.Alloc(strByte, GCHandleType.Pinned);

            // FT_OpenEx writes a fresh handle into ftHandle, which is then reset and closed; the
            // handle the caller passed in is not used.
            status = FT_OpenEx(hStr.AddrOfPinnedObject(), FT_OPEN_BY_SERIAL_NUMBER, ref ftHandle);
            status |= FT_ResetDevice(ftHandle);
            status |= FT_Close(ftHandle);

            hStr.Free();

            return status;
        }

        /// <summary>デバイスクローズ</summary>
        /// <param name="ftHandle">FT Handle</param>
        /// <returns> FT STATUS </returns>
        public FT_STATUS Drv_USB_Close(ref IntPtr ftHandle)
        {
            // Mid_Vcont_Write calls this after setting MPSSE mode and before the SPI write.
            return FT_Close(ftHandle);
        }
    }

    /// <summary>
    /// These values match the private constants above of the same names; the code above uses the
    /// constants, not this enum.
    /// </summary>
    public enum FT_LIST : int
    {
        FT_LIST_BY_INDEX = 0x40000000,
        FT_OPEN_BY_LOCATION = 0x00000004
    }

    /// <summary>
    /// Values equal the private FT_OPEN_BY_* and FT_LIST_ALL constants in drv_USB.
    /// </summary>
    public enum FT_OPEN_EX : int
    {
        FT_OPEN_BY_SERIAL_NUMBER = 0x00000001,
        FT_OPEN_BY_DESCRIPTION = 0x00000002,
        FT_LIST_ALL = 0x20000000
    }

    /// <summary>
    /// ucMode values for FT_SetBitMode, cast to byte; Drv_USB_MPSSE_mode uses RESET and then MPSSE.
    /// </summary>
    public enum FT_BIT_MODE : int
    {
        RESET = 0x00,
        ASYNCHRONOUS_BIT_BANG = 0x01,
        MPSSE = 0x02,
        SYNCHRONOUS_BIT_BANG = 0x04,
        MCU_HOST_BUS_EMULATION = 0x08,
        FAST_OPTO_ISOLOTED_SERIAL = 0x10,
        CBUS_BIT_BANG = 0x20,
        SINGLE_CHANNEL_SYNCHRONOUS_245_FIFO = 0x40
    }

    public enum SERIAL_NUM_BUF_SIZE : int
    {
        /// <summary>serial number size(PMT)</summary>
        PMT = 6,
        /// <summary>
        /// The number of serial bytes Drv_USB_Get_Serial decodes, so its strings are 8 characters
        /// long.
        /// </summary>
        MODULE = 8
    }

    /// <summary>
    /// ucMask values for FT_SetBitMode, one bit per pin: 255 sets all eight bits, 0 clears them.
    /// </summary>
    public enum FT_UCMASK :int
    {
        ALL_INPUT = 0,
        ALL_OUTPUT = 255
    }
}
