/*
 * Reads the device count and the serial number of each connected device through the USB driver,
 * polling each index until a serial arrives or about 8 seconds pass.
 */
using System;
using Config;
using driver_USB;

namespace Middle_SERIAL_NUM
{
    public class Mid_SERIAL_NUM
    {
        //Values
        private const ushort TIMEOUT_TIME = 80;

        public Mid_SERIAL_NUM()
        { }

        /// <summary>FT232Hのデバイス数を取得</summary>
        /// <param name="NumDevicesBuf">Buffer to store number of devices in.</param>
        /// <returns>FT STATUS</returns>
        public FT_STATUS Mid_SN_Get_Connect_Num(ref uint NumDevicesBuf)
        {
            drv_USB drv_usb = new drv_USB();
            FT_STATUS status;

            status = drv_usb.Drv_USB_Get_Connect_Num(ref NumDevicesBuf);
            return status;
        }

        /// <summary>デバイスのシリアル番号を取得</summary>
        /// <param name="NumDevices">Buffer to store number of devices in.</param>
        /// <param name="SerialNumsBuf">Buffer to store serial number in.</param>
        /// <returns>FT STATUS.</returns>
        public FT_STATUS Mid_SN_Get(uint NumDevices, ref string[] SerialNumsBuf)
        {
            drv_USB drv_usb = new drv_USB();
            FT_STATUS status = FT_STATUS.FT_OTHER_ERROR;
            int j;

            // SerialNumsBuf needs at least NumDevices entries, each starting null; with NumDevices
            // 0 the loop never runs and FT_OTHER_ERROR is returned.
            for (int i = 0; i < NumDevices; i++)
            {
                // Up to 81 tries (j from 0 to 80) with a 100 ms sleep each, about 8.1 s; the entry
                // stays null until a read succeeds, since the driver only writes it on FT_OK.
                for (j = 0; j <= TIMEOUT_TIME; j++)
                {
                    status = drv_usb.Drv_USB_Get_Serial((uint)i, ref SerialNumsBuf[i]);
                    System.Threading.Thread.Sleep(100);

                    if (SerialNumsBuf[i] != null)
                        break;
                }

                // j reaches 81 only when no try produced a serial; the outer loop then stops and
                // FT_TIME_OUT is returned, leaving later devices unread.
                if (j > TIMEOUT_TIME)
                {
                    status = FT_STATUS.FT_TIME_OUT;
                    break;
                }
                if (status != FT_STATUS.FT_OK)
                {
                    return status;
                }
            }
            return status;
        }

    }
}
