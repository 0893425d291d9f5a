/*
 * Stand-in for a Windows PC's Bluetooth stack: the few calls of ws2_32.dll, irprops.cpl and
 * kernel32.dll that the Bluetooth library makes, so that its radio and inquiry code runs on a
 * machine without Windows or Bluetooth. Built as libws2_32.so, with libirprops.cpl.so and
 * libkernel32.so linked to it, which is where Mono looks for those DLLs.
 *
 * The radios and the devices in range are read afresh on each lookup from the text file that
 * WINBTH_WORLD names, one a line ('#' starts a comment):
 *   radio  00:11:22:33:44:55 0x1C010C 0x000F Name of the PC
 *   device 00:80:25:00:00:01 0x000900 Name of the device, or nothing
 * No file, or no radio line in it, means no radio.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define SOCKET_ERROR (-1)
#define WSA_INVALID_HANDLE 6
#define WSAEFAULT 10014
#define WSA_E_NO_MORE 10110
#define WSASERVICE_NOT_FOUND 10108
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168
#define NS_BTH 16
#define AF_BTH 32
#define MAX_ENTRIES 64

typedef uint32_t DWORD;
typedef int BOOL;
typedef void *HANDLE;
typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;

typedef struct {
    uint16_t wVersion, wHighVersion, iMaxSockets, iMaxUdpDg;
    char *lpVendorInfo;
    char szDescription[257], szSystemStatus[129];
} WSADATA;

typedef struct {
    DWORD dwSize;
    char *lpszServiceInstanceName;
    void *lpServiceClassId, *lpVersion;
    char *lpszComment;
    DWORD dwNameSpace;
    void *lpNSProviderId;
    char *lpszContext;
    DWORD dwNumberOfProtocols;
    void *lpafpProtocols;
    char *lpszQueryString;
    DWORD dwNumberOfCsAddrs;
    void *lpcsaBuffer;
    DWORD dwOutputFlags;
    void *lpBlob;
} WSAQUERYSETA;

typedef struct { void *lpSockaddr; int iSockaddrLength; } SOCKET_ADDRESS;
typedef struct { SOCKET_ADDRESS LocalAddr, RemoteAddr; int iSocketType, iProtocol; } CSADDR_INFO;

typedef struct __attribute__((packed)) {
    uint16_t addressFamily;
    uint64_t btAddr;
    uint8_t serviceClassId[16];
    uint32_t port;
} SOCKADDR_BTH;

typedef struct { DWORD dwSize; } BLUETOOTH_FIND_RADIO_PARAMS;

typedef struct {
    DWORD dwSize;
    uint64_t address;
    uint16_t szName[248];
    uint32_t ulClassofDevice;
    uint16_t lmpSubversion, manufacturer;
} BLUETOOTH_RADIO_INFO;

typedef struct {
    DWORD dwSize;
    uint64_t Address;
    uint32_t ulClassofDevice;
    BOOL fConnected, fRemembered, fAuthenticated;
    SYSTEMTIME stLastSeen, stLastUsed;
    uint16_t szName[248];
} BLUETOOTH_DEVICE_INFO;

_Static_assert(sizeof(SOCKADDR_BTH) == 30, "SOCKADDR_BTH");
_Static_assert(sizeof(BLUETOOTH_RADIO_INFO) == 520, "BLUETOOTH_RADIO_INFO");
_Static_assert(sizeof(BLUETOOTH_DEVICE_INFO) == 560, "BLUETOOTH_DEVICE_INFO");

typedef struct { uint64_t address; uint32_t cod; uint16_t manufacturer; char name[248]; } entry;

/* A snapshot of the world file; also what a find or lookup handle walks through. */
typedef struct { int radios, devices, next; entry radio[MAX_ENTRIES], device[MAX_ENTRIES]; } world;

static __thread int last_error;

static int fail(int error)
{
    last_error = error;
    return SOCKET_ERROR;
}

