/*
 * Reads device serial numbers through drv_USB. Mid_SN_Get_Connect_Num reports how many devices the
 * driver lists, and Mid_SN_Get then reads each serial by index, retrying until the slot is filled.
 * Each method creates its own drv_USB and returns the native status.
 */
using System;

namespace Middle_SERIAL_NUM
{
    public class Mid_SERIAL_NUM
    {
        private const UInt16 TIMEOUT_TIME = 80;

        public Mid_SERIAL_NUM()
        {

        }

        public Config.FT_STATUS Mid_SN_Get_Connect_Num(ref uint NumDevicesBuf)
        {
            driver_USB.drv_USB drv_USB = new driver_USB.drv_USB();

            Config.FT_STATUS status = Config.FT_STATUS.FT_OTHER_ERROR;

            status = drv_USB.Drv_USB_Get_Connect_Num(ref NumDevicesBuf);

            return status;
        }

        public Config.FT_STATUS Mid_SN_Get(uint NumDevices, ref string[] SerialNumsBuf)
        {
            driver_USB.drv_USB drv_USB = new driver_USB.drv_USB();

            Config.FT_STATUS status = Config.FT_STATUS.FT_OTHER_ERROR;

            for (int n = 0; n < NumDevices; n++)
            {
                for (int Time_count = 0; ; Time_count++)
                {
                    // This allows up to 81 attempts per device (counts 0 to 80), each followed by
                    // a 100 ms sleep, so a device times out after about 8.1 s.
                    if (Time_count > TIMEOUT_TIME)
                    {
                        status = Config.FT_STATUS.FT_TIME_OUT;
                        break;
                    }

                    status = drv_USB.Drv_USB_Get_Serial((uint)n, ref SerialNumsBuf[n]);
                    System.Threading.Thread.Sleep(100);

                    // Entries must start null: a non-null entry ends the retries, and a failed
                    // read leaves the entry unchanged.
                    if (SerialNumsBuf[n] != null)
                    {
                        break;
                    }
                }

                if (status != Config.FT_STATUS.FT_OK)
                {
                    return status;
                }
            }
            return status;
        }
    }
}
