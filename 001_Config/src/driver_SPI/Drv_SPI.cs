using System;
using System.Runtime.InteropServices;
using Config;

namespace driver_SPI
{
    internal class drv_SPI
    {
        //Constants
        private const byte SPI_TRANSFER_OPTIONS_SIZE_IN_BYTES = 0x00000000;
        private const byte SPI_TRANSFER_OPTIONS_SIZE_IN_BITS = 0x00000001;
        /// <summary>
        /// ENABLE together with DISABLE brackets one write in a single chip-select assertion, which
        /// is how Drv_SPI_Write_Byte uses them.
        /// </summary>
        private const byte SPI_TRANSFER_OPTIONS_CHIPSELECT_ENABLE = 0x00000002;
        private const byte SPI_TRANSFER_OPTIONS_CHIPSELECT_DISABLE = 0x00000004;
        private const byte SPI_TRANSFER_OPTIONS_LSB_FIRST = 0x00000008;

        private const byte SPI_CONFIG_OPTION_MODE_MASK = 0x3;
        private const byte SPI_CONFIG_OPTION_MODE0 = 0x0;
        private const byte SPI_CONFIG_OPTION_MODE1 = 0x1;
        private const byte SPI_CONFIG_OPTION_MODE2 = 0x2;
        private const byte SPI_CONFIG_OPTION_MODE3 = 0x3;
        /// <summary>
        /// The chip-select pin is held in bits 2 to 4; the active-low flag sits above that mask, in
        /// bit 5.
        /// </summary>
        private const byte SPI_CONFIG_OPTION_CS_MASK = 0x1C;

        private const byte SPI_CONFIG_OPTION_CS_DBUS3 = 0x00;
        private const byte SPI_CONFIG_OPTION_CS_DBUS4 = 0x04;
        private const byte SPI_CONFIG_OPTION_CS_DBUS5 = 0x08;
        private const byte SPI_CONFIG_OPTION_CS_DBUS6 = 0x0C;
        private const byte SPI_CONFIG_OPTION_CS_DBUS7 = 0x10;
        private const byte SPI_CONFIG_OPTION_CS_ACTIVEHIGH = 0x00;
        private const byte SPI_CONFIG_OPTION_CS_ACTIVELOW = 0x20;

        /// <summary>SPIのタイムアウト時間</summary>
        private const ushort SPI_TIMEOUT_TIME = 300;

        /// <summary>シリアル番号の文字列長</summary>
        private const int SN_LENGTH = 6;

        /// <summary>
        /// The caller fills DataBuf before calling Drv_SPI_WriteData; it is sent as it stands, with
        /// no copy.
        /// </summary>
        public ReadWrite_Data Write_Data;

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Init_libMPSSE();

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static void Cleanup_libMPSSE();

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS FT_WriteGPIO(IntPtr handle, byte dir, byte value);

        /// <summary>
        /// Gets the number of channels available.
        /// </summary>
        /// <param name="numChannels">Pointer to integer where number of channels will be written.</param>
        /// <returns> FT STATUS </returns>
        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static FT_STATUS SPI_GetNumChannels(ref UInt32 numChannels);

        /// <summary>
        /// Opens the index-th channel and gets the handle.
        /// </summary>
        /// <param name="index">Index of the channel to open.</param>
        /// <param name="handle">Pointer to store the handle of the channel.</param>
        /// <returns> FT STATUS </returns>
        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static FT_STATUS SPI_OpenChannel(uint index, ref IntPtr handle);

        /// <summary>
        /// Closes the channel associated with the handle.
        /// </summary>
        /// <param name="handle">Handle of the channel.</param>
        /// <returns> FT STATUS </returns>
        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static FT_STATUS SPI_CloseChannel(IntPtr handle);

        /// <summary>
        /// Initializes the channel with the specified configuration.
        /// </summary>
        /// <param name="handle">Handle of the channel.</param>
        /// <param name="config">ChannelConfig structure which holds the configuration to be applied.</param>
        /// <returns> FT STATUS </returns>
        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static FT_STATUS SPI_InitChannel(IntPtr handle, ref SPIChannelConfig config);

