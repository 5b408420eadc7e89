/*
 * Stand-in for FTDI's D2XX driver FTD2XX.dll and the FT232H boards it reaches: this is not FTDI's
 * code. It holds only the functions that driver_USB.drv_USB calls on the way of the library's
 * jobs, answering from the board list in FTDI_STUB_BOARDS (see ftdi_stub.h). Built by
 * ftdi_stub.targets as FTD2XX.dll.so, the name .NET on Linux loads for DllImport("FTD2XX.dll").
 */
#include "ftdi_stub.h"

#define FT_LIST_BY_INDEX 0x40000000
#define FT_OPEN_BY_SERIAL_NUMBER 0x00000001

uint32_t FT_CreateDeviceInfoList(uint32_t *numDevs)
{
    char boards[MAX_BOARDS][SERIAL_SIZE + 1];
    *numDevs = board_list(boards);
    return FT_OK;
}

/* Only listing by index, by serial number: the serial of board pvArg1 goes into pvArg2. */
uint32_t FT_ListDevices(void *pvArg1, void *pvArg2, uint32_t flags)
{
    char boards[MAX_BOARDS][SERIAL_SIZE + 1];
    uint32_t index = (uint32_t)(uintptr_t)pvArg1;

    if (flags != (FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER))
        return FT_INVALID_PARAMETER;
    if (index >= board_list(boards))
        return FT_DEVICE_NOT_FOUND;
    strcpy((char *)pvArg2, boards[index]);
    return FT_OK;
}

/* Only opening by serial number, given as a null-terminated string. */
uint32_t FT_OpenEx(void *pvArg1, uint32_t flags, void **handle)
{
    char boards[MAX_BOARDS][SERIAL_SIZE + 1];
    uint32_t count = board_list(boards);

    if (flags != FT_OPEN_BY_SERIAL_NUMBER)
        return FT_INVALID_PARAMETER;
    for (uint32_t i = 0; i < count; i++)
    {
        if (strcmp((const char *)pvArg1, boards[i]) == 0)
            return handle_open(boards[i], handle);
    }
    return FT_DEVICE_NOT_FOUND;
}

uint32_t FT_Close(void *handle)
{
    return handle_close(handle);
}

/* The board keeps no state that these calls change: they only need an open handle. */
static uint32_t handle_check(void *handle)
{
    return handle_get(handle) != NULL ? FT_OK : FT_INVALID_HANDLE;
}

uint32_t FT_ResetDevice(void *handle)
{
    return handle_check(handle);
}

/* Nothing is ever queued from the board. */
uint32_t FT_GetQueueStatus(void *handle, uint32_t *amountInRxQueue)
{
    uint32_t status = handle_check(handle);
    if (status == FT_OK)
        *amountInRxQueue = 0;
    return status;
}

uint32_t FT_SetUSBParameters(void *handle, uint32_t inTransferSize, uint32_t outTransferSize)
{
    return handle_check(handle);
}

uint32_t FT_SetTimeouts(void *handle, uint32_t readTimeout, uint32_t writeTimeout)
{
    return handle_check(handle);
}

uint32_t FT_SetLatencyTimer(void *handle, uint8_t timer)
{
    return handle_check(handle);
}

uint32_t FT_SetBitMode(void *handle, uint8_t mask, uint8_t mode)
{
    return handle_check(handle);
}
