/*
 * Stand-in for the Windows functions (hid.dll, setupapi.dll, user32.dll) that HidLib calls when it
 * starts, for running under Mono on Linux. It answers as Windows does on a machine with no HID
 * device attached: the HID interface class GUID, an empty device list, and device notifications
 * that register and unregister without ever firing. HidLib.dll.config maps the three DLLs here.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t data1;
    uint16_t data2;
    uint16_t data3;
    uint8_t data4[8];
} GUID;

#define ERROR_NO_MORE_ITEMS 259

/* The device interface class of HID devices, {4D1E55B2-F16F-11CF-88CB-001111000030}. */
void HidD_GetHidGuid(GUID *hidGuid)
{
    static const GUID hid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
    *hidGuid = hid;
}

/* A device information set is a handle; the set is always empty here. */
void *SetupDiGetClassDevs(const GUID *classGuid, void *enumerator, void *hwndParent, int flags)
{
    return calloc(1, 1);
}

int SetupDiEnumDeviceInterfaces(void *deviceInfoSet, void *deviceInfoData, const GUID *interfaceClassGuid,
                                int memberIndex, void *deviceInterfaceData)
{
    errno = ERROR_NO_MORE_ITEMS;
    return 0;
}

int SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    free(deviceInfoSet);
    return 1;
}

/* A registration is a handle that is released on unregistering; no message is ever sent. */
void *RegisterDeviceNotification(void *recipient, void *notificationFilter, int flags)
{
    return calloc(1, 1);
}

int UnregisterDeviceNotification(void *handle)
{
    free(handle);
    return 1;
}