        /// <summary>
        /// Gets information about the SPI channel.
        /// </summary>
        /// <param name="index">Index of the channel.</param>
        /// <param name="chanInfo">Pointer to structure to hold the information of the corresponding channel.</param>
        /// <returns> FT STATUS </returns>
        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static FT_STATUS SPI_GetChannelInfo(uint index, ref FT_DEVICE_LIST_INFO_NODE chanInfo);

        /// <summary>
        /// Reads the GPIOL0 pin in the MPSSE.
        /// </summary>
        /// <param name="handle">Handle obtained from OpenChannel.</param>
        /// <param name="value">Pointer to unsigned char. 
        /// Function writes the 0 if the GPIOL0 is 0, else non-zero value is written by the function</param>
        /// <returns> FT STATUS </returns>
        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static FT_STATUS FT_ReadGPIO(IntPtr handle, ref byte value);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern FT_STATUS SPI_Write(IntPtr /*FT_HANDLE*/ handle, ref byte buffer, UInt32 sizeToTransfer, ref UInt32 sizeTransferred, UInt32 TransferOptions);

        /// <summary>
        /// Reads data from SPI slave.
        /// See comments for writing more than 64KBytes
        /// </summary>
        /// <param name="ftHandle">Handle of the device.</param>
        /// <param name="buffer">Pointer for read data buffer.</param>
        /// <param name="sizeToTransfer">Number of bytes to read from the slave.</param>
        /// <param name="sizeTransferred">Pointer to a variable that holds number of bytes effectively transferred.</param>
        /// <param name="transferOptions">Same as for SPI_Write.</param>
        /// <returns> FT STATUS </returns>
        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static FT_STATUS SPI_Read(IntPtr handle, ref byte buffer, UInt32 sizeToTransfer, ref UInt32 sizeTransferred, UInt32 transferOptions);


        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static FT_STATUS SPI_IsBusy(IntPtr handle, ref bool state);

