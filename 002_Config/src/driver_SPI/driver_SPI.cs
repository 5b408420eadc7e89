using System;
using System.Runtime.InteropServices;

using Config;

namespace driver_SPI
{
    /// <summary>
    /// Sequential layout mirrors the libMPSSE channel-info record, filled by SPI_GetChannelInfo.
    /// Field order and the fixed array sizes set the marshalled size, so they must not be reordered
    /// or resized.
    /// </summary>
    public struct FT_DEVICE_LIST_INFO_NODE
    {
        public uint Flags;
        public uint Type;
        public uint ID;
        public uint LocId;       /* Information not relevant for MPSSE device */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public char[] SerialNumber;  /* Null terminated string */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public char[] Description;    /* Null terminated string */
        public IntPtr ftHandle;     /* If zero then it is not open. */
    };
    /// <summary>
    /// Holds one SPI write: the bytes to send, the count the library reports as sent, and the
    /// transfer option bits.
    /// </summary>
    public struct ReadWrite_Data
    {
        public byte[] DataBuf;
        public uint sizeTransferred;
        public uint transferOptions;
    };

    public enum SPI_Connect_Device : int
    {
        DAC = 0,
        ADC,
        OTHER,
    }

    /// <summary>
    /// Passed by ref to SPI_InitChannel, so the field order and types define the native layout.
    /// Reserved is never set here and stays at its default of zero.
    /// </summary>
    public struct SPIChannelConfig
    {
        public uint ClockRate;
        public byte LatencyTimer;
        public uint configOptions;
        public uint Pins;  /* initial GPIO[3:0] pin states */
        private UInt16 Reserved;   /* Reserved for future use.  Set to zero. */
    }

    /// <summary>
    /// Each public write opens the channel, initialises it, writes and closes it again, so no
    /// handle stays open between calls.
    /// </summary>
    internal class drv_SPI
    {
        //転送オプション
        private const byte SPI_TRANSFER_OPTIONS_SIZE_IN_BYTES = 0x00;//転送サイズ[Byte]
        private const byte SPI_TRANSFER_OPTIONS_SIZE_IN_BITS = 0x01;//転送サイズ[Bit]
        private const byte SPI_TRANSFER_OPTIONS_CHIPSELECT_ENABLE = 0x02;//CS:Low
        private const byte SPI_TRANSFER_OPTIONS_CHIPSELECT_DISABLE = 0x04;//CS:HIGH
        private const byte SPI_TRANSFER_OPTIONS_LSB_FIRST = 0x08;

        //通信モード
        private const byte SPI_CONFIG_OPTION_MODE_MASK = 0x00000003;//Clock Mode (CPOL)
        private const byte SPI_CONFIG_OPTION_MODE0 = 0x00000000;//Clock Mode [CPOL:0,CPHA:0]
        private const byte SPI_CONFIG_OPTION_MODE1 = 0x00000001;//Clock Mode [CPOL:0,CPHA:1]
        private const byte SPI_CONFIG_OPTION_MODE2 = 0x00000002;//Clock Mode [CPOL:1,CPHA:0]
        private const byte SPI_CONFIG_OPTION_MODE3 = 0x00000003;//Clock Mode [CPOL:1,CPHA:1]

        private const byte SPI_CONFIG_OPTION_CS_MASK = 0x0000001C; //Active Select (ADBUS3-7 換装の場合は設定が必要)
        private const byte SPI_CONFIG_OPTION_CS_DBUS3 = 0x00000000;// ADBUS3 is chip-select, default.
        private const byte SPI_CONFIG_OPTION_CS_DBUS4 = 0x00000004; //  ADBUS4 is chip-select.
        private const byte SPI_CONFIG_OPTION_CS_DBUS5 = 0x00000008;//  ADBUS5 is chip-select.
        private const byte SPI_CONFIG_OPTION_CS_DBUS6 = 0x0000000C; // ADBUS6 is chip-select.
        private const byte SPI_CONFIG_OPTION_CS_DBUS7 = 0x00000010; // ADBUS7 is chip-select.

