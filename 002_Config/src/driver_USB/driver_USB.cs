/*
 * Wraps FTD2XX.dll through P/Invoke to count attached devices, read a serial by list index, open a
 * device by serial, prepare an open handle for MPSSE mode, reset a device and close handles.
 * Drv_USB_MPSSE_mode and Drv_USB_Close need an open handle, which Drv_USB_Get_Handle provides,
 * while Drv_USB_Reset opens and closes its own. Each method returns the native FT_STATUS; methods
 * with several native calls OR the statuses together, so the result is FT_OK only when every call
 * returned zero. The drain buffer and byte counters are instance fields kept between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace driver_USB
{
    /// <summary>
    /// MODULE sizes the serial buffer in Drv_USB_Get_Serial: 8 characters plus a terminating null
    /// gives 9 bytes.
    /// </summary>
    public enum SERIAL_NUM_BUF_SIZE : int
    {
        PMT = 6,
        MODULE = 8
    }

    public enum FT_OPEN_EX : int
    {
        FT_OPEN_BY_SERIAL_NUMBER = 0x00000001,
        FT_OPEN_BY_DESCRIPTION = 0x00000002,
        FT_LIST_ALL = 0x20000000,
    }

    public enum FT_LIST : int
    {
        FT_LIST_BY_INDEX = 0x40000000,
        FT_OPEN_BY_LOCATION = 0x00000004,
    };

    /// <summary>
    /// Values passed as ucMode to FT_SetBitMode; Drv_USB_MPSSE_mode uses RESET and then MPSSE.
    /// </summary>
    public enum FT_BIT_MODE : int
    {
        RESET = 0x00,
        ASYNCHRONOUS_BIT_BANG = 0x01,
        MPSSE = 0x02,               //Don't change
        SYNCHRONOUS_BIT_BANG = 0x04,
        MCU_HOST_BUS_EMULATION = 0x08,
        FAST_OPTO_ISOLOTED_SERIAL = 0x10,
        CBUS_BIT_BANG = 0x20,
        SINGLE_CHANNEL_SYNCHRONOUS_245_FIFO = 0x40,
    };

    /// <summary>
    /// Direction masks passed as ucMask to FT_SetBitMode: 0xFF sets every pin as an output and 0x00
    /// sets every pin as an input.
    /// </summary>
    public enum FT_UCMASK : int
    {
        ALL_INPUT = 0x00,
        ALL_OUTPUT = 0xFF,
    };

    internal class drv_USB
    {
        /// <summary>
        /// Shared buffers for draining stale input in Drv_USB_MPSSE_mode. The input buffer starts
        /// at 512 bytes and grows to hold a larger drain.
        /// </summary>
        protected uint dwNumBytesSent = 0, dwNumBytesRead = 0, dwNumInputBuffer = 0;
        protected byte[] OutputBuffer = new byte[512];
        protected byte[] InputBuffer = new byte[512];

        /// <summary>
        /// These are flag bits for FT_ListDevices and FT_OpenEx. Drv_USB_Get_Serial ORs the
        /// serial-number and by-index flags, giving 0x40000001.
        /// </summary>
        const uint FT_LIST_NUMBER_ONLY = 0x80000000;
        const uint FT_LIST_BY_INDEX = 0x40000000;
        const uint FT_LIST_ALL = 0x20000000;
        const uint FT_OPEN_BY_SERIAL_NUMBER = 1;
        const uint FT_OPEN_BY_DESCRIPTION = 2;
        const uint FT_OPEN_BY_LOCATION = 4;

        /// <summary>
        /// 0xFFFF is 65535 bytes, used as both the IN and OUT USB transfer size in
        /// Drv_USB_MPSSE_mode.
        /// </summary>
        protected const UInt32 USB_16_BIT = 0xFFFF;
        /// <summary>
        /// Applied as both the read and the write timeout, so a blocked read or write gives up
        /// after about 3 s.
        /// </summary>
        protected const UInt32 FT232H_RW_WAIT = 3000;//タイムアウト時間[ms]

        /// <summary>
        /// pvArg1 is a plain UInt32 here because it carries the device index when FT_LIST_BY_INDEX
        /// is set; pvArg2 receives the string.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_ListDevices(UInt32 pvArg1, IntPtr pvArg2, UInt32 dwFlags);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_Open(UInt32 uiPort, ref IntPtr ftHandle);

        /// <summary>
        /// With FT_OPEN_BY_SERIAL_NUMBER, pvArg1 must point to a null-terminated ASCII serial.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_OpenEx(IntPtr pvArg1, uint dwFlags, ref IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_Close(IntPtr ftHandle);

        /// <summary>
        /// Passing the first array element by ref gives native code the array's start address, so
        /// the array must hold at least dwBytesToRead bytes.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_Read(IntPtr ftHandle, ref byte lpBuffer, UInt32 dwBytesToRead, ref UInt32 lpdwBytesReturned);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_Write(IntPtr ftHandle, IntPtr lpBuffer, UInt32 dwBytesToWite, ref UInt32 lpdwBytesWritten);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetBaudRate(IntPtr ftHandle, UInt32 dwBaudRate);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetDataCharacteristics(IntPtr ftHandle, byte uWordLength, byte uStopBits, byte uParity);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetFlowControl(IntPtr ftHandle, Char usFlowControl, byte uXon, byte uXoff);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetDtr(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_ClrDtr(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetRts(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_ClrRts(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_GetModemStatus(IntPtr ftHandle, ref UInt32 lpdwModemStatus);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetChars(IntPtr ftHandle, byte uEventCh, byte uEventChEn, byte uErrorCh, byte uErrorChEn);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_Purge(IntPtr ftHandle, UInt32 dwMask);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetTimeouts(IntPtr ftHandle, UInt32 dwReadTimeout, UInt32 dwWriteTimeout);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_GetQueueStatus(IntPtr ftHandle, ref UInt32 lpdwAmountInRxQueue);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetBreakOn(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetBreakOff(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_GetStatus(IntPtr ftHandle, ref UInt32 lpdwAmountInRxQueue, ref UInt32 lpdwAmountInTxQueue, ref UInt32 lpdwEventStatus);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetEventNotification(IntPtr ftHandle, UInt32 dwEventMask, IntPtr pvArg);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_ResetDevice(IntPtr ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetDivisor(IntPtr ftHandle, Char usDivisor);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_GetLatencyTimer(IntPtr ftHandle, ref byte pucTimer);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetLatencyTimer(IntPtr ftHandle, byte ucTimer);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_GetBitMode(IntPtr ftHandle, ref byte pucMode);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetBitMode(IntPtr ftHandle, byte ucMask, byte ucMode);

        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_SetUSBParameters(IntPtr ftHandle, UInt32 dwInTransferSize, UInt32 dwOutTransferSize);

        /// <summary>
        /// Writes the number of attached devices into lpdwNumDevs.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        private static extern Config.FT_STATUS FT_CreateDeviceInfoList(ref UInt32 lpdwNumDevs);


        /// <summary>
        /// USB-2 Serial Get
        /// </summary>
        /// <param name="index">どのインデックスをオープンするか</param>
        /// <param name="SerialNumsBuf"> シリアル番号格納先</param>
        /// <returns>Error(chapter.Configure TA375 FT_Status page.17 参照)</returns>
        public Config.FT_STATUS Drv_USB_Get_Serial(UInt32 index, ref string SerialNumsBuf)
        {
            byte[] SerialNumstr = new byte[(byte)SERIAL_NUM_BUF_SIZE.MODULE + 1]; //+1はnull格納用

            Config.FT_STATUS status = Config.FT_STATUS.FT_OTHER_ERROR;
            // The array is pinned so the garbage collector cannot move it while native code writes
            // through its raw address; it is released after the call.
            GCHandle hnd = GCHandle.Alloc(SerialNumstr, GCHandleType.Pinned);

            // With the by-index and serial-number flags together, index picks a device from the
            // driver's list, and that device's serial is written into the pinned buffer.
            status = FT_ListDevices(index, hnd.AddrOfPinnedObject(), FT_OPEN_BY_SERIAL_NUMBER | FT_LIST_BY_INDEX);

            // On failure SerialNumsBuf keeps the value passed in, so a null entry stays null and
            // Mid_SN_Get tries again.
            if (status == Config.FT_STATUS.FT_OK)
            {
                ASCIIEncoding ae = new ASCIIEncoding();
                // All 9 bytes are decoded, so the string is always 9 characters long and unused
                // bytes become '\0' characters; an 8-character serial gives those 8 characters
                // plus one '\0'.
                SerialNumsBuf = ae.GetString(SerialNumstr, 0, SerialNumstr.Length);
            }
            // Unpins the buffer once the string has been copied out.
            hnd.Free();
            return status;
        }

        /// <summary>
        /// USB-2 Init Connect Number Get
        /// </summary>
        /// <param name="GetNum">上限繋げれる数</param>
        /// <returns>Error(chapter.Configure TA375 FT_Status page.17 参照)</returns>
        public Config.FT_STATUS Drv_USB_Get_Connect_Num(ref uint GetNum)
        {
            Config.FT_STATUS status = Config.FT_STATUS.FT_OTHER_ERROR;

            // The driver writes the count of currently attached devices into GetNum.
            status = FT_CreateDeviceInfoList(ref GetNum);

            return status;
        }

        /// <summary>
        /// USB-2 I/O reset & setting for disconnected USB-2 I/O
        /// </summary>
        /// <param name="ftHandle">I/O device handle</param>
        /// <returns>Error(chapter.Configure TA375 FT_Status page.17 参照)</returns>
        public Config.FT_STATUS Drv_USB_MPSSE_mode(ref IntPtr ftHandle)
        {
            Config.FT_STATUS status = Config.FT_STATUS.FT_OTHER_ERROR;

            //リセットしてからパラメータを設定(MPSSE Mode)
            status = FT_ResetDevice(ftHandle);
            // Asks how many bytes are still waiting in the receive queue after the reset.
            status |= FT_GetQueueStatus(ftHandle, ref dwNumInputBuffer);
            // Draining happens only when both calls so far returned FT_OK and bytes are pending;
            // otherwise setup continues without a read.
            if (status == Config.FT_STATUS.FT_OK && dwNumInputBuffer > 0)
            {
                // Grows the shared buffer to fit the queue. For example, 700 pending bytes replace
                // the 512-byte array with a 700-byte one. It never shrinks, so later calls reuse
                // the larger array.
                if (dwNumInputBuffer > InputBuffer.Length)
                {
                    InputBuffer = new byte[dwNumInputBuffer];
                }
                // Reads every pending byte and discards it, so the queue is empty before the mode
                // change.
                status |= FT_Read(ftHandle, ref InputBuffer[0], dwNumInputBuffer, ref dwNumBytesRead);
            }
            status |= FT_SetUSBParameters(ftHandle, USB_16_BIT, USB_16_BIT);
            status |= FT_SetTimeouts(ftHandle, FT232H_RW_WAIT, FT232H_RW_WAIT);
            // A 1 ms latency timer makes the chip return partly filled buffers to the host
            // quickly.
            status |= FT_SetLatencyTimer(ftHandle, 0x1);
            // The chip is first put back into RESET mode with all pins as outputs; MPSSE is then
            // selected on the next call with mask 0x00.
            status |= FT_SetBitMode(ftHandle, (byte)FT_UCMASK.ALL_OUTPUT, (byte)FT_BIT_MODE.RESET);
            status |= FT_SetBitMode(ftHandle, (byte)FT_UCMASK.ALL_INPUT, (byte)FT_BIT_MODE.MPSSE);

            // Because the statuses are ORed, a nonzero result shows that some step failed but not
            // which one; for example, FT_IO_ERROR (4) | FT_INVALID_PARAMETER (6) gives 6.
            return status;
        }

        /// <summary>
        /// SN Check & It is open for device handle
        /// </summary>
        /// <param name="SN">Serial Num</param>
        /// <param name="ftHandle">IO device handle</param>
        /// <returns>Error(chapter.Configure TA375 FT_Status page.17 参照)</returns>
        public Config.FT_STATUS Drv_USB_Get_Handle(ref string SN, ref IntPtr ftHandle)
        {
            Config.FT_STATUS status = Config.FT_STATUS.FT_OTHER_ERROR;

            ASCIIEncoding ae = new ASCIIEncoding();
            // The serial is encoded as ASCII with a terminating null and pinned for the call, as
            // FT_OpenEx expects a null-terminated string in serial-number mode.
            byte[] SNBuf = ae.GetBytes(SN + "\0");
            // Pinned so that FT_OpenEx receives a fixed address for the serial string.
            GCHandle hnd = GCHandle.Alloc(SNBuf, GCHandleType.Pinned);

            // On success ftHandle holds an open handle that stays open after return; the caller
            // must release it with Drv_USB_Close.
            status = FT_OpenEx(hnd.AddrOfPinnedObject(), FT_OPEN_BY_SERIAL_NUMBER, ref ftHandle);

            // The pin is released right after the open call returns.
            hnd.Free();
            return status;
        }

        /// <summary>
        /// USB-2 I/O Reset & closed
        /// </summary>
        /// <param name="SN">Serial Num</param>
        /// <param name="ftHandle">IO device handle</param>
        /// <returns>Error(chapter.Configure TA375 FT_Status page.17 参照)</returns>
        public Config.FT_STATUS Drv_USB_Reset(ref string SN, ref IntPtr ftHandle)
        {
            Config.FT_STATUS status = Config.FT_STATUS.FT_OTHER_ERROR;

            ASCIIEncoding ae = new ASCIIEncoding();
            // Uses the same null-terminated ASCII encoding as Drv_USB_Get_Handle.
            byte[] SNBuf = ae.GetBytes(SN + "\0");
            GCHandle hnd = GCHandle.Alloc(SNBuf, GCHandleType.Pinned);

            // Opens a new handle into ftHandle, overwriting whatever the caller passed in.
            status = FT_OpenEx(hnd.AddrOfPinnedObject(), FT_OPEN_BY_SERIAL_NUMBER, ref ftHandle);
            // Reset and close run even if the open failed, and their statuses are ORed in; after
            // return ftHandle refers to a closed handle.
            status |= FT_ResetDevice(ftHandle);
            status |= FT_Close(ftHandle);

            hnd.Free();
            // Returns FT_OK only when the open, the reset and the close all returned zero.
            return status;
        }


        /// <summary>
        /// USB-2 I/O closed
        /// </summary>
        /// <param name="ftHandle">IO device handle</param>
        /// <returns>Error(chapter.Configure TA375 FT_Status page.17 参照)</returns>
        public Config.FT_STATUS Drv_USB_Close(ref IntPtr ftHandle)
        {
            Config.FT_STATUS status = Config.FT_STATUS.FT_OTHER_ERROR;

            // The caller's IntPtr is not cleared, so after this call it still holds the value of
            // the now-closed handle.
            status = FT_Close(ftHandle);

            return status;
        }
    }
}