        [DllImport("libMPSSE.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static FT_STATUS SPI_ChangeCS(IntPtr handle, UInt32 configOptions);

        /// <summary>SPIを有効化する</summary>
        /// <param name="index">INDEX</param>
        /// <param name="handle">FT Handle</param>
        /// <param name="WhriteSN">シリアル番号</param>
        /// <param name="Device">DACかADC</param>
        /// <returns> FT STATUS </returns>
        private FT_STATUS Drv_SPI_Enable(uint index, ref IntPtr handle, ref string WhriteSN, SPI_Connect_Device Device)
        {
            FT_STATUS status = FT_STATUS.FT_OTHER_ERROR;
            SPIChannelConfig channelConfig = new SPIChannelConfig();
            channelConfig.ClockRate = 1000000; //clock frequency is 1Mhz
            channelConfig.LatencyTimer = 1;
            channelConfig.Pins = 0;
            switch (Device)
            {
                case SPI_Connect_Device.DAC:
                    // Both devices use SPI mode 2 with an active-low chip select and differ only
                    // in the chip-select pin: DBUS3 for the DAC and DBUS4 for the ADC. Any other
                    // value leaves configOptions at 0.
                    channelConfig.configOptions = SPI_CONFIG_OPTION_MODE2 | SPI_CONFIG_OPTION_CS_DBUS3 | SPI_CONFIG_OPTION_CS_ACTIVELOW;
                    break;
                case SPI_Connect_Device.ADC:
                    channelConfig.configOptions = SPI_CONFIG_OPTION_MODE2 | SPI_CONFIG_OPTION_CS_DBUS4 | SPI_CONFIG_OPTION_CS_ACTIVELOW;
                    break;
                default:
                    break;
            }

            // Each write initialises libMPSSE and then tears it down in Drv_SPI_Fin, so no channel
            // state survives between calls.
            Init_libMPSSE();

            uint numChannels = 0;
            status = SPI_GetNumChannels(ref numChannels);

            FT_DEVICE_LIST_INFO_NODE channelInfo = new FT_DEVICE_LIST_INFO_NODE();
            status |= SPI_GetChannelInfo(index, ref channelInfo);

            char[] carySN = WhriteSN.ToCharArray();
            // On a mismatch this returns before any channel is opened. The caller then still calls
            // Drv_SPI_Fin with the handle it was given.
            for (int i = 0; i < SN_LENGTH; i++)
            {
                if (carySN[i] != channelInfo.SerialNumber[i])
                {
                    status = FT_STATUS.FT_SERIAL_ERROR;
                    return status;
                }
            }
            // The channel is opened by index, so the serial check above is what ties that index to
            // the intended board.
            status |= SPI_OpenChannel(index, ref handle);
            status |= SPI_InitChannel(handle, ref channelConfig);

            return status;
        }

        /// <summary>SPIを終了する</summary> 
        /// <param name="handle">FT Handle</param>
        /// <returns> FT STATUS </returns>
        private FT_STATUS Drv_SPI_Fin(ref IntPtr handle)
        {
            FT_STATUS status = SPI_CloseChannel(handle);
            Cleanup_libMPSSE();
            return status;
        }


        /// <summary>SPIバイトデータ型のWRITE</summary>
        /// <param name="ByteSize">Sizeof(byte)</param>
        /// <param name="handle">FT Handle</param>
        /// <param name="RW_Data_Strct">WRITEデータ</param>
        /// <returns> FT STATUS </returns>
        private FT_STATUS Drv_SPI_Write_Byte(UInt32 ByteSize, ref IntPtr handle, ref ReadWrite_Data RW_Data_Strct)
        {
            FT_STATUS status;

            RW_Data_Strct.transferOptions = SPI_TRANSFER_OPTIONS_CHIPSELECT_ENABLE | SPI_TRANSFER_OPTIONS_CHIPSELECT_DISABLE;
            status = SPI_Write(handle, ref RW_Data_Strct.DataBuf[0], ByteSize, ref RW_Data_Strct.sizeTransferred, RW_Data_Strct.transferOptions);

            return status;
        }

        /// <summary>PMT電圧を決定するVcontとthresholdを送る</summary>
        /// <param name="index">ボードのindex</param>
        /// <param name="handle">FT Handle</param>
        /// <param name="SN">シリアル番号</param>
        /// <param name="ByteSize">write byteのサイズ</param>
        /// <param name="Select_IC">ADCかDAC</param>
        /// <returns> FT STATUS </returns>
        public FT_STATUS Drv_SPI_WriteData(UInt32 index, ref IntPtr handle, ref string SN, UInt32 ByteSize, SPI_Connect_Device Select_IC)
        {
            var status = FT_STATUS.FT_OTHER_ERROR;

            status = Drv_SPI_Enable(index, ref handle, ref SN, Select_IC);
            if (status != FT_STATUS.FT_OK)
            {
                Drv_SPI_Fin(ref handle);
                return status;
            }

            // The write runs only when enabling returned exactly FT_OK; after it the channel is
            // always closed, whatever the write returned.
            status |= Drv_SPI_Write_Byte(ByteSize, ref handle, ref Write_Data);
            status |= Drv_SPI_Fin(ref handle);

            return status;
        }
    }

    /// <summary>
    /// Bufferに格納する構造体
    /// </summary>
    public struct FT_DEVICE_LIST_INFO_NODE
    {
        public UInt32 Flags; //FT_FLAGS
        public UInt32 Type; //FT_DEVICE
        public UInt32 ID;
        public UInt32 LocId;
        /// <summary>
        /// SizeConst has to match the native layout of the struct (16 serial chars, 64 description
        /// chars) or the fields after it are read at the wrong offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public char[] SerialNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public char[] Description;
        public IntPtr ftHandle;
    }

    // ChannelConfig structure for initialising SPI channel
    public struct SPIChannelConfig
    {
        public uint ClockRate;   // ChannelConfig clock rate in Hz
        public byte LatencyTimer;    // Latency Timer
        public uint configOptions;     // Config options
        public uint Pins;          // FTDI IO Pin
        /// <summary>
        /// The field order and sizes are passed by ref to SPI_InitChannel and have to follow the
        /// native structure.
        /// </summary>
        ushort Reserved;      // Reserved as 0
    }

    /// <summary>
    /// Bufferに格納する構造体
    /// </summary>
    public struct ReadWrite_Data
    {
        public byte[] DataBuf;
        public uint sizeTransferred;
        public uint transferOptions;
    }

    public enum SPI_Connect_Device : int
    {
        /// <summary>DAC</summary>
        DAC = 0,
        /// <summary>ADC</summary>
        ADC = 1,
        /// <summary>
        /// OTHER selects no chip-select option and leaves configOptions at 0.
        /// </summary>
        OTHER
    }
}
