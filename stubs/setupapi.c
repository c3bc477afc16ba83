/* Stand-in for the Windows device manager (setupapi.dll and cfgmgr32.dll), so that
 * DGPUFix runs under Mono. Built as libsetupapi.so and libcfgmgr32.so; it exports only
 * what DGPUFix calls. The devices are the text file named by DGPUFIX_DEVICES, one
 * device a line: hardware ID, description and "present" or "absent", split by tabs.
 * Mono takes errno as the last Win32 error, so each function sets it last. */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define INVALID_HANDLE_VALUE ((void *)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define CR_SUCCESS 0x00
#define CR_INVALID_DEVNODE 0x05
#define CR_NO_SUCH_DEVINST 0x0D
#define DN_STARTED 0x08
#define REG_SZ 1
#define REG_MULTI_SZ 7
#define SPDRP_DEVICEDESC 0
#define SPDRP_HARDWAREID 1
#define ROOT_DEVINST 0x10000

typedef struct
{
    uint32_t cbSize;
    uint8_t classGuid[16];
    uint32_t devInst;
    void *reserved;
} SP_DEVINFO_DATA;

struct device
{
    char *line, *id, *desc;
    int present;
};

struct device_set
{
    char *path;
    int count;
    struct device *devices;
};

/* CM_Get_DevNode_Status has only the devInst, so it looks in the set opened last. */
static struct device_set *opened;

static int fail(int error)
{
    errno = error;
    return 0;
}

void *SetupDiGetClassDevsW(const void *classGuid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    const char *path = getenv("DGPUFIX_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file)
    {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    struct device_set *set = calloc(1, sizeof *set);
    set->path = strdup(path);
    char *text = NULL;
    size_t size = 0;
    while (getline(&text, &size, file) >= 0)
    {
        text[strcspn(text, "\r\n")] = 0;
        if (!*text)
            continue;
        set->devices = realloc(set->devices, (set->count + 1) * sizeof *set->devices);
        struct device *device = &set->devices[set->count++];
        device->line = strdup(text);
        device->id = strdup(text);
        char *tab = strchr(device->id, '\t');
        device->desc = tab ? (*tab = 0, tab + 1) : "";
        tab = strchr(device->desc, '\t');
        device->present = tab && (*tab = 0, strcmp(tab + 1, "present") == 0);
    }
    free(text);
    fclose(file);
    opened = set;
    errno = 0;
    return set;
}

int SetupDiDestroyDeviceInfoList(struct device_set *set)
{
    if (set == INVALID_HANDLE_VALUE || !set)
        return fail(ERROR_INVALID_DATA);
    for (int i = 0; i < set->count; i++)
    {
        free(set->devices[i].line);
        free(set->devices[i].id);
    }
    if (opened == set)
        opened = NULL;
    free(set->devices);
    free(set->path);
    free(set);
    errno = 0;
    return 1;
}

int SetupDiEnumDeviceInfo(struct device_set *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (index >= (uint32_t)set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    data->devInst = index + 1;
    errno = 0;
    return 1;
}

int SetupDiGetDeviceRegistryPropertyW(struct device_set *set, SP_DEVINFO_DATA *data, uint32_t property,
    uint32_t *type, uint8_t *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    struct device *device = &set->devices[data->devInst - 1];
    const char *value = property == SPDRP_HARDWAREID ? device->id : property == SPDRP_DEVICEDESC ? device->desc : "";
    if (!*value)
        return fail(ERROR_INVALID_DATA);
    /* UTF-16LE, ended by one zero character, and by a second one for REG_MULTI_SZ */
    char wide[2048] = { 0 };
    char *in = (char *)value, *out = wide;
    size_t inLeft = strlen(value), outLeft = sizeof wide - 4;
    iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
    iconv(utf16, &in, &inLeft, &out, &outLeft);
    iconv_close(utf16);
    *type = property == SPDRP_HARDWAREID ? REG_MULTI_SZ : REG_SZ;
    *requiredSize = (uint32_t)(out - wide) + (property == SPDRP_HARDWAREID ? 4 : 2);
    if (*requiredSize > bufferSize)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buffer, wide, *requiredSize);
    errno = 0;
    return 1;
}

int CM_Get_DevNode_Status(int *status, int *problem, uint32_t devInst, int flags)
{
    if (!opened || devInst < 1 || devInst > (uint32_t)opened->count || !opened->devices[devInst - 1].present)
        return errno = CR_NO_SUCH_DEVINST;
    *status = DN_STARTED;
    *problem = 0;
    return errno = CR_SUCCESS;
}

int SetupDiRemoveDevice(struct device_set *set, SP_DEVINFO_DATA *data)
{
    FILE *file = fopen(set->path, "w");
    if (!file)
        return fail(ERROR_ACCESS_DENIED);
    for (int i = 0; i < set->count; i++)
    {
        if (i != (int)data->devInst - 1)
            fprintf(file, "%s\n", set->devices[i].line);
    }
    fclose(file);
    fprintf(stderr, "removed %s\n", set->devices[data->devInst - 1].id);
    errno = 0;
    return 1;
}

uint32_t CM_Locate_DevNode(uint32_t *devInst, const char *deviceId, uint32_t flags)
{
    if (deviceId && *deviceId)
        return errno = CR_NO_SUCH_DEVINST;
    *devInst = ROOT_DEVINST;
    return errno = CR_SUCCESS;
}

uint32_t CM_Reenumerate_DevNode(uint32_t devInst, uint32_t flags)
{
    if (devInst != ROOT_DEVINST)
        return errno = CR_INVALID_DEVNODE;
    fprintf(stderr, "re-enumerated devices\n");
    return errno = CR_SUCCESS;
}
