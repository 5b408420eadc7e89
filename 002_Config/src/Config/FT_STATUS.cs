/*
 * Status codes returned by the FTD2XX.dll and libMPSSE.dll native calls; the int underlying type
 * lets P/Invoke signatures return them directly.
 */
namespace Config
{
    public enum FT_STATUS : int
    {
        /// <summary>
        /// The only success value; callers OR statuses together, so any nonzero combined result
        /// means some step failed.
        /// </summary>
        FT_OK = 0,
        FT_INVALID_HANDLE = 1,
        FT_DEVICE_NOT_FOUND = 2,
        FT_DEVICE_NOT_OPENED = 3,
        FT_IO_ERROR = 4,
        FT_INSUFFICIENT_RESOURCES = 5,
        FT_INVALID_PARAMETER = 6,
        FT_INVALID_BAUD_RATE = 7,
        FT_DEVICE_NOT_OPENED_FOR_ERASE = 8,
        FT_DEVICE_NOT_OPENED_FOR_WRITE = 9,
        FT_FAILED_TO_WRITE_DEVICE = 10,
        FT_EEPROM_READ_FAILED = 11,
        FT_EEPROM_WRITE_FAILED = 12,
        FT_EEPROM_ERASE_FAILED = 13,
        FT_EEPROM_NOT_PRESENT = 14,
        FT_EEPROM_NOT_PROGRAMMED = 15,
        FT_INVALID_ARGS = 16,
        FT_NOT_SUPPORTED = 17,
        FT_OTHER_ERROR = 18,
        FT_TIME_OUT = 19,
        FT_SERIAL_ERROR = 20,
    }
}
