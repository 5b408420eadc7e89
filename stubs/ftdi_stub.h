/*
 * Stand-in for FTDI's FTD2XX.dll and libMPSSE.dll and the FT232H boards on their bus: this is not
 * FTDI's code. It holds what both stand-in libraries share: the board list and the open handles.
 * The boards are the serials listed, separated by spaces, in FTDI_STUB_BOARDS (8 characters each,
 * as an FT232H's are), read at each call; unset or empty means no board.
 * Status values are those of Config.FT_STATUS.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define FT_IO_ERROR 4
#define FT_INSUFFICIENT_RESOURCES 5
#define FT_INVALID_PARAMETER 6

#define MAX_BOARDS 16
#define SERIAL_SIZE 16

typedef struct
{
    int open;
    char serial[SERIAL_SIZE + 1];
    uint32_t configOptions;
} stub_handle;

static stub_handle handles[MAX_BOARDS];

/* Fills boards with the serials in FTDI_STUB_BOARDS and returns how many there are. */
static uint32_t board_list(char boards[MAX_BOARDS][SERIAL_SIZE + 1])
{
    const char *list = getenv("FTDI_STUB_BOARDS");
    uint32_t count = 0;

    while (list != NULL && *list != '\0' && count < MAX_BOARDS)
    {
        size_t token = strcspn(list, " ");
        if (token > 0)
        {
            size_t length = token < SERIAL_SIZE ? token : SERIAL_SIZE;
            memcpy(boards[count], list, length);
            boards[count][length] = '\0';
            count++;
        }
        list += token;
        list += strspn(list, " ");
    }
    return count;
}

/* Opens a handle on the board with this serial; the handle is valid until handle_close. */
static uint32_t handle_open(const char *serial, void **handle)
{
    for (int i = 0; i < MAX_BOARDS; i++)
    {
        if (!handles[i].open)
        {
            handles[i].open = 1;
            strcpy(handles[i].serial, serial);
            handles[i].configOptions = 0;
            *handle = &handles[i];
            return FT_OK;
        }
    }
    return FT_INSUFFICIENT_RESOURCES;
}

/* Returns the open handle that this value stands for, or NULL. */
static stub_handle *handle_get(void *handle)
{
    for (int i = 0; i < MAX_BOARDS; i++)
    {
        if (handle == &handles[i] && handles[i].open)
            return &handles[i];
    }
    return NULL;
}

static uint32_t handle_close(void *handle)
{
    stub_handle *open = handle_get(handle);
    if (open == NULL)
        return FT_INVALID_HANDLE;
    open->open = 0;
    return FT_OK;
}