        private const byte SPI_CONFIG_OPTION_CS_ACTIVEHIGH = 0x00000000; // Chip-select active high, default.
        private const byte SPI_CONFIG_OPTION_CS_ACTIVELOW = 0x00000020; //Chip-select active low.

        /// <summary>
        /// チャンネル オープン開始から終了までのタイムアウト
        /// </summary>
        private const UInt16 SPI_TIMEOUT_TIME = 300; //[ms]
        /// <summary>
        /// Only the first six characters of the requested serial are compared with the channel's
        /// serial.
        /// </summary>
        private const int SN_LENGTH = 6;

        /// <summary>
        /// The caller fills DataBuf before calling Drv_SPI_WriteData. It must hold at least the
        /// byte count passed to that call.
        /// </summary>
        public ReadWrite_Data Write_Data;

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Init_libMPSSE();

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Cleanup_libMPSSE();

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS FT_WriteGPIO(IntPtr handle, byte dir, byte value);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS SPI_GetNumChannels(ref uint numChannels);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS SPI_OpenChannel(uint index, ref IntPtr handle);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS SPI_CloseChannel(IntPtr handle);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS SPI_InitChannel(IntPtr handle, ref SPIChannelConfig config);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS SPI_GetChannelInfo(uint index, ref FT_DEVICE_LIST_INFO_NODE chanInfo);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS FT_ReadGPIO(IntPtr handle, ref byte value);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS SPI_Write(IntPtr handle, ref byte buffer, uint sizeToTransfer,
                     ref uint sizeTransferred, uint TransferOptions);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS SPI_Read(IntPtr handle, ref byte buffer,
                          uint sizeToTransfer, ref uint sizeTransferred, uint transferOptions);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS SPI_IsBusy(IntPtr handle, ref bool state);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS SPI_ChangeCS(IntPtr handle, uint configOptions);


        /// <summary>
        /// USB-2 IO open for SPI
        /// </summary>
        /// <param name="index">List index. Where in List is target device USB-2 I/O。</param>
        /// <param name="handle">IO device handle</param>
        /// <param name="WhriteSN">Target device serial</param>
        /// <param name="Device">Target device status(DAC,ADC,OTHER)</param>
        /// <returns>Error(chapter.Configure TA375 FT_Status page.17 参照)</returns>
        private FT_STATUS Drv_SPI_Enable(uint index, ref IntPtr handle, ref string WhriteSN, SPI_Connect_Device Device)
        {
            // status starts as an error so that any path that skips an assignment cannot report
            // success.
            FT_STATUS status = FT_STATUS.FT_OTHER_ERROR;
            SPIChannelConfig config = new SPIChannelConfig();
            // 1,000,000 Hz. The latency timer of 1 is also used by the USB-side setup.
            config.ClockRate = 1000000;      /* 1Mhz */
            config.LatencyTimer = 1;
            config.Pins = 0;

            // Both chips use mode 2 (CPOL 1, CPHA 0) with active-low chip select. They differ only
            // in the select line: DAC on ADBUS3 (0x00 | 0x02 | 0x20 = 0x22) and ADC on ADBUS4
            // (0x04 | 0x02 | 0x20 = 0x26). OTHER matches no case, so configOptions keeps its
            // default of zero.
            switch (Device)
            {
                case SPI_Connect_Device.DAC:
                    config.configOptions = SPI_CONFIG_OPTION_MODE2 | SPI_CONFIG_OPTION_CS_DBUS3 | SPI_CONFIG_OPTION_CS_ACTIVELOW;
                    break;
                case SPI_Connect_Device.ADC:
                    config.configOptions = SPI_CONFIG_OPTION_MODE2 | SPI_CONFIG_OPTION_CS_DBUS4 | SPI_CONFIG_OPTION_CS_ACTIVELOW;
                    break;
            }

            // The library is initialised on every enable and cleaned up in Drv_SPI_Fin, so each
            // enable must be paired with a Fin.
            Init_libMPSSE();

            uint numChannels = 0;
            status = SPI_GetNumChannels(ref numChannels);

            FT_DEVICE_LIST_INFO_NODE chanInfo = new FT_DEVICE_LIST_INFO_NODE();
            // Results are combined with bitwise OR, so the total stays zero only if every call
            // returned FT_OK. A nonzero total need not equal a single listed code.
            status |= SPI_GetChannelInfo(index, ref chanInfo);

            char[] carySN = WhriteSN.ToCharArray();

            // The serial check runs before the channel is opened. On a mismatch, the method
            // returns FT_SERIAL_ERROR without opening anything.
            for (int i = 0; i < SN_LENGTH; i++)
            {
                if (carySN[i] != chanInfo.SerialNumber[i])
                {
                    status = FT_STATUS.FT_SERIAL_ERROR;
                    return status;
                }
            }

            // Open and init run only after the serial matches. Their results are OR-ed into the
            // status from the listing calls.
            status |= SPI_OpenChannel(index, ref handle);
            status |= SPI_InitChannel(handle, ref config);
            return status;
        }

