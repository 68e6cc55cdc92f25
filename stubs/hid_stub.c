/*
 * Stand-in for Windows' HID stack and for the flash device, so that the program runs on Linux
 * under Mono. It is not part of the program. Built as libhid.so, with libsetupapi.so,
 * libkernel32.so and libuser32.so as links to it, it answers the program's DllImports of
 * hid.dll, setupapi.dll, kernel32.dll (CreateFile) and user32.dll (device notifications), with
 * Windows' struct layouts.
 *
 * It lists two HID interfaces: one without feature reports, then the flash device (left out
 * when HID_DEVICE_ABSENT is set). The device answers the commands of CMLCommander.cs; its flash
 * of 24 blocks of 128 bytes lives in the file named by HID_DEVICE_FLASH (default
 * hid_device_flash.bin in the working directory). HID_DEVICE_WRITE_PROTECTED makes it refuse
 * sequential writes. HID_DEVICE_REPORT_LENGTH sets its feature report length (9 when unset, up
 * to 72). No device notification is ever sent.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef void *HANDLE;
#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define HIDP_STATUS_SUCCESS 0x00110000
#define DBT_DEVTYP_DEVICEINTERFACE 5

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

typedef struct {
    uint16_t Usage, UsagePage;
    uint16_t InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
    uint16_t Reserved[17];
    uint16_t NumberLinkCollectionNodes;
    uint16_t NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
    uint16_t NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
    uint16_t NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
} HIDP_CAPS;

typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

typedef struct { uint32_t dbcc_size, dbcc_devicetype, dbcc_reserved; GUID dbcc_classguid; } DEV_BROADCAST_DEVICEINTERFACE;

static const GUID hid_guid = {0x4D1E55B2, 0xF16F, 0x11CF, {0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30}};

struct device { const char *path; uint16_t vendor, product, version, usage_page, usage, input, feature; };
static const struct device devices[] = {
    {"\\\\?\\hid#vid_1209&pid_0002#mouse", 0x1209, 0x0002, 0x0100, 0x0001, 0x0002, 4, 0},
    {"\\\\?\\hid#vid_1209&pid_0001#flash", 0x1209, 0x0001, 0x0123, 0xFF00, 0x0001, 0, 9},
};
#define FLASH_DEVICE 1
#define HANDLE_BASE 0x48440000

/* The device's protocol, as the commanders speak it. */
#define REPORT_LENGTH 9
#define MAX_REPORT_LENGTH 72
#define BUSY 0x80
#define BLOCK_SIZE 128
#define BLOCK_COUNT 24
#define ERR_INVALID_ADDRESS 0x01
#define ERR_WRONG_PASSWORD 0x02
#define ERR_INVALID_PARAMETER 0x03
#define ERR_WRITE_ERROR 0x04
#define ERR_READ_ERROR 0x05
#define ERR_UNKNOWN_COMMAND 0x06

static uint8_t reply[MAX_REPORT_LENGTH - 1];
static int busy;
static uint8_t temp_buffer[BLOCK_SIZE];
static uint8_t write_address;
static uintptr_t notification_count;

static int report_length(void)
{
    const char *length = getenv("HID_DEVICE_REPORT_LENGTH");
    return length ? atoi(length) : REPORT_LENGTH;
}

static int listed_count(void) { return getenv("HID_DEVICE_ABSENT") ? FLASH_DEVICE : FLASH_DEVICE + 1; }

static int device_of(HANDLE handle)
{
    intptr_t index = (intptr_t)handle - HANDLE_BASE;
    if (index < 0 || index >= listed_count()) {
        errno = ERROR_INVALID_HANDLE;
        return -1;
    }
    return (int)index;
}

/* Reads or writes one block of the flash file, which starts 0xFF-filled. */
static int flash_block(int block, int write)
{
    const char *name = getenv("HID_DEVICE_FLASH");
    FILE *file = fopen(name ? name : "hid_device_flash.bin", "r+b");
    if (!file) {
        file = fopen(name ? name : "hid_device_flash.bin", "w+b");
        if (!file) return FALSE;
        for (int i = 0; i < BLOCK_SIZE * BLOCK_COUNT; i++) fputc(0xFF, file);
    }
    fseek(file, (long)block * BLOCK_SIZE, SEEK_SET);
    size_t done = write ? fwrite(temp_buffer, 1, BLOCK_SIZE, file) : fread(temp_buffer, 1, BLOCK_SIZE, file);
    return fclose(file) == 0 && done == BLOCK_SIZE;
}