static world *read_world(void)
{
    world *w = calloc(1, sizeof(world));
    const char *path = getenv("WINBTH_WORLD");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[512], kind[8];
    unsigned int a[6];
    unsigned long cod, manufacturer;
    int n, m;
    while (f && fgets(line, sizeof line, f)) {
        manufacturer = 0;
        m = 0;
        if (sscanf(line, "%7s %2x:%2x:%2x:%2x:%2x:%2x %li%n", kind, &a[0], &a[1], &a[2], &a[3], &a[4], &a[5], &cod, &n) != 8)
            continue;
        int isRadio = strcmp(kind, "radio") == 0;
        if (isRadio)
            sscanf(line + n, " %li%n", &manufacturer, &m);
        entry *e = isRadio ? (w->radios < MAX_ENTRIES ? &w->radio[w->radios++] : NULL)
                 : strcmp(kind, "device") == 0 && w->devices < MAX_ENTRIES ? &w->device[w->devices++] : NULL;
        if (!e)
            continue;
        for (int i = 0; i < 6; i++)
            e->address = (e->address << 8) | a[i];
        e->cod = (uint32_t)cod;
        e->manufacturer = (uint16_t)manufacturer;
        char *name = line + n + m;
        name += strspn(name, " \t");
        name[strcspn(name, "\r\n")] = 0;
        snprintf(e->name, sizeof e->name, "%s", name);
    }
    if (f)
        fclose(f);
    return w;
}

static void to_utf16(const char *text, uint16_t *out, size_t count)
{
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    char *in = (char *)text, *o = (char *)out;
    size_t inLeft = strlen(text), outLeft = (count - 1) * sizeof(uint16_t);
    memset(out, 0, count * sizeof(uint16_t));
    iconv(cd, &in, &inLeft, &o, &outLeft);
    iconv_close(cd);
}

static void write_sockaddr(SOCKADDR_BTH *sa, uint64_t address)
{
    memset(sa, 0, sizeof *sa);
    sa->addressFamily = AF_BTH;
    sa->btAddr = address;
}

/* ws2_32.dll */

int WSAStartup(uint16_t wVersionRequested, WSADATA *data)
{
    memset(data, 0, sizeof *data);
    data->wVersion = data->wHighVersion = 0x0202;
    return 0;
}

int WSACleanup(void)
{
    return 0;
}

int WSAGetLastError(void)
{
    return last_error;
}

int WSALookupServiceBeginA(WSAQUERYSETA *restrictions, DWORD flags, HANDLE *lookup)
{
    world *w = read_world();
    if (w->radios == 0) {
        free(w);
        *lookup = NULL;
        return fail(WSASERVICE_NOT_FOUND);
    }
    *lookup = w;
    return 0;
}

/* One device a call: the query set, then its CSADDR_INFO, both addresses and the name. */
int WSALookupServiceNextA(HANDLE lookup, DWORD flags, DWORD *length, WSAQUERYSETA *results)
{
    world *w = lookup;
    if (!w)
        return fail(WSA_INVALID_HANDLE);
    if (w->next >= w->devices)
        return fail(WSA_E_NO_MORE);
    entry *d = &w->device[w->next];
    char name[248];
    const unsigned char *b = (const unsigned char *)&d->address;
    /* A device that gives no name of its own is named by its address. */
    if (d->name[0])
        snprintf(name, sizeof name, "%s", d->name);
    else
        snprintf(name, sizeof name, "%02X:%02X:%02X:%02X:%02X:%02X", b[5], b[4], b[3], b[2], b[1], b[0]);
    DWORD needed = sizeof(WSAQUERYSETA) + sizeof(CSADDR_INFO) + 2 * sizeof(SOCKADDR_BTH) + strlen(name) + 1;
    if (*length < needed) {
        *length = needed;
        return fail(WSAEFAULT);
    }
    char *p = (char *)results;
    CSADDR_INFO *info = (CSADDR_INFO *)(p + sizeof(WSAQUERYSETA));
    SOCKADDR_BTH *local = (SOCKADDR_BTH *)(info + 1), *remote = local + 1;
    memset(results, 0, needed);
    write_sockaddr(local, w->radio[0].address);
    write_sockaddr(remote, d->address);
    info->LocalAddr.lpSockaddr = local;
    info->LocalAddr.iSockaddrLength = sizeof(SOCKADDR_BTH);
    info->RemoteAddr.lpSockaddr = remote;
    info->RemoteAddr.iSockaddrLength = sizeof(SOCKADDR_BTH);
    info->iSocketType = 1;
    info->iProtocol = 3;
    results->dwSize = sizeof(WSAQUERYSETA);
    results->dwNameSpace = NS_BTH;
    results->lpszServiceInstanceName = strcpy((char *)(remote + 1), name);
    results->dwNumberOfCsAddrs = 1;
    results->lpcsaBuffer = info;
    w->next++;
    return 0;
}

