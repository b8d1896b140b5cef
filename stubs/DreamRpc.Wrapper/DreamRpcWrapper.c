/*
 * Stand-in for the native Dream RPC library "DreamRpc.Wrapper" that USB.Core calls (USB.Core/Umanaged/DreamRpcC.cs).
 * It has exactly the entry points that DreamRpcC.cs declares. It enumerates the LAIR USB devices that sysfs shows
 * (on a machine without them, the ones that umockdev adds from stubs/devices.umockdev) and answers for each device
 * itself: the state of each device lives as long as the process, and every reply is computed from what was set or
 * from the device's description (bcdDevice is the firmware version, idProduct the device type; a product name that
 * holds "AKM" is an AK-codec device, and an IronHeart Foundry's name holds its type: "60-112", "120-212" or "120H").
 * Flash ranges: range 0 is the firmware, then one range per IR position (LFR 4, the others 2).
 */
#include <dirent.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define SYSFS_DEVICES "/sys/bus/usb/devices"
#define LAIR_VENDOR 0x2485
#define PID_LFR 20832
#define MAX_DEVICES 16
#define MAX_POSITIONS 4
#define MAX_BANDS 8
#define BAND_WORDS 8
#define IR_WORDS 9
#define FRAG_WORDS 32
#define FIRMWARE_WORDS 0x8000
#define IR_RANGE_WORDS 0x800

enum { STATUS_SUCCESS = 0, STATUS_INVALID_PROTOCOL = 0xFFFE, STATUS_UNKNOWN_ERROR = 0xFFFF };
enum { RANGE_FIRMWARE = 1, RANGE_SOUNDBANK = 16 };
enum {
    GETVERSION = 0x23E8, GETEQINFO, GETEQBAND, GETIRINFO, GETBOOSTINDEPENDENCE, GETIRFTYPE, GETPOSTEQ,
    SETEQINFO = 0x244C, SETEQBAND, SETIRINFO, SETIRGAIN, SETBOOSTINDEPENDENCE, SETPOSTEQ,
    RESTART = 0x24B0, SAVESETTINGS, ISAK_CODEC, RESETSETTINGS
};

typedef struct {
    int16_t eq_info[MAX_POSITIONS][2];
    int16_t eq_band[MAX_POSITIONS][MAX_BANDS][BAND_WORDS];
    int16_t ir_info[MAX_POSITIONS][IR_WORDS];
    int16_t boost_independence, post_eq;
} Settings;

typedef struct {
    uint32_t start, end, cursor;
    int type;
    bool programming;
    char description[32];
    uint16_t *data;
} Range;

typedef struct {
    char name[64];
    unsigned vid, pid, bcd;
    char manufacturer[128], product[128], serial[128];
    int positions;
    Settings live, saved;
    Range ranges[MAX_POSITIONS + 1];
} Device;

typedef struct { int unused; } DreamRpc;
typedef struct { Device *devices[MAX_DEVICES]; int count, index; } Enumerator;
typedef struct { Device *device; int16_t status; uint32_t reply_words; int16_t reply[MAX_BANDS * BAND_WORDS]; } UsbDevice;
typedef struct { Device *device; } Programmer;

static Device _devices[MAX_DEVICES];
static int _deviceCount;

static void read_attribute(const char *device, const char *attribute, char *out, size_t size)
{
    char path[512];
    out[0] = '\0';
    snprintf(path, sizeof path, SYSFS_DEVICES "/%s/%s", device, attribute);
    FILE *f = fopen(path, "r");
    if (!f) return;
    if (fgets(out, (int)size, f)) out[strcspn(out, "\r\n")] = '\0';
    fclose(f);
}

static unsigned read_hex(const char *device, const char *attribute)
{
    char value[32];
    read_attribute(device, attribute, value, sizeof value);
    return (unsigned)strtoul(value, NULL, 16);
}

