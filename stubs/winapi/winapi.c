/*
 * Stand-in for the Windows host (user32, kernel32, advapi32 incl. the credential store, powrprof, shell32, wininet) under Mono.
 * The project's own P/Invoke declarations stay as they are on Windows; Mono's dllmap
 * (winapi.dll.config, copied beside each assembly that calls Windows) sends the calls here.
 * Each setting keeps, in this process, the value it was last given, so capture and apply of
 * the settings modules run unchanged. Built by build/stubs/WinApi.targets with gcc.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/sysinfo.h>
#include <ifaddrs.h>
#include <net/if.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef struct { uint8_t b[16]; } GUID;

/* ---- user32: SystemParametersInfo, GetSystemMetrics, caret blink ---- */
#define SPI_GETKEYBOARDSPEED 0x000A
#define SPI_SETKEYBOARDSPEED 0x000B
#define SPI_GETKEYBOARDDELAY 0x0016
#define SPI_SETKEYBOARDDELAY 0x0017
#define SPI_SETMOUSEBUTTONSWAP 0x0021
#define SPI_GETMOUSEKEYS 0x0036
#define SPI_SETMOUSEKEYS 0x0037
#define SPI_GETHIGHCONTRAST 0x0042
#define SPI_SETHIGHCONTRAST 0x0043
#define SM_SWAPBUTTON 23

static int keyboard_speed = 31, keyboard_delay = 1, mouse_swap = 0;
static DWORD caret_blink = 530;
static int32_t mouse_keys[7] = { 28, 0, 0, 0, 0, 0, 0 };
static struct { uint32_t size; int32_t flags; WCHAR *scheme; } high_contrast;
/* Windows names a default scheme even while high contrast is off. */
static WCHAR high_contrast_scheme[256] = u"High Contrast #1";

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

BOOL SystemParametersInfo(DWORD action, DWORD param, void *pv, DWORD winIni)
{
    switch (action) {
    case SPI_GETKEYBOARDSPEED: *(int *)pv = keyboard_speed; return 1;
    case SPI_SETKEYBOARDSPEED: keyboard_speed = (int)param; return 1;
    case SPI_GETKEYBOARDDELAY: *(int *)pv = keyboard_delay; return 1;
    case SPI_SETKEYBOARDDELAY: keyboard_delay = (int)param; return 1;
    case SPI_SETMOUSEBUTTONSWAP: mouse_swap = param != 0; return 1;
    case SPI_GETMOUSEKEYS: memcpy((char *)pv + 4, &mouse_keys[1], sizeof mouse_keys - 4); return 1;
    case SPI_SETMOUSEKEYS: memcpy(&mouse_keys[1], (char *)pv + 4, sizeof mouse_keys - 4); return 1;
    case SPI_GETHIGHCONTRAST:
        high_contrast.scheme = high_contrast_scheme;
        memcpy((char *)pv + 4, &high_contrast.flags, 4);
        memcpy((char *)pv + 8, &high_contrast.scheme, sizeof(WCHAR *));
        return 1;
    case SPI_SETHIGHCONTRAST: {
        WCHAR *scheme;
        memcpy(&high_contrast.flags, (char *)pv + 4, 4);
        memcpy(&scheme, (char *)pv + 8, sizeof scheme);
        size_t n = wlen(scheme);
        if (n >= sizeof high_contrast_scheme / sizeof(WCHAR)) return 0;
        memcpy(high_contrast_scheme, scheme, n * sizeof(WCHAR));
        high_contrast_scheme[n] = 0;
        return 1;
    }
    }
    return 0;
}

int GetSystemMetrics(int index) { return index == SM_SWAPBUTTON ? mouse_swap : 0; }
DWORD GetCaretBlinkTime(void) { return caret_blink; }
BOOL SetCaretBlinkTime(DWORD ms) { caret_blink = ms; return 1; }

/* ---- kernel32 ---- */
static WCHAR computer_names[8][64];

/* Drive C: only: the system drive of this machine. */
DWORD GetLogicalDrives(void) { return 1u << 2; }
DWORD GetLastError(void) { return 0; }
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }
BOOL CloseHandle(void *handle) { return 1; }
void *LocalFree(void *mem) { free(mem); return NULL; }

