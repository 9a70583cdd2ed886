/* Stand-in for Sys_GetInformation of AsBatInfo.dll, the BIOS information library, built to
 * stubs/bin/libAsBatInfo.so. This machine has no BIOS tables to read, so it plays a machine of
 * the model that the setting BIOS_MODEL_NAME names; every other field is zero. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    char szSystemManufacturer[256];
    char szSystemSerialNumber[256];
    uint16_t wszModelName[30];
    uint16_t wszBIOSVersion[30];
    uint32_t dwMachineType;
} SYS_INFO;

void Sys_GetInformation(SYS_INFO *info)
{
    const char *model = getenv("BIOS_MODEL_NAME");
    int i;

    memset(info, 0, sizeof *info);
    for (i = 0; model && model[i] && i < 29; i++)
        info->wszModelName[i] = (unsigned char)model[i];
}