static Device *find_or_add_device(const char *name)
{
    for (int i = 0; i < _deviceCount; i++)
        if (strcmp(_devices[i].name, name) == 0) return &_devices[i];
    if (_deviceCount == MAX_DEVICES) return NULL;

    Device *d = &_devices[_deviceCount++];
    memset(d, 0, sizeof *d);
    snprintf(d->name, sizeof d->name, "%s", name);
    d->vid = read_hex(name, "idVendor");
    d->pid = read_hex(name, "idProduct");
    d->bcd = read_hex(name, "bcdDevice");
    read_attribute(name, "manufacturer", d->manufacturer, sizeof d->manufacturer);
    read_attribute(name, "product", d->product, sizeof d->product);
    read_attribute(name, "serial", d->serial, sizeof d->serial);
    d->positions = d->pid == PID_LFR ? 4 : 2;

    for (int i = 0; i <= d->positions; i++) {
        Range *r = &d->ranges[i];
        r->start = i == 0 ? 0 : FIRMWARE_WORDS + (uint32_t)(i - 1) * IR_RANGE_WORDS;
        r->end = r->start + (i == 0 ? FIRMWARE_WORDS : IR_RANGE_WORDS);
        r->type = i == 0 ? RANGE_FIRMWARE : RANGE_SOUNDBANK;
        if (i == 0) snprintf(r->description, sizeof r->description, "Firmware");
        else snprintf(r->description, sizeof r->description, "IR %d", i);
    }
    return d;
}

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

void *GetDreamRpcInterface(uint32_t frameSize)
{
    (void)frameSize;
    return calloc(1, sizeof(DreamRpc));
}

void DreamRpc_Release(void *handle) { free(handle); }

double DreamRpc_GetTimeStamp(void *handle)
{
    (void)handle;
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (double)ts.tv_sec + ts.tv_nsec / 1e9;
}

void *EnumerateCompatibleDevices(void *dreamRpc, uint16_t vendorID, uint16_t productID)
{
    if (!dreamRpc) return NULL;
    Enumerator *e = calloc(1, sizeof *e);
    DIR *dir = opendir(SYSFS_DEVICES);
    if (!dir) return e;

    char *names[256];
    int count = 0;
    struct dirent *entry;
    while ((entry = readdir(dir)) && count < 256) {
        if (entry->d_name[0] != '.') names[count++] = strdup(entry->d_name);
    }
    closedir(dir);
    qsort(names, (size_t)count, sizeof *names, compare_names);

    for (int i = 0; i < count; i++) {
        unsigned vid = read_hex(names[i], "idVendor"), pid = read_hex(names[i], "idProduct");
        bool compatible = vendorID == 0xFFFF ? vid == LAIR_VENDOR : vid == vendorID;
        if (vid && compatible && (productID == 0xFFFF || pid == productID) && e->count < MAX_DEVICES) {
            Device *d = find_or_add_device(names[i]);
            if (d) e->devices[e->count++] = d;
        }
        free(names[i]);
    }
    return e;
}

void Enumerator_Release(void *handle) { free(handle); }

bool Enumerator_IsValid(void *handle) { return handle != NULL; }

void *Enumerator_GetDevice(void *handle)
{
    Enumerator *e = handle;
    if (!e || e->index >= e->count) return NULL;
    UsbDevice *u = calloc(1, sizeof *u);
    u->device = e->devices[e->index];
    return u;
}

bool Enumerator_Next(void *handle)
{
    Enumerator *e = handle;
    if (!e || e->index >= e->count) return false;
    return ++e->index < e->count;
}

void DreamRcm_Release(void *handle) { (void)handle; }

