/*
 * Status codes returned by the native USB and SPI calls; callers here OR several together, so only
 * FT_OK, which is zero, means every combined call succeeded.
 */
namespace Config
{
    /// <summary>
    /// SPIを通信して取得したステータス
    /// </summary>
    public enum FT_STATUS : int
    {
        /// <summary>
        /// Members after FT_OK take consecutive values 1, 2, 3 and so on, so their order must not
        /// change.
        /// </summary>
        FT_OK = 0,
        FT_INVALID_HANDLE,
        FT_DEVICE_NOT_FOUND,
        FT_DEVICE_NOT_OPENED,
        FT_IO_ERROR,
        FT_INSUFFICIENT_RESOURCES,
        FT_INVALID_PARAMETER,
        FT_INVALID_BAUD_RATE,
        FT_DEVICE_NOT_OPENED_FOR_ERASE,
        FT_DEVICE_NOT_OPENED_FOR_WRITE,
        FT_FAILED_TO_WRITE_DEVICE,
        FT_EEPROM_READ_FAILED,
        FT_EEPROM_WRITE_FAILED,
        FT_EEPROM_ERASE_FAILED,
        FT_EEPROM_NOT_PRESENT,
        FT_EEPROM_NOT_PROGRAMMED,
        FT_INVALID_ARGS,
        FT_NOT_SUPPORTED,
        FT_OTHER_ERROR,
        FT_TIME_OUT,
        FT_SERIAL_ERROR
    }
}
