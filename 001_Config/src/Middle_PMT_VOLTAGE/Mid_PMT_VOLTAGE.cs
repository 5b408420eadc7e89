/*
 * Sets the PMT control voltage by scaling a value of at most 1800 to a 12-bit DAC code and sending
 * it as two bytes over SPI to the DAC of the board with the given serial. The USB device is first
 * switched to MPSSE mode and closed, then reset after the write, and the statuses of all steps are
 * ORed into one result.
 */
using System;
using Config;
using driver_SPI;
using driver_USB;

namespace Middle_PMT_VOLTAGE
{
    public class Mid_PMT_VOLTAGE
    {
        const UInt16 DAC_DATA_SIZE = 0xfff; //=4095
        const UInt16 PMT_VOLTAGE_RATIO = 1000;
        const double DAC_VCC = 3.3;
        const UInt16 PMT_MAX_VOLTAGE = 1800;

        public Mid_PMT_VOLTAGE()
        { }

        /// <summary>PMTの電圧を変換</summary>
        /// <param name="sendBuf">電圧</param>
        /// <returns>電圧の下位2Byte</returns>
        private Byte[] Mid_Vcont_Change_2Byte(ref UInt16 sendBuf)
        {
            Byte[] DataBuf = new Byte[2];

            // Keeps only the low 4 bits of the high byte, so the pair carries a 12-bit value, e.g.
            // 1241 (0x4D9) becomes {0x04, 0xD9}.
            DataBuf[0] = (Byte)((sendBuf >> 8) & 0xF);
            DataBuf[1] = (Byte)(sendBuf);

            return DataBuf;
        }

        /// <summary>Vcontを調整</summary>
        /// <param name="index">ボードインデクス</param>
        /// <param name="SN">デバイスのシリアル番号</param>
        /// <param name="Vcont">Vcontの電圧</param>
        /// <returns> FT STATUS </returns>
        public FT_STATUS Mid_Vcont_Write(UInt32 index, ref string SN, ref UInt16 Vcont)
        {
            FT_STATUS status;
            drv_SPI drv_SPI = new drv_SPI();
            drv_USB drv_USB = new drv_USB();
            IntPtr handle = new IntPtr();


            if (Vcont > PMT_MAX_VOLTAGE)
                return FT_STATUS.FT_INVALID_PARAMETER;

            status = drv_USB.Drv_USB_Get_Handle(ref SN, ref handle);
            status |= drv_USB.Drv_USB_MPSSE_mode(ref handle);
            status |= drv_USB.Drv_USB_Close(ref handle);
            // Vcont 1000 gives 1000*4095/3300 = 1240.9, rounded to 1241; the 1800 maximum gives
            // 2234, which still fits in 12 bits.
            UInt16 dacData = (UInt16)Math.Round(Vcont * DAC_DATA_SIZE / (DAC_VCC * PMT_VOLTAGE_RATIO));
            // Drv_SPI_WriteData sends the bytes held in Write_Data, so the buffer must be set
            // before that call.
            drv_SPI.Write_Data.DataBuf = Mid_Vcont_Change_2Byte(ref dacData);
            status |= drv_SPI.Drv_SPI_WriteData(index, ref handle, ref SN, 2, SPI_Connect_Device.DAC);
            status |= drv_USB.Drv_USB_Reset(ref SN, ref handle);

            return status;
        }

    }
}