BOOL SetComputerNameExW(int format, const WCHAR *name)
{
    size_t n = wlen(name);
    if (format < 0 || format >= 8 || n == 0 || n >= 64) return 0;
    memcpy(computer_names[format], name, (n + 1) * sizeof(WCHAR));
    return 1;
}

/* DYNAMIC_TIME_ZONE_INFORMATION: 432 bytes; the time zone starts as UTC. */
#define DTZI_SIZE 432
#define DTZI_KEY_OFFSET 172
static uint8_t time_zone[DTZI_SIZE];
static int time_zone_set;

DWORD GetDynamicTimeZoneInformation(void *info)
{
    if (!time_zone_set) {
        static const char key[] = "UTC";
        for (size_t i = 0; i < sizeof key - 1; i++) time_zone[DTZI_KEY_OFFSET + 2 * i] = (uint8_t)key[i];
        time_zone_set = 1;
    }
    memcpy(info, time_zone, DTZI_SIZE);
    return 0;
}

BOOL SetDynamicTimeZoneInformation(const void *info)
{
    memcpy(time_zone, info, DTZI_SIZE);
    time_zone_set = 1;
    return 1;
}

/* MEMORYSTATUSEX from sysinfo(2). */
typedef struct { DWORD length, load; uint64_t totalPhys, availPhys, totalPage, availPage, totalVirtual, availVirtual, availExtended; } MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    struct sysinfo info;
    if (sysinfo(&info) != 0) return 0;
    status->totalPhys = (uint64_t)info.totalram * info.mem_unit;
    status->availPhys = (uint64_t)(info.freeram + info.bufferram) * info.mem_unit;
    status->totalPage = status->totalPhys + (uint64_t)info.totalswap * info.mem_unit;
    status->availPage = status->availPhys + (uint64_t)info.freeswap * info.mem_unit;
    status->totalVirtual = status->totalPage;
    status->availVirtual = status->availPage;
    status->availExtended = 0;
    status->load = status->totalPhys ? (DWORD)(100 - status->availPhys * 100 / status->totalPhys) : 0;
    return 1;
}

/* SYSTEM_POWER_STATUS of a desktop on mains power without a battery. */
typedef struct { uint8_t acLineStatus, batteryFlag, batteryLifePercent, reserved; int32_t batteryLifeTime, batteryFullLifeTime; } SYSTEM_POWER_STATUS;

BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    status->acLineStatus = 1;
    status->batteryFlag = 128;
    status->batteryLifePercent = 255;
    status->reserved = 0;
    status->batteryLifeTime = -1;
    status->batteryFullLifeTime = -1;
    return 1;
}

/* ---- shell32: the known folders of the user, under $HOME ---- */
static const struct { uint8_t id[16]; const char *folder; } known_folders[] = {
    { { 0x90, 0xE2, 0x4D, 0x37, 0x3F, 0x12, 0x65, 0x45, 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B }, "Downloads" },
    { { 0x8F, 0x85, 0x6C, 0x5E, 0x22, 0x0E, 0x60, 0x47, 0x9A, 0xFE, 0xEA, 0x33, 0x17, 0xB6, 0x71, 0x73 }, "" },
    { { 0x3A, 0xCC, 0xBF, 0xB4, 0x2C, 0xDB, 0x4C, 0x42, 0xB0, 0x29, 0x7F, 0xE9, 0x9A, 0x87, 0xC6, 0x41 }, "Desktop" },
    { { 0xD0, 0x9A, 0xD3, 0xFD, 0x8F, 0x23, 0xAF, 0x46, 0xAD, 0xB4, 0x6C, 0x85, 0x48, 0x03, 0x69, 0xC7 }, "Documents" },
    { { 0x71, 0xD5, 0xD8, 0x4B, 0x19, 0x6D, 0xD3, 0x48, 0xBE, 0x97, 0x42, 0x22, 0x20, 0x08, 0x0E, 0x43 }, "Music" },
    { { 0x30, 0x81, 0xE2, 0x33, 0x1E, 0x4E, 0x76, 0x46, 0x83, 0x5A, 0x98, 0x39, 0x5C, 0x3B, 0xC3, 0xBB }, "Pictures" },
    { { 0x1D, 0x9B, 0x98, 0x18, 0xB5, 0x99, 0x5B, 0x45, 0x84, 0x1C, 0xAB, 0x7C, 0x74, 0xE4, 0xDD, 0xFC }, "Videos" },
    { { 0x54, 0x48, 0x78, 0x56, 0xCB, 0xC6, 0x2B, 0x46, 0x81, 0x69, 0x88, 0xE3, 0x50, 0xAC, 0xB8, 0x82 }, "Contacts" },
    { { 0x61, 0xF7, 0x77, 0x17, 0xAD, 0x68, 0x8A, 0x4D, 0x87, 0xBD, 0x30, 0xB7, 0x59, 0xFA, 0x33, 0xDD }, "Favorites" },
};