void UsbDevice_Release(void *handle) { free(handle); }
bool UsbDevice_IsValid(void *handle) { return handle && ((UsbDevice *)handle)->device; }
uint32_t UsbDevice_GetVendorID(void *handle) { return ((UsbDevice *)handle)->device->vid; }
uint32_t UsbDevice_GetProductID(void *handle) { return ((UsbDevice *)handle)->device->pid; }
uint32_t UsbDevice_GetDeviceReleaseNumber(void *handle) { return ((UsbDevice *)handle)->device->bcd; }
const char *UsbDevice_ManufactureName(void *handle) { return ((UsbDevice *)handle)->device->manufacturer; }
const char *UsbDevice_GetProductName(void *handle) { return ((UsbDevice *)handle)->device->product; }
const char *UsbDevice_GetSerialNumber(void *handle) { return ((UsbDevice *)handle)->device->serial; }
uint32_t UsbDevice_GetReplyWordCount(void *handle) { return ((UsbDevice *)handle)->reply_words; }
int16_t UsbDevice_GetReplyStatus(void *handle) { return ((UsbDevice *)handle)->status; }
void *UsbDevice_GetReply(void *handle) { return ((UsbDevice *)handle)->reply_words ? ((UsbDevice *)handle)->reply : NULL; }

static int16_t foundry_type(const Device *d)
{
    if (strstr(d->product, "120H")) return 2;
    if (strstr(d->product, "120-212")) return 1;
    if (strstr(d->product, "60-112")) return 0;
    return -1;
}

static void reply(UsbDevice *u, const int16_t *words, uint32_t count)
{
    memcpy(u->reply, words, count * sizeof *words);
    u->reply_words = count;
}

/* Answers one request; returns the reply status. */
static int transact(UsbDevice *u, uint16_t request, const int16_t *p, uint32_t n)
{
    Device *d = u->device;
    Settings *s = &d->live;
    int pos = n > 0 ? p[0] : -1, band = n > 1 ? p[1] : -1;
    bool posOk = pos >= 0 && pos < d->positions, bandOk = band >= 0 && band < MAX_BANDS;
    int16_t word;

    switch (request) {
    case GETVERSION: word = (int16_t)d->bcd; reply(u, &word, 1); return STATUS_SUCCESS;
    case GETBOOSTINDEPENDENCE: reply(u, &s->boost_independence, 1); return STATUS_SUCCESS;
    case GETPOSTEQ: reply(u, &s->post_eq, 1); return STATUS_SUCCESS;
    case GETIRFTYPE: word = foundry_type(d); reply(u, &word, 1); return STATUS_SUCCESS;
    case GETEQINFO:
        if (n != 1 || !posOk) return STATUS_UNKNOWN_ERROR;
        reply(u, s->eq_info[pos], 2); return STATUS_SUCCESS;
    case GETEQBAND:
        if (n != 2 || !posOk || !bandOk) return STATUS_UNKNOWN_ERROR;
        reply(u, s->eq_band[pos][band], BAND_WORDS); return STATUS_SUCCESS;
    case GETIRINFO:
        if (n != 1 || !posOk) return STATUS_UNKNOWN_ERROR;
        reply(u, s->ir_info[pos], IR_WORDS); return STATUS_SUCCESS;
    case SETEQINFO:
        if (n != 3 || !posOk) return STATUS_UNKNOWN_ERROR;
        memcpy(s->eq_info[pos], p + 1, 2 * sizeof *p); return STATUS_SUCCESS;
    case SETEQBAND:
        if (n != 2 + BAND_WORDS || !posOk || !bandOk) return STATUS_UNKNOWN_ERROR;
        memcpy(s->eq_band[pos][band], p + 2, BAND_WORDS * sizeof *p); return STATUS_SUCCESS;
    case SETIRINFO:
        if (n != 1 + IR_WORDS || !posOk) return STATUS_UNKNOWN_ERROR;
        memcpy(s->ir_info[pos], p + 1, IR_WORDS * sizeof *p); return STATUS_SUCCESS;
    case SETIRGAIN:
        if (n != 2 || !posOk) return STATUS_UNKNOWN_ERROR;
        s->ir_info[pos][IR_WORDS - 1] = p[1]; return STATUS_SUCCESS;
    case SETBOOSTINDEPENDENCE:
        if (n != 1) return STATUS_UNKNOWN_ERROR;
        s->boost_independence = p[0]; return STATUS_SUCCESS;
    case SETPOSTEQ:
        if (n != 1) return STATUS_UNKNOWN_ERROR;
        s->post_eq = p[0]; return STATUS_SUCCESS;
    case RESTART: d->live = d->saved; return STATUS_SUCCESS;
    case SAVESETTINGS: d->saved = d->live; return STATUS_SUCCESS;
    case RESETSETTINGS: memset(&d->live, 0, sizeof d->live); return STATUS_SUCCESS;
    case ISAK_CODEC: return strstr(d->product, "AKM") ? STATUS_SUCCESS : STATUS_INVALID_PROTOCOL;
    default: return STATUS_INVALID_PROTOCOL;
    }
}