        /// <summary>
        /// USB-2 IO closed for SPI
        /// </summary>
        /// <param name="handle">IO device handle</param>
        /// <returns>Error(chapter.Configure TA375 FT_Status page.17 参照)</returns>
        private FT_STATUS Drv_SPI_Fin(ref IntPtr handle)
        {
            // The close result is returned even though cleanup runs afterwards regardless.
            FT_STATUS status = FT_STATUS.FT_OTHER_ERROR;
            status = SPI_CloseChannel(handle);
            Cleanup_libMPSSE();

            return status;
        }

        /// <summary>
        /// Writes ByteSize bytes starting at DataBuf[0]. The native side reads that many bytes from
        /// the buffer.
        /// </summary>
        private FT_STATUS Drv_SPI_Write_Byte(uint ByteSize, ref IntPtr handle, ref ReadWrite_Data RW_Data_Strct)
        {
            FT_STATUS status = FT_STATUS.FT_OTHER_ERROR;

            //SPI_Writeの転送オプションSPI_TRANSFER_OPTIONS_CHIPSELECT_ENABLE時もDonDoneフラグが立つ。（Lowで立つ）
            RW_Data_Strct.transferOptions = SPI_TRANSFER_OPTIONS_SIZE_IN_BYTES | SPI_TRANSFER_OPTIONS_CHIPSELECT_ENABLE | SPI_TRANSFER_OPTIONS_CHIPSELECT_DISABLE;
            // With both chip-select options set, one call asserts select before the bytes and
            // releases it after them, so the whole buffer goes out in one framed transfer.
            status = SPI_Write(handle, ref RW_Data_Strct.DataBuf[0], ByteSize,
                                           ref RW_Data_Strct.sizeTransferred, RW_Data_Strct.transferOptions);
            return status;
        }

        /// <summary>
        /// A library function to send SPI data is called here.
        /// </summary>
        /// <param name="index">List index. Where in List is target device USB-2 I/O。</param>
        /// <param name="handle">IO device handle</param>
        /// <param name="SN">Target device serial</param>
        /// <param name="ByteSize">Write data buffersize</param>
        /// <param name="Select_IC">Target device status(DAC,ADC,OTHER)</param>
        /// <returns>Error(chapter.Configure TA375 FT_Status page.17 参照)</returns>
        public FT_STATUS Drv_SPI_WriteData(uint index, ref IntPtr handle, ref string SN, uint ByteSize, SPI_Connect_Device Select_IC)
        {
            FT_STATUS status = FT_STATUS.FT_OTHER_ERROR;

            status = Drv_SPI_Enable(index, ref handle, ref SN, Select_IC);
            // If the enable step fails, the channel is still closed before returning, so the
            // enable's status is what the caller sees.
            if (status != FT_STATUS.FT_OK)
            {
                Drv_SPI_Fin(ref handle);
                return status;
            }

            // Write and close statuses are OR-ed, so a zero result means both the write and the
            // close succeeded.
            status |= Drv_SPI_Write_Byte(ByteSize, ref handle, ref Write_Data);
            status |= Drv_SPI_Fin(ref handle);

            return status;
        }
    }
}
