/*
 * Battery device stand-in. Not a driver: on Windows, AccuInfo talks to the battery class driver
 * through kernel32 and setupapi; under Mono neither exists, so this library exports exactly the
 * entry points the program calls (AttachConsole, GetSystemPowerStatus, CreateFileW,
 * DeviceIoControl, CloseHandle, and the SetupDi calls that list battery device interfaces), with
 * Windows' codes, struct layouts, units and "unknown" values, and answers them from the machine
 * file (stubs/machine.ini, or the file that ACCUINFO_MACHINE names), read again at every call.
 * A key left out of the file is a value the machine does not report. Errors go to errno, which
 * Mono hands to Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_FUNCTION 1
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784

#define IOCTL_BATTERY_QUERY_TAG 0x294040
#define IOCTL_BATTERY_QUERY_INFORMATION 0x294044
#define IOCTL_BATTERY_QUERY_STATUS 0x29404C

#define BATTERY_UNKNOWN 0xFFFFFFFFu
#define BATTERY_UNKNOWN_RATE ((int32_t)0x80000000)

#define MAX_BATTERIES 8
#define MAX_KEYS 40
#define HANDLE_BASE 0x1000
#define DEVICE_SET ((void *)0x2000)

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct {
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    int32_t BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;
typedef struct {
    uint32_t Capabilities; uint8_t Technology, Reserved[3]; uint8_t Chemistry[4];
    uint32_t DesignedCapacity, FullChargedCapacity, DefaultAlert1, DefaultAlert2, CriticalBias, CycleCount;
} BATTERY_INFORMATION;
typedef struct { uint32_t BatteryTag, InformationLevel; int32_t AtRate; } BATTERY_QUERY_INFORMATION;
typedef struct { uint32_t BatteryTag, Timeout, PowerState, LowCapacity, HighCapacity; } BATTERY_WAIT_STATUS;
typedef struct { uint32_t PowerState, Capacity, Voltage; int32_t Rate; } BATTERY_STATUS;
typedef struct { uint8_t Day, Month; uint16_t Year; } BATTERY_MANUFACTURE_DATE;

typedef struct { int count; char key[MAX_KEYS][32]; char value[MAX_KEYS][128]; } section;
typedef struct { section system; int batteries; section battery[MAX_BATTERIES]; } machine;

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n')) *--e = 0;
    return s;
}

/* The machine file: [system] and one [battery] per slot, "key = value" lines, ';' starts a comment. */
static machine *load(void)
{
    machine *m = calloc(1, sizeof *m);
    const char *path = getenv("ACCUINFO_MACHINE");
    FILE *f = path ? fopen(path, "r") : NULL;
    section *cur = NULL;
    char line[256];
    while (f && fgets(line, sizeof line, f)) {
        char *c = strchr(line, ';');
        if (c) *c = 0;
        char *s = trim(line), *eq = strchr(s, '=');
        if (strcasecmp(s, "[system]") == 0) cur = &m->system;
        else if (strcasecmp(s, "[battery]") == 0) cur = m->batteries < MAX_BATTERIES ? &m->battery[m->batteries++] : NULL;
        else if (eq && cur && cur->count < MAX_KEYS) {
            *eq = 0;
            snprintf(cur->key[cur->count], sizeof cur->key[0], "%s", trim(s));
            snprintf(cur->value[cur->count], sizeof cur->value[0], "%s", trim(eq + 1));
            cur->count++;
        }
    }
    if (f) fclose(f);
    return m;
}

static const char *get(const section *s, const char *key)
{
    for (int i = 0; i < s->count; i++)
        if (strcasecmp(s->key[i], key) == 0) return s->value[i];
    return NULL;
}

static uint32_t num(const section *s, const char *key, uint32_t missing)
{
    const char *v = get(s, key);
    return v ? (uint32_t)strtoll(v, NULL, 0) : missing;
}

static int has_word(const section *s, const char *key, const char *word)
{
    const char *v = get(s, key);
    size_t n = strlen(word);
    for (const char *p = v; p && (p = strstr(p, word)); p += n)
        if ((p == v || p[-1] == ' ') && (p[n] == 0 || p[n] == ' ')) return 1;
    return 0;
}

static uint32_t power_state(const section *b)
{
    return (has_word(b, "state", "online") ? 1 : 0) | (has_word(b, "state", "discharging") ? 2 : 0) |
           (has_word(b, "state", "charging") ? 4 : 0) | (has_word(b, "state", "critical") ? 8 : 0);
}

static int fail(machine *m, int error)
{
    free(m);
    errno = error;
    return 0;
}

/* ---------------- kernel32 ---------------- */