/* The folder as a UTF-16 string the caller frees with CoTaskMemFree; E_FAIL for other ids. */
int32_t SHGetKnownFolderPath(const GUID *id, DWORD flags, void *token, WCHAR **path)
{
    const char *home = getenv("HOME");
    char buffer[1024];
    for (size_t i = 0; i < sizeof known_folders / sizeof known_folders[0]; i++) {
        if (memcmp(known_folders[i].id, id, 16)) continue;
        int n = snprintf(buffer, sizeof buffer, "%s%s%s", home ? home : "", *known_folders[i].folder ? "/" : "", known_folders[i].folder);
        if (n < 0 || (size_t)n >= sizeof buffer) break;
        *path = malloc((n + 1) * sizeof(WCHAR));
        for (int c = 0; c <= n; c++) (*path)[c] = (uint8_t)buffer[c];
        return 0;
    }
    *path = NULL;
    return (int32_t)0x80004005;
}

/* ---- advapi32: token privileges (granted) ---- */
BOOL OpenProcessToken(void *process, DWORD access, void **token) { *token = (void *)(intptr_t)1; return 1; }
BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, int64_t *luid) { *luid = (int64_t)wlen(name); return name != NULL; }
BOOL AdjustTokenPrivileges(void *token, BOOL disableAll, void *state, DWORD length, void *previous, DWORD *returned) { return 1; }

/* ---- powrprof: power schemes, each with AC and DC values per setting ---- */
#define MAX_SCHEMES 16
#define MAX_VALUES 8
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259

struct value { GUID setting; DWORD ac, dc; };
struct scheme { GUID guid; WCHAR name[128]; struct value values[MAX_VALUES]; int count; };
static struct scheme schemes[MAX_SCHEMES];
static int scheme_count, active_scheme;

static void init_schemes(void)
{
    /* Balanced: 381b4222-f694-41f0-9685-ff5bb260df2e, as a Guid lays it out in memory. */
    static const GUID balanced = { { 0x22, 0x42, 0x1b, 0x38, 0x94, 0xf6, 0xf0, 0x41, 0x96, 0x85, 0xff, 0x5b, 0xb2, 0x60, 0xdf, 0x2e } };
    static const char name[] = "Balanced";
    if (scheme_count) return;
    schemes[0].guid = balanced;
    for (size_t i = 0; i < sizeof name; i++) schemes[0].name[i] = (WCHAR)name[i];
    scheme_count = 1;
}

static struct scheme *find_scheme(const GUID *guid)
{
    init_schemes();
    for (int i = 0; i < scheme_count; i++)
        if (!memcmp(&schemes[i].guid, guid, sizeof *guid)) return &schemes[i];
    return NULL;
}

static struct value *find_value(struct scheme *s, const GUID *setting, int create)
{
    for (int i = 0; i < s->count; i++)
        if (!memcmp(&s->values[i].setting, setting, sizeof *setting)) return &s->values[i];
    if (!create || s->count == MAX_VALUES) return NULL;
    memset(&s->values[s->count], 0, sizeof s->values[0]);
    s->values[s->count].setting = *setting;
    return &s->values[s->count++];
}

static GUID *new_guid_copy(const GUID *guid)
{
    GUID *copy = malloc(sizeof *copy);
    *copy = *guid;
    return copy;
}

DWORD PowerGetActiveScheme(void *root, GUID **active)
{
    init_schemes();
    *active = new_guid_copy(&schemes[active_scheme].guid);
    return ERROR_SUCCESS;
}

DWORD PowerSetActiveScheme(void *root, const GUID *guid)
{
    struct scheme *s = find_scheme(guid);
    if (!s) return ERROR_FILE_NOT_FOUND;
    active_scheme = (int)(s - schemes);
    return ERROR_SUCCESS;
}