int WSALookupServiceEnd(HANDLE lookup)
{
    if (!lookup)
        return fail(WSA_INVALID_HANDLE);
    free(lookup);
    return 0;
}

int WSAAddressToStringA(SOCKADDR_BTH *address, DWORD addressLength, void *protocolInfo, char *text, DWORD *textLength)
{
    const unsigned char *b = (const unsigned char *)&address->btAddr;
    if (addressLength < sizeof(SOCKADDR_BTH))
        return fail(WSAEFAULT);
    if (*textLength < 20) {
        *textLength = 20;
        return fail(WSAEFAULT);
    }
    sprintf(text, "(%02X:%02X:%02X:%02X:%02X:%02X)", b[5], b[4], b[3], b[2], b[1], b[0]);
    *textLength = 20;
    return 0;
}

/* irprops.cpl */

static HANDLE open_radio(world *w)
{
    entry *radio = malloc(sizeof(entry));
    *radio = w->radio[w->next++];
    return radio;
}

HANDLE BluetoothFindFirstRadio(BLUETOOTH_FIND_RADIO_PARAMS *params, HANDLE *radio)
{
    world *w = read_world();
    if (w->radios == 0) {
        free(w);
        return NULL;
    }
    *radio = open_radio(w);
    return w;
}

BOOL BluetoothFindNextRadio(HANDLE find, HANDLE *radio)
{
    world *w = find;
    if (w->next >= w->radios)
        return 0;
    *radio = open_radio(w);
    return 1;
}

BOOL BluetoothFindRadioClose(HANDLE find)
{
    free(find);
    return 1;
}

DWORD BluetoothGetRadioInfo(HANDLE radio, BLUETOOTH_RADIO_INFO *info)
{
    entry *r = radio;
    if (!r || !info)
        return ERROR_INVALID_PARAMETER;
    info->address = r->address;
    to_utf16(r->name, info->szName, 248);
    info->ulClassofDevice = r->cod;
    info->lmpSubversion = 0;
    info->manufacturer = r->manufacturer;
    return 0;
}

/* Any radio will do for a device in range; the time of the lookup is its last sighting. */
DWORD BluetoothGetDeviceInfo(HANDLE radio, BLUETOOTH_DEVICE_INFO *info)
{
    world *w = read_world();
    DWORD result = ERROR_NOT_FOUND;
    for (int i = 0; i < w->devices && w->radios > 0; i++) {
        if (w->device[i].address != (info->Address & 0xFFFFFFFFFFFFULL))
            continue;
        struct timespec now;
        struct tm t;
        clock_gettime(CLOCK_REALTIME, &now);
        gmtime_r(&now.tv_sec, &t);
        SYSTEMTIME seen = { t.tm_year + 1900, t.tm_mon + 1, t.tm_wday, t.tm_mday, t.tm_hour, t.tm_min, t.tm_sec, now.tv_nsec / 1000000 };
        info->ulClassofDevice = w->device[i].cod;
        info->stLastSeen = seen;
        to_utf16(w->device[i].name, info->szName, 248);
        result = 0;
        break;
    }
    free(w);
    return result;
}

/* kernel32.dll */

BOOL CloseHandle(HANDLE handle)
{
    free(handle);
    return 1;
}