int AttachConsole(uint32_t process_id)
{
    (void)process_id;
    return 1;   /* the console is already this process's own */
}

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *s)
{
    machine *m = load();
    const section *sys = &m->system;
    uint32_t percent = num(sys, "percent", 255);
    s->ACLineStatus = (uint8_t)num(sys, "ac", 255);
    if (m->batteries == 0) s->BatteryFlag = 128;   /* no system battery */
    else {
        s->BatteryFlag = 0;
        for (int i = 0; i < m->batteries; i++)
            if (power_state(&m->battery[i]) & 4) s->BatteryFlag |= 8;
        if (percent != 255) s->BatteryFlag |= percent > 66 ? 1 : percent < 5 ? 4 : percent < 33 ? 2 : 0;
    }
    s->BatteryLifePercent = (uint8_t)percent;
    s->SystemStatusFlag = (uint8_t)num(sys, "saver", 0);
    s->BatteryLifeTime = (int32_t)num(sys, "lifetime", BATTERY_UNKNOWN);
    s->BatteryFullLifeTime = (int32_t)num(sys, "full_lifetime", BATTERY_UNKNOWN);
    free(m);
    return 1;
}

/* Device paths are \\?\acpi#pnp0c0a#N#{72631e54-78a4-11d0-bcf7-00aa00b7b32a}, N the slot from 1. */
void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                  uint32_t flags, void *template_file)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    char path[128] = "";
    for (int i = 0; name[i] && i < 127; i++) path[i] = (char)name[i];
    machine *m = load();
    const char *at = strstr(path, "pnp0c0a#");
    int slot = at ? atoi(at + 8) : 0;
    int batteries = m->batteries;
    free(m);
    if (slot < 1 || slot > batteries) {
        errno = ERROR_FILE_NOT_FOUND;
        return (void *)(intptr_t)-1;
    }
    return (void *)(intptr_t)(HANDLE_BASE + slot - 1);
}

int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}

static int put_string(const char *value, void *out, uint32_t out_size, uint32_t *returned)
{
    uint32_t n = (uint32_t)strlen(value) + 1;
    if (out_size < n * 2) return ERROR_INSUFFICIENT_BUFFER;
    for (uint32_t i = 0; i < n; i++) ((uint16_t *)out)[i] = (uint8_t)value[i];
    *returned = n * 2;
    return 0;
}

static int put(const void *value, uint32_t size, void *out, uint32_t out_size, uint32_t *returned)
{
    if (out_size < size) return ERROR_INSUFFICIENT_BUFFER;
    memcpy(out, value, size);
    *returned = size;
    return 0;
}

static const char *info_keys[] = { "capabilities", "technology", "chemistry", "designed_capacity", "full_charged_capacity",
                                   "default_alert1", "default_alert2", "critical_bias", "cycle_count" };

static int query_information(const section *b, uint32_t level, void *out, uint32_t out_size, uint32_t *returned)
{
    switch (level) {
    case 0: {   /* BatteryInformation: answered when the pack reports any of its fields */
        int any = 0;
        for (size_t i = 0; i < sizeof info_keys / sizeof *info_keys; i++) any |= get(b, info_keys[i]) != NULL;
        if (!any) return ERROR_INVALID_FUNCTION;
        BATTERY_INFORMATION bi = { num(b, "capabilities", 0), (uint8_t)num(b, "technology", 0), { 0 }, { 0 },
                                   num(b, "designed_capacity", 0), num(b, "full_charged_capacity", 0),
                                   num(b, "default_alert1", 0), num(b, "default_alert2", 0),
                                   num(b, "critical_bias", 0), num(b, "cycle_count", 0) };
        const char *chem = get(b, "chemistry");
        if (chem) memcpy(bi.Chemistry, chem, strnlen(chem, 4));
        return put(&bi, sizeof bi, out, out_size, returned);
    }
    case 2: {   /* BatteryTemperature, tenths of a kelvin */
        if (!get(b, "temperature")) return ERROR_INVALID_FUNCTION;
        uint32_t t = num(b, "temperature", 0);
        return put(&t, sizeof t, out, out_size, returned);
    }
    case 3: {   /* BatteryEstimatedTime, seconds */
        uint32_t t = num(b, "estimated_time", BATTERY_UNKNOWN);
        return put(&t, sizeof t, out, out_size, returned);
    }
    case 5: {   /* BatteryManufactureDate */
        const char *v = get(b, "manufacture_date");
        int y, mo, d;
        if (!v || sscanf(v, "%d-%d-%d", &y, &mo, &d) != 3) return ERROR_INVALID_FUNCTION;
        BATTERY_MANUFACTURE_DATE date = { (uint8_t)d, (uint8_t)mo, (uint16_t)y };
        return put(&date, sizeof date, out, out_size, returned);
    }
    case 4: case 6: case 7: case 8: {
        static const char *keys[] = { "device_name", NULL, "manufacturer", "unique_id", "serial_number" };
        const char *v = get(b, keys[level - 4]);
        return v ? put_string(v, out, out_size, returned) : ERROR_INVALID_FUNCTION;
    }
    default:
        return ERROR_INVALID_FUNCTION;
    }
}