bool UsbDevice_UsbTransact(void *handle, uint16_t wRequest, void *paramBlock, uint32_t paramSize,
                           void *dataBlock, uint32_t dataFragByteSize, uint32_t dataFragCount)
{
    (void)dataBlock; (void)dataFragByteSize; (void)dataFragCount;
    UsbDevice *u = handle;
    if (!u || !u->device || (paramSize && !paramBlock)) return false;
    u->reply_words = 0;
    u->status = (int16_t)transact(u, wRequest, paramBlock, paramSize / sizeof(int16_t));
    return true;
}

void *DreamRpc_GetProgrammer(void *handle, void *usbDevice)
{
    if (!handle || !usbDevice) return NULL;
    Programmer *p = calloc(1, sizeof *p);
    p->device = ((UsbDevice *)usbDevice)->device;
    return p;
}

void DreamProgrammer_Release(void *handle) { free(handle); }
uint32_t DreamProgrammer_GetFragWordSize(void *handle) { (void)handle; return FRAG_WORDS; }
uint32_t DreamProgrammer_GetNumRanges(void *handle) { return (uint32_t)((Programmer *)handle)->device->positions + 1; }
bool DreamProgrammer_ProgrammingDone(void *handle) { return handle != NULL; }

void *DreamProgrammer_GetRange(void *handle, int32_t iRange)
{
    Device *d = ((Programmer *)handle)->device;
    return iRange >= 0 && iRange <= d->positions ? &d->ranges[iRange] : NULL;
}

/* A range belongs to its device for the life of the process. */
void RangeInfo_Release(void *handle) { (void)handle; }
int64_t RangeInfo_GetRangeStart(void *handle) { return ((Range *)handle)->start; }
int64_t RangeInfo_GetRangeEnd(void *handle) { return ((Range *)handle)->end; }
int32_t RangeInfo_GetType(void *handle) { return ((Range *)handle)->type; }
const char *RangeInfo_GetDescription(void *handle) { return ((Range *)handle)->description; }
uint32_t RangeInfo_GetFragWordSize(void *handle) { (void)handle; return FRAG_WORDS; }

bool RangeInfo_ProgramBegin(void *handle, uint32_t address)
{
    Range *r = handle;
    if (address < r->start || address >= r->end) return false;
    if (!r->data) r->data = calloc(r->end - r->start, sizeof *r->data);
    r->cursor = address;
    r->programming = true;
    return true;
}

bool RangeInfo_ProgramBlock(void *handle, void *blockData, uint32_t fragWordSize, uint32_t numFrags)
{
    Range *r = handle;
    uint32_t words = fragWordSize * numFrags;
    if (!r->programming || !blockData || r->cursor + words > r->end) return false;
    memcpy(r->data + (r->cursor - r->start), blockData, words * sizeof *r->data);
    r->cursor += words;
    return true;
}

bool RangeInfo_ProgramEnd(void *handle)
{
    Range *r = handle;
    bool wasProgramming = r->programming;
    r->programming = false;
    return wasProgramming;
}

bool RangeInfo_ProgrammingDone(void *handle) { return !((Range *)handle)->programming; }