static DWORD read_value(const GUID *scheme, const GUID *setting, DWORD *out, int ac)
{
    struct scheme *s = find_scheme(scheme);
    if (!s) return ERROR_FILE_NOT_FOUND;
    struct value *v = find_value(s, setting, 0);
    *out = v ? (ac ? v->ac : v->dc) : 0;
    return ERROR_SUCCESS;
}

static DWORD write_value(const GUID *scheme, const GUID *setting, DWORD value, int ac)
{
    struct scheme *s = find_scheme(scheme);
    if (!s) return ERROR_FILE_NOT_FOUND;
    struct value *v = find_value(s, setting, 1);
    if (!v) return ERROR_INVALID_PARAMETER;
    if (ac) v->ac = value; else v->dc = value;
    return ERROR_SUCCESS;
}

DWORD PowerReadACValueIndex(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting, DWORD *value) { return read_value(scheme, setting, value, 1); }
DWORD PowerReadDCValueIndex(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting, DWORD *value) { return read_value(scheme, setting, value, 0); }
DWORD PowerWriteACValueIndex(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting, DWORD value) { return write_value(scheme, setting, value, 1); }
DWORD PowerWriteDCValueIndex(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting, DWORD value) { return write_value(scheme, setting, value, 0); }

/* Lists the schemes (ACCESS_SCHEME) only. */
DWORD PowerEnumerate(void *root, const GUID *scheme, const GUID *subgroup, DWORD flags, DWORD index, GUID *buffer, DWORD *size)
{
    init_schemes();
    if (index >= (DWORD)scheme_count) return ERROR_NO_MORE_ITEMS;
    if (*size < sizeof(GUID)) return ERROR_MORE_DATA;
    *buffer = schemes[index].guid;
    *size = sizeof(GUID);
    return ERROR_SUCCESS;
}

DWORD PowerReadFriendlyName(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting, uint8_t *buffer, DWORD *size)
{
    struct scheme *s = find_scheme(scheme);
    if (!s) return ERROR_FILE_NOT_FOUND;
    DWORD needed = (DWORD)((wlen(s->name) + 1) * sizeof(WCHAR));
    if (buffer && *size < needed) { *size = needed; return ERROR_MORE_DATA; }
    if (buffer) memcpy(buffer, s->name, needed);
    *size = needed;
    return ERROR_SUCCESS;
}

DWORD PowerWriteFriendlyName(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting, const uint8_t *buffer, DWORD size)
{
    struct scheme *s = find_scheme(scheme);
    if (!s) return ERROR_FILE_NOT_FOUND;
    if (size > sizeof s->name - sizeof(WCHAR)) return ERROR_INVALID_PARAMETER;
    memset(s->name, 0, sizeof s->name);
    memcpy(s->name, buffer, size);
    return ERROR_SUCCESS;
}

/* The copy gets a new id: the source's with its last bytes counting the schemes. */
DWORD PowerDuplicateScheme(void *root, const GUID *source, GUID **destination)
{
    struct scheme *s = find_scheme(source);
    if (!s) return ERROR_FILE_NOT_FOUND;
    if (scheme_count == MAX_SCHEMES) return ERROR_INVALID_PARAMETER;
    struct scheme *copy = &schemes[scheme_count];
    *copy = *s;
    copy->guid.b[15] ^= (uint8_t)(0x80 | scheme_count);
    copy->guid.b[14] ^= 0x5a;
    scheme_count++;
    *destination = new_guid_copy(&copy->guid);
    return ERROR_SUCCESS;
}

/* ---- wininet: connected while a network interface other than loopback is up ---- */
#define INTERNET_CONNECTION_LAN 0x02
#define INTERNET_CONNECTION_OFFLINE 0x20

BOOL InternetGetConnectedState(DWORD *flags, DWORD reserved)
{
    struct ifaddrs *list, *i;
    int up = 0;
    if (getifaddrs(&list) == 0) {
        for (i = list; i; i = i->ifa_next)
            if ((i->ifa_flags & IFF_UP) && (i->ifa_flags & IFF_RUNNING) && !(i->ifa_flags & IFF_LOOPBACK)) up = 1;
        freeifaddrs(list);
    }
    *flags = up ? INTERNET_CONNECTION_LAN : INTERNET_CONNECTION_OFFLINE;
    return up;
}