int DeviceIoControl(void *handle, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size,
                    uint32_t *returned, void *overlapped)
{
    (void)overlapped;
    machine *m = load();
    intptr_t slot = (intptr_t)handle - HANDLE_BASE;
    if (slot < 0 || slot >= m->batteries) return fail(m, ERROR_INVALID_HANDLE);
    const section *b = &m->battery[slot];
    uint32_t tag = num(b, "present", 1) ? (uint32_t)slot + 1 : 0;
    int error = 0;
    *returned = 0;

    switch (code) {
    case IOCTL_BATTERY_QUERY_TAG:
        if (in_size < 4) error = ERROR_INVALID_PARAMETER;
        else if (out_size < 4) error = ERROR_INSUFFICIENT_BUFFER;
        else {
            memcpy(out, &tag, 4);
            if (tag) *returned = 4;
            else error = ERROR_FILE_NOT_FOUND;   /* no battery in this slot */
        }
        break;
    case IOCTL_BATTERY_QUERY_INFORMATION: {
        const BATTERY_QUERY_INFORMATION *q = in;
        if (in_size < sizeof *q) error = ERROR_INVALID_PARAMETER;
        else if (!tag || q->BatteryTag != tag) error = ERROR_FILE_NOT_FOUND;
        else error = query_information(b, q->InformationLevel, out, out_size, returned);
        break;
    }
    case IOCTL_BATTERY_QUERY_STATUS: {
        const BATTERY_WAIT_STATUS *w = in;
        if (in_size < sizeof *w) error = ERROR_INVALID_PARAMETER;
        else if (!tag || w->BatteryTag != tag) error = ERROR_FILE_NOT_FOUND;
        else {
            BATTERY_STATUS st = { power_state(b), num(b, "capacity", BATTERY_UNKNOWN), num(b, "voltage", BATTERY_UNKNOWN),
                                  (int32_t)num(b, "rate", (uint32_t)BATTERY_UNKNOWN_RATE) };
            error = put(&st, sizeof st, out, out_size, returned);
        }
        break;
    }
    default:
        error = ERROR_INVALID_FUNCTION;
    }
    free(m);
    if (error) errno = error;
    return !error;
}

/* ---------------- setupapi ---------------- */

void *SetupDiGetClassDevsW(const GUID *class_guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    (void)class_guid; (void)enumerator; (void)parent; (void)flags;
    return DEVICE_SET;
}

static int interfaces(void)
{
    machine *m = load();
    int n = num(&m->system, "ioctl", 1) ? m->batteries : 0;
    free(m);
    return n;
}

int SetupDiEnumDeviceInterfaces(void *set, void *device, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    (void)device;
    if (set != DEVICE_SET) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (data->cbSize != sizeof *data) { errno = ERROR_INVALID_USER_BUFFER; return 0; }
    if (index >= (uint32_t)interfaces()) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    data->InterfaceClassGuid = *guid;
    data->Flags = 1;   /* SPINT_ACTIVE */
    data->Reserved = index + 1;
    return 1;
}

int SetupDiGetDeviceInterfaceDetailW(void *set, SP_DEVICE_INTERFACE_DATA *data, void *detail, uint32_t size,
                                     uint32_t *required, void *device)
{
    (void)device;
    if (set != DEVICE_SET || !data->Reserved) { errno = ERROR_INVALID_PARAMETER; return 0; }
    char path[128];
    snprintf(path, sizeof path, "\\\\?\\acpi#pnp0c0a#%u#{72631e54-78a4-11d0-bcf7-00aa00b7b32a}", (unsigned)data->Reserved);
    uint32_t need = 4 + 2 * ((uint32_t)strlen(path) + 1);
    if (required) *required = need;
    if (!detail || size < need) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    if (*(uint32_t *)detail != (sizeof(void *) == 8 ? 8 : 6)) { errno = ERROR_INVALID_USER_BUFFER; return 0; }
    uint32_t ignored;
    put_string(path, (char *)detail + 4, size - 4, &ignored);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    return set == DEVICE_SET;
}
