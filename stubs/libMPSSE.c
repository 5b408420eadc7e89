/*
 * Stand-in for FTDI's libMPSSE.dll and the FT232H boards it reaches over SPI: this is not FTDI's
 * code. It holds only the functions that driver_SPI.drv_SPI calls on the way of the library's
 * jobs; the channels are the boards listed in FTDI_STUB_BOARDS (see ftdi_stub.h). SPI_Write
 * delivers the bytes to the board by appending one line, "SERIAL CONFIGOPTIONS BYTES..." in hex,
 * to the file that FTDI_STUB_SPI_LOG names, or to standard error when it is unset.
 * Built by ftdi_stub.targets as libMPSSE.dll.so, the name .NET on Linux loads for
 * DllImport("libMPSSE.dll").
 */
#include <stdio.h>
#include "ftdi_stub.h"

typedef struct
{
    uint32_t Flags;
    uint32_t Type;
    uint32_t ID;
    uint32_t LocId;
    char SerialNumber[16];
    char Description[64];
    void *ftHandle;
} FT_DEVICE_LIST_INFO_NODE;

typedef struct
{
    uint32_t ClockRate;
    uint8_t LatencyTimer;
    uint32_t configOptions;
    uint32_t Pin;
    uint16_t reserved;
} ChannelConfig;

/* The stand-in keeps no library-wide state to set up or tear down. */
void Init_libMPSSE(void)
{
}

void Cleanup_libMPSSE(void)
{
}

uint32_t SPI_GetNumChannels(uint32_t *numChannels)
{
    char boards[MAX_BOARDS][SERIAL_SIZE + 1];
    *numChannels = board_list(boards);
    return FT_OK;
}

uint32_t SPI_GetChannelInfo(uint32_t index, FT_DEVICE_LIST_INFO_NODE *chanInfo)
{
    char boards[MAX_BOARDS][SERIAL_SIZE + 1];

    if (index >= board_list(boards))
        return FT_INVALID_PARAMETER;
    memset(chanInfo, 0, sizeof(*chanInfo));
    strncpy(chanInfo->SerialNumber, boards[index], sizeof(chanInfo->SerialNumber) - 1);
    return FT_OK;
}

uint32_t SPI_OpenChannel(uint32_t index, void **handle)
{
    char boards[MAX_BOARDS][SERIAL_SIZE + 1];

    if (index >= board_list(boards))
        return FT_INVALID_PARAMETER;
    return handle_open(boards[index], handle);
}

/* The channel keeps its configOptions (SPI mode and chip-select pin) for the writes on it. */
uint32_t SPI_InitChannel(void *handle, ChannelConfig *config)
{
    stub_handle *channel = handle_get(handle);
    if (channel == NULL)
        return FT_INVALID_HANDLE;
    channel->configOptions = config->configOptions;
    return FT_OK;
}

uint32_t SPI_Write(void *handle, uint8_t *buffer, uint32_t sizeToTransfer, uint32_t *sizeTransferred, uint32_t options)
{
    stub_handle *channel = handle_get(handle);
    const char *path = getenv("FTDI_STUB_SPI_LOG");
    FILE *log;

    if (channel == NULL)
        return FT_INVALID_HANDLE;
    log = path != NULL ? fopen(path, "a") : stderr;
    if (log == NULL)
        return FT_IO_ERROR;
    fprintf(log, "%s %02X", channel->serial, channel->configOptions);
    for (uint32_t i = 0; i < sizeToTransfer; i++)
        fprintf(log, " %02X", buffer[i]);
    fprintf(log, "\n");
    if (log != stderr)
        fclose(log);
    *sizeTransferred = sizeToTransfer;
    return FT_OK;
}

uint32_t SPI_CloseChannel(void *handle)
{
    return handle_close(handle);
}