/* ---- advapi32: the credential store, kept in this process (CredWriteW, CredReadW, CredDelete,
   CredEnumerate, CredFree); each answer is one block that CredFree releases ---- */
typedef struct {
    DWORD Flags, Type;
    WCHAR *TargetName, *Comment;
    DWORD LastWritten[2];
    DWORD CredentialBlobSize;
    uint8_t *CredentialBlob;
    DWORD Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

#define MAX_CREDENTIALS 64
static CREDENTIALW *credentials[MAX_CREDENTIALS];

static int wequal(const WCHAR *a, const WCHAR *b) { return wlen(a) == wlen(b) && memcmp(a, b, wlen(a) * 2) == 0; }

static size_t cred_size(const CREDENTIALW *c) { return sizeof(CREDENTIALW) + (wlen(c->TargetName) + wlen(c->UserName) + 2) * 2 + c->CredentialBlobSize; }

/* Copies c into the block at to; returns the end of what it wrote. */
static uint8_t *cred_copy(const CREDENTIALW *c, uint8_t *to)
{
    CREDENTIALW *copy = (CREDENTIALW *)to;
    uint8_t *p = to + sizeof(CREDENTIALW);
    *copy = *c;
    copy->Comment = NULL; copy->Attributes = NULL; copy->AttributeCount = 0; copy->TargetAlias = NULL;
    copy->TargetName = (WCHAR *)p; memcpy(p, c->TargetName, (wlen(c->TargetName) + 1) * 2); p += (wlen(c->TargetName) + 1) * 2;
    copy->UserName = (WCHAR *)p; memcpy(p, c->UserName ? c->UserName : u"", (wlen(c->UserName) + 1) * 2); p += (wlen(c->UserName) + 1) * 2;
    copy->CredentialBlob = c->CredentialBlobSize ? p : NULL; memcpy(p, c->CredentialBlob, c->CredentialBlobSize);
    return p + c->CredentialBlobSize;
}

static int cred_find(const WCHAR *target, DWORD type)
{
    for (int i = 0; i < MAX_CREDENTIALS; i++)
        if (credentials[i] && credentials[i]->Type == type && wequal(credentials[i]->TargetName, target)) return i;
    return -1;
}

BOOL CredWriteW(const CREDENTIALW *c, DWORD flags)
{
    int i = cred_find(c->TargetName, c->Type);
    for (int j = 0; i < 0 && j < MAX_CREDENTIALS; j++) if (!credentials[j]) i = j;
    if (i < 0) return 0;
    free(credentials[i]);
    credentials[i] = malloc(cred_size(c));
    cred_copy(c, (uint8_t *)credentials[i]);
    return 1;
}

BOOL CredReadW(const WCHAR *target, DWORD type, DWORD flags, CREDENTIALW **out)
{
    int i = cred_find(target, type);
    if (i < 0) return 0;
    *out = malloc(cred_size(credentials[i]));
    cred_copy(credentials[i], (uint8_t *)*out);
    return 1;
}

BOOL CredDelete(const WCHAR *target, DWORD type, DWORD flags)
{
    int i = cred_find(target, type);
    if (i < 0) return 0;
    free(credentials[i]);
    credentials[i] = NULL;
    return 1;
}

BOOL CredEnumerate(const WCHAR *filter, DWORD flags, DWORD *count, CREDENTIALW ***out)
{
    size_t size = 0;
    DWORD n = 0;
    for (int i = 0; i < MAX_CREDENTIALS; i++) if (credentials[i]) { size += sizeof(void *) + cred_size(credentials[i]) + 8; n++; }
    if (n == 0) return 0;
    CREDENTIALW **list = malloc(size);
    uint8_t *p = (uint8_t *)(list + n);
    n = 0;
    for (int i = 0; i < MAX_CREDENTIALS; i++)
        if (credentials[i]) { list[n++] = (CREDENTIALW *)p; p = cred_copy(credentials[i], p); p += (8 - (uintptr_t)p % 8) % 8; }
    *count = n;
    *out = list;
    return 1;
}

void CredFree(void *buffer) { free(buffer); }
