/*
 * Stand-in for the Windows host's kernel32, setupapi and winspool calls that the program makes
 * (Mono maps them here through <dllmap> in the exe's config). Only the entry points the code
 * reaches. It reads the host folder named by STANDIN_HOST: usb/<instance id, '#' for '\'> is a
 * Unix socket where a USB printer listens, printers/<name> a file that receives a driver's RAW
 * bytes. Handles are file descriptors; Win32 error codes go to errno, which Mono keeps for
 * Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_PENDING 997
#define WAIT_TIMEOUT 258

typedef struct { char path[4096]; int present; } device_set;

static void host_path(char *out, size_t size, const char *kind, const char *name)
{
    const char *host = getenv("STANDIN_HOST");
    snprintf(out, size, "%s/%s/%s", host ? host : "", kind, name);
}

/* setupapi: a set holds the one device whose instance id was given as enumerator */
void *SetupDiGetClassDevsA(const void *guid, const char *enumerator, void *parent, uint32_t flags)
{
    device_set *set = calloc(1, sizeof(device_set));
    char id[1024];
    snprintf(id, sizeof(id), "%s", enumerator ? enumerator : "");
    for (char *c = id; *c; c++)
        if (*c == '\\') *c = '#';
    host_path(set->path, sizeof(set->path), "usb", id);
    set->present = getenv("STANDIN_HOST") && id[0] && access(set->path, F_OK) == 0;
    return set;
}

static int first_member(device_set *set, uint32_t index)
{
    if (set->present && index == 0) return 1;
    errno = ERROR_NO_MORE_ITEMS;
    return 0;
}

int SetupDiEnumDeviceInfo(device_set *set, uint32_t index, void *info)
{
    return first_member(set, index);
}

int SetupDiEnumDeviceInterfaces(device_set *set, void *info, const void *guid, uint32_t index, void *data)
{
    return first_member(set, index);
}

/* The detail is a DWORD cbSize followed by the path */
int SetupDiGetDeviceInterfaceDetailA(device_set *set, void *data, char *detail, uint32_t size,
                                     uint32_t *required, void *info)
{
    uint32_t need = 4 + strlen(set->path) + 1;
    if (required) *required = need;
    if (detail == NULL || size < need) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strcpy(detail + 4, set->path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(device_set *set)
{
    free(set);
    return 1;
}

/* kernel32: a USB port is a connection to the device's Unix socket */
intptr_t CreateFileA(const char *name, uint32_t access_, int32_t share, void *security,
                     int32_t disposition, uint32_t flags, void *template_)
{
    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    snprintf(addr.sun_path, sizeof(addr.sun_path), "%s", name);
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof(addr)) != 0) {
        if (fd >= 0) close(fd);
        return -1;
    }
    return fd;
}

int WriteFile(intptr_t handle, const char *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    uint32_t done = 0;
    while (done < count) {
        ssize_t n = send((int)handle, buffer + done, count - done, MSG_NOSIGNAL);
        if (n <= 0) return 0;
        done += n;
    }
    *written = done;
    return 1;
}

int ReadFile(intptr_t handle, char *buffer, uint32_t count, uint32_t *read_, void *overlapped)
{
    ssize_t n = recv((int)handle, buffer, count, MSG_DONTWAIT);
    if (n < 0) {
        if (errno == EAGAIN || errno == EWOULDBLOCK) errno = ERROR_IO_PENDING;
        *read_ = 0;
        return 0;
    }
    *read_ = n;
    return 1;
}

/* An event that nothing signals: every wait runs its time out */
intptr_t CreateEventA(void *attributes, int manual_reset, int initial_state, const char *name)
{
    return open("/dev/null", O_RDONLY);
}

uint32_t WaitForSingleObject(intptr_t handle, uint32_t milliseconds)
{
    usleep(milliseconds * 1000);
    return WAIT_TIMEOUT;
}

int CancelIo(intptr_t handle)
{
    return 1;
}

/* Nothing here stays pending, so the only result to fetch is that of a cancelled read */
int GetOverlappedResult(intptr_t handle, void *overlapped, uint32_t *transferred, int wait)
{
    *transferred = 0;
    errno = ERROR_OPERATION_ABORTED;
    return 0;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}

/* winspool: a printer is a file under printers/ that collects the RAW job */
int OpenPrinterA(const char *name, intptr_t *printer, void *defaults)
{
    char path[4096];
    host_path(path, sizeof(path), "printers", name);
    int fd = getenv("STANDIN_HOST") ? open(path, O_WRONLY | O_APPEND) : -1;
    if (fd < 0) return 0;
    *printer = fd;
    return 1;
}

int StartDocPrinterA(intptr_t printer, int32_t level, void *doc_info)
{
    return 1;
}

int StartPagePrinter(intptr_t printer)
{
    return 1;
}

int EndPagePrinter(intptr_t printer)
{
    return 1;
}

int EndDocPrinter(intptr_t printer)
{
    return 1;
}

int WritePrinter(intptr_t printer, const char *bytes, int32_t count, int32_t *written)
{
    int32_t done = 0;
    while (done < count) {
        ssize_t n = write((int)printer, bytes + done, count - done);
        if (n <= 0) break;
        done += n;
    }
    *written = done;
    return done == count;
}

int ClosePrinter(intptr_t printer)
{
    return close((int)printer) == 0;
}