static void execute(const uint8_t *message)
{
    uint8_t length = message[1];
    memset(reply, 0, sizeof reply);
    switch (message[0]) {
    case 0x81: /* get device info: part number low byte first, version, revision */
        reply[1] = 0x34; reply[2] = 0x12; reply[3] = 123; reply[4] = 5;
        break;
    case 0x82: /* flash block operation */
        if (message[1] != 0x53 || message[2] != 0x6B)
            reply[0] = ERR_WRONG_PASSWORD;
        else if (message[5] == 0) { /* GetInfo: block size in 8 bytes, start and size in blocks */
            reply[1] = BLOCK_SIZE / 8; reply[2] = 4; reply[3] = 0; reply[4] = 20;
        }
        else if (message[3] >= BLOCK_COUNT)
            reply[0] = ERR_INVALID_ADDRESS;
        else if (message[5] == 1)
            reply[0] = flash_block(message[3], 1) ? 0 : ERR_WRITE_ERROR;
        else if (message[5] == 2)
            reply[0] = flash_block(message[3], 0) ? 0 : ERR_READ_ERROR;
        else
            reply[0] = ERR_INVALID_PARAMETER;
        break;
    case 0x83: /* set the temporary buffer write address, answer the one in force */
        if (message[1] < BLOCK_SIZE) write_address = message[1];
        else reply[0] = ERR_INVALID_ADDRESS;
        reply[1] = write_address;
        break;
    case 0x84: /* sequential write: length, then up to report length - 3 bytes at the write address */
        if (length > report_length() - 3 || write_address + length > BLOCK_SIZE)
            reply[0] = ERR_INVALID_PARAMETER;
        else if (getenv("HID_DEVICE_WRITE_PROTECTED"))
            reply[0] = ERR_WRITE_ERROR;
        else {
            memcpy(temp_buffer + write_address, message + 2, length);
            write_address += length;
        }
        reply[1] = write_address;
        break;
    case 0x85: /* sequential read: length, address; up to report length - 2 bytes after the status byte */
        if (length > report_length() - 2 || message[2] + length > BLOCK_SIZE)
            reply[0] = ERR_INVALID_PARAMETER;
        else
            memcpy(reply + 1, temp_buffer + message[2], length);
        break;
    default:
        reply[0] = ERR_UNKNOWN_COMMAND;
    }
}

/* kernel32.dll */
HANDLE CreateFileA(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, HANDLE template_file)
{
    for (int i = 0; i < listed_count(); i++)
        if (strcmp(name, devices[i].path) == 0) return (HANDLE)(intptr_t)(HANDLE_BASE + i);
    errno = ERROR_FILE_NOT_FOUND;
    return INVALID_HANDLE_VALUE;
}

/* hid.dll */
void HidD_GetHidGuid(GUID *guid) { *guid = hid_guid; }

BOOL HidD_GetAttributes(HANDLE handle, HIDD_ATTRIBUTES *attributes)
{
    int i = device_of(handle);
    if (i < 0) return FALSE;
    attributes->VendorID = devices[i].vendor;
    attributes->ProductID = devices[i].product;
    attributes->VersionNumber = devices[i].version;
    return TRUE;
}

BOOL HidD_GetPreparsedData(HANDLE handle, const struct device **preparsed)
{
    int i = device_of(handle);
    if (i < 0) return FALSE;
    *preparsed = &devices[i];
    return TRUE;
}

int32_t HidP_GetCaps(const struct device *preparsed, HIDP_CAPS *caps)
{
    memset(caps, 0, sizeof *caps);
    caps->UsagePage = preparsed->usage_page;
    caps->Usage = preparsed->usage;
    caps->InputReportByteLength = preparsed->input;
    caps->FeatureReportByteLength = preparsed->feature ? report_length() : 0;
    return HIDP_STATUS_SUCCESS;
}

BOOL HidD_FreePreparsedData(const struct device *preparsed) { return TRUE; }

/* Only the flash device has feature reports: report ID 0 and the full report length. */
static int is_flash_report(HANDLE handle, const uint8_t *report, uint32_t length)
{
    int i = device_of(handle);
    if (i < 0) return FALSE;
    if (i != FLASH_DEVICE || length != (uint32_t)report_length() || report[0] != 0) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    return TRUE;
}

BOOL HidD_SetFeature(HANDLE handle, const uint8_t *report, uint32_t length)
{
    if (!is_flash_report(handle, report, length))
        return FALSE;
    execute(report + 1);
    busy = 1;
    return TRUE;
}

BOOL HidD_GetFeature(HANDLE handle, uint8_t *report, uint32_t length)
{
    if (!is_flash_report(handle, report, length))
        return FALSE;
    memset(report + 1, 0, length - 1);
    if (busy) report[1] = BUSY;
    else memcpy(report + 1, reply, length - 1);
    busy = 0;
    return TRUE;
}

/* setupapi.dll: a device information set is the number of interfaces it lists. */
HANDLE SetupDiGetClassDevsA(const GUID *guid, const char *enumerator, HANDLE parent, uint32_t flags)
{
    int *set = malloc(sizeof *set);
    if (!set) return INVALID_HANDLE_VALUE;
    *set = memcmp(guid, &hid_guid, sizeof hid_guid) == 0 ? listed_count() : 0;
    return set;
}

BOOL SetupDiEnumDeviceInterfaces(const int *set, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index >= (uint32_t)*set) {
        errno = ERROR_NO_MORE_ITEMS;
        return FALSE;
    }
    data->InterfaceClassGuid = *guid;
    data->Flags = 1;
    data->Reserved = index;
    return TRUE;
}

BOOL SetupDiGetDeviceInterfaceDetailA(const int *set, const SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, uint32_t size, uint32_t *required, void *info)
{
    const char *path = devices[data->Reserved].path;
    uint32_t needed = 4 + strlen(path) + 1;
    if (required) *required = needed;
    if (!detail || size < needed) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return FALSE;
    }
    strcpy((char *)detail + 4, path);
    return TRUE;
}

BOOL SetupDiDestroyDeviceInfoList(int *set)
{
    free(set);
    return TRUE;
}

/* user32.dll */
HANDLE RegisterDeviceNotificationA(HANDLE recipient, const DEV_BROADCAST_DEVICEINTERFACE *filter, uint32_t flags)
{
    if (filter->dbcc_devicetype != DBT_DEVTYP_DEVICEINTERFACE) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return (HANDLE)++notification_count;
}

BOOL UnregisterDeviceNotification(HANDLE handle) { return handle != NULL; }
