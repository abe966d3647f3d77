/*
 * Stand-in for Windows and the XenIface driver at the DLL boundary that the product P/Invokes (setupapi,
 * kernel32, user32, advapi32, netapi32, wtsapi32, userenv). These machines have neither; this library is
 * not part of the product. Mono loads it through the dllmap in each assembly's .config.
 *
 * The xenstore it serves is a folder tree under $XENIFACE_STORE: a node is a folder, its value the file
 * ".value" inside it, so every process on the machine sees the same store. Nodes are made and removed by
 * renaming whole folders, so that no process sees half a node. Files at the store's root hold
 * what the host or Windows would: ".absent" (the device is gone), ".suspend-count", ".host-clock" and
 * ".guest-clock" (seconds since 1970), ".console" (the console session's id), ".log" (the device's log),
 * and ".control", lines "<control> <event type> <session>" that the library hands to the registered service
 * control handler. stubs/host writes them. A poll thread sets the Mono events of watches and suspend
 * registrations, calling corlib's NativeEventCalls.SetEvent_internal through Mono's embedding API.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define MAX_WATCHES 256
#define PAYLOAD 4096

static const GUID XENIFACE_GUID = { 0xb2cfb085, 0xaa5e, 0x47e1, { 0x8b, 0xf7, 0x97, 0x93, 0xf3, 0x15, 0x45, 0x65 } };
static const char DEVICE_PATH[] = "\\\\?\\xeniface#0#{b2cfb085-aa5e-47e1-8bf7-9793f3154565}";
static const char HOME[] = "/local/domain/1/";

static BOOL fail(int error) { errno = error; return 0; }

/* ---- the store ---- */

static const char *root(char *buf, const char *name)
{
    const char *store = getenv("XENIFACE_STORE");
    snprintf(buf, PATH_MAX, "%s/%s", store ? store : "/nonexistent", name);
    return buf;
}

static int present(void)
{
    char dir[PATH_MAX], absent[PATH_MAX];
    struct stat st;
    return stat(root(dir, ""), &st) == 0 && S_ISDIR(st.st_mode) && access(root(absent, ".absent"), F_OK) != 0;
}

/* The folder of a xenstore path; a path without a leading '/' is relative to the VM's home. */
static int node(char *buf, const char *path)
{
    char full[PATH_MAX];
    snprintf(full, sizeof full, "%s%s", path[0] == '/' ? "" : HOME, path);
    if (strstr(full, "/.") || strlen(full) > 1024)
        return 0;
    root(buf, full + 1);
    while (strlen(buf) > 1 && buf[strlen(buf) - 1] == '/')
        buf[strlen(buf) - 1] = 0;
    return 1;
}

static char *read_file(const char *path, long *length)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    char *data = calloc(1, PAYLOAD + 1);
    *length = (long)fread(data, 1, PAYLOAD, f);
    fclose(f);
    return data;
}

static void write_file(const char *path, const char *data, size_t length)
{
    char tmp[PATH_MAX], name[64];
    snprintf(name, sizeof name, ".tmp.%d.%lx", (int)getpid(), (unsigned long)pthread_self());
    FILE *f = fopen(root(tmp, name), "wb");
    if (!f)
        return;
    fwrite(data, 1, length, f);
    fclose(f);
    if (rename(tmp, path) != 0)
        unlink(tmp);
}

/* Gives a node its value. A new node (and each missing parent, with an empty value) is made whole under a
 * temporary name and renamed into place, so that a reader never sees a node without its value. */
static void put(const char *dir, const char *data, size_t length)
{
    char parent[PATH_MAX], tmp[PATH_MAX], value[PATH_MAX + 8], name[64];
    struct stat st;
    snprintf(parent, sizeof parent, "%s", dir);
    *strrchr(parent, '/') = 0;
    if (stat(parent, &st) != 0)
        put(parent, "", 0);
    snprintf(name, sizeof name, ".node.%d.%lx", (int)getpid(), (unsigned long)pthread_self());
    mkdir(root(tmp, name), 0755);
    snprintf(value, sizeof value, "%s/.value", tmp);
    FILE *f = fopen(value, "wb");
    if (!f)
        return;
    fwrite(data, 1, length, f);
    fclose(f);
    if (rename(tmp, dir) != 0)
    {
        snprintf(parent, sizeof parent, "%s/.value", dir);
        rename(value, parent);
        unlink(value);
        rmdir(tmp);
    }
}

static long read_number(const char *name, long fallback)
{
    char path[PATH_MAX];
    long length;
    char *data = read_file(root(path, name), &length);
    long value = data ? atol(data) : fallback;
    free(data);
    return value;
}

static void remove_tree(const char *dir)
{
    DIR *d = opendir(dir);
    struct dirent *e;
    char child[PATH_MAX];
    while (d && (e = readdir(d)))
    {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, ".."))
            continue;
        snprintf(child, sizeof child, "%s/%s", dir, e->d_name);
        if (e->d_type == DT_DIR) remove_tree(child); else unlink(child);
    }
    if (d) closedir(d);
    rmdir(dir);
}

/* A hash of a node's value and everything below it, the same whatever order the folder lists in, and
 * different after any write. */
static uint64_t signature(const char *dir)
{
    char path[PATH_MAX];
    long length = 0;
    struct stat st;
    uint64_t hash = 1469598103934665603ULL;
    snprintf(path, sizeof path, "%s/.value", dir);
    /* every write replaces the value file, so its inode and time change even when its text does not */
    if (stat(path, &st) == 0)
        hash ^= (uint64_t)st.st_ino * 31 + (uint64_t)st.st_mtim.tv_sec * 1000000000ULL + st.st_mtim.tv_nsec;
    char *value = read_file(path, &length);
    for (long i = 0; value && i < length; i++)
        hash = (hash ^ (uint8_t)value[i]) * 1099511628211ULL;
    free(value);
    DIR *d = opendir(dir);
    if (!d)
        return 0;
    struct dirent *e;
    while ((e = readdir(d)))
    {
        if (e->d_name[0] == '.' || e->d_type != DT_DIR)
            continue;
        uint64_t name = 1469598103934665603ULL;
        for (char *c = e->d_name; *c; c++)
            name = (name ^ (uint8_t)*c) * 1099511628211ULL;
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        hash += (name ^ signature(path)) * 0x9E3779B97F4A7C15ULL;
    }
    closedir(d);
    return hash + 1;
}

/* ---- Mono events, the poll thread and the service control handler ---- */

typedef DWORD (*HandlerEx)(DWORD control, DWORD type, void *data, void *context);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { char dir[PATH_MAX]; void *event; uint64_t signature; int used; void *owner; } watches[MAX_WATCHES];
static void *suspend_events[MAX_WATCHES], *suspend_owners[MAX_WATCHES];
static intptr_t last_handle = 0x1000;

/* Handles are numbers never used twice, so a stale handle never names another's registrations. */
static void *new_handle(void)
{
    pthread_mutex_lock(&lock);
    void *handle = (void *)++last_handle;
    pthread_mutex_unlock(&lock);
    return handle;
}
static long suspend_count;
static HandlerEx handler;
static void *handler_context;
static int device_notify;
static void *set_event_method;
static void *(*invoke)(void *, void *, void **, void **);

/* Managed work (setting events, calling the control handler) runs on a short-lived thread that attaches to
 * Mono and ends, because the runtime's exit waits for every attached thread to end. */
static void *managed_work(void *work)
{
    void *(*attach)(void *) = dlsym(RTLD_DEFAULT, "mono_thread_attach");
    void *(*root_domain)(void) = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    void *(*corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    if (attach && root_domain && corlib && class_from_name && method && invoke)
    {
        attach(root_domain());
        set_event_method = method(class_from_name(corlib(), "System.Threading", "NativeEventCalls"), "SetEvent_internal", 1);
    }
    ((void (*)(void))work)();
    return NULL;
}

static void run_managed(void (*work)(void))
{
    int (*shutting_down)(void) = dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
    pthread_t thread;
    if (shutting_down && shutting_down())
        return;
    if (pthread_create(&thread, NULL, managed_work, (void *)work) == 0)
        pthread_join(thread, NULL);
}

static void *pending[2 * MAX_WATCHES];
static int pending_count;

static void set_pending_events(void)
{
    for (int i = 0; set_event_method && i < pending_count; i++)
        invoke(set_event_method, NULL, (void *[]){ &pending[i] }, NULL);
}

static void deliver_controls(void)
{
    char path[PATH_MAX], taken[PATH_MAX + 16], line[256];
    snprintf(taken, sizeof taken, "%s.%d", root(path, ".control"), (int)getpid());
    if (rename(path, taken) != 0)
        return;
    FILE *f = fopen(taken, "r");
    while (f && fgets(line, sizeof line, f))
    {
        unsigned control = 0, type = 0, session = 0;
        if (sscanf(line, "%u %u %u", &control, &type, &session) < 2)
            continue;
        struct { DWORD size, devicetype, reserved; GUID guid; char name[sizeof DEVICE_PATH]; } device =
            { sizeof device, 5, 0, XENIFACE_GUID, "" };
        struct { DWORD size, session; } change = { sizeof change, session };
        memcpy(device.name, DEVICE_PATH, sizeof DEVICE_PATH);
        if (control == 11 && !device_notify)
            continue;
        handler(control, type, control == 11 ? (void *)&device : control == 14 ? (void *)&change : NULL, handler_context);
    }
    if (f) fclose(f);
    unlink(taken);
}

static void *poll_thread(void *unused)
{
    char control[PATH_MAX];
    for (;;)
    {
        usleep(100 * 1000);
        pthread_mutex_lock(&lock);
        pending_count = 0;
        for (int i = 0; i < MAX_WATCHES; i++)
        {
            uint64_t now = watches[i].used ? signature(watches[i].dir) : 0;
            if (watches[i].used && now != watches[i].signature)
            {
                watches[i].signature = now;
                pending[pending_count++] = watches[i].event;
            }
        }
        long suspends = read_number(".suspend-count", 0);
        for (int i = 0; suspends != suspend_count && i < MAX_WATCHES; i++)
            if (suspend_events[i])
                pending[pending_count++] = suspend_events[i];
        suspend_count = suspends;
        pthread_mutex_unlock(&lock);
        if (pending_count)
            run_managed(set_pending_events);
        if (handler && access(root(control, ".control"), F_OK) == 0)
            run_managed(deliver_controls);
    }
    return unused;
}

static void start_thread(void)
{
    pthread_t thread;
    pthread_create(&thread, NULL, poll_thread, NULL);
    pthread_detach(thread);
}

static void start_polling(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, start_thread);
}

/* ---- setupapi ---- */

typedef struct { DWORD size; GUID guid; DWORD flags; uintptr_t reserved; } SP_DEVICE_INTERFACE_DATA;

void *SetupDiGetClassDevsA(const GUID *guid, const char *enumerator, void *parent, DWORD flags)
{
    int *list = malloc(sizeof(int));
    *list = !memcmp(guid, &XENIFACE_GUID, sizeof(GUID)) && present();
    return list;
}

BOOL SetupDiEnumDeviceInterfaces(int *list, void *info, const GUID *guid, DWORD index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index >= (DWORD)*list)
        return fail(ERROR_NO_MORE_ITEMS);
    data->guid = *guid;
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailA(int *list, SP_DEVICE_INTERFACE_DATA *data, void *detail, DWORD size, DWORD *required, void *info)
{
    if (required)
        *required = 4 + sizeof DEVICE_PATH;
    if (!detail || size < 4 + sizeof DEVICE_PATH)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy((char *)detail + 4, DEVICE_PATH, sizeof DEVICE_PATH);
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(int *list) { free(list); return 1; }

/* ---- kernel32: the device ---- */

void *CreateFileA(const char *path, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, void *template)
{
    if (strcmp(path, DEVICE_PATH) != 0 || !present())
        return (errno = ERROR_FILE_NOT_FOUND), INVALID_HANDLE;
    return new_handle();
}

/* As the driver does when a handle closes, drops the watches and suspend registrations made through it. */
BOOL CloseHandle(void *handle)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_WATCHES; i++)
    {
        if (watches[i].owner == handle)
            watches[i].used = 0, watches[i].owner = NULL;
        if (suspend_owners[i] == handle)
            suspend_events[i] = suspend_owners[i] = NULL;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

static BOOL store_ioctl(DWORD function, const char *in, DWORD in_length, char *out, DWORD out_length, DWORD *returned)
{
    char dir[PATH_MAX], file[PATH_MAX + 8];
    struct stat st;
    if (in_length == 0 || in[in_length - 1] != 0 || !node(dir, in))
        return fail(ERROR_INVALID_PARAMETER);
    snprintf(file, sizeof file, "%s/.value", dir);
    int exists = stat(file, &st) == 0;
    if (function == 0x801)
    {
        size_t length = strlen(in) + 1;
        if (length >= in_length)
            return fail(ERROR_INVALID_PARAMETER);
        put(dir, in + length, strlen(in + length));
        return 1;
    }
    if (!exists)
        return fail(ERROR_FILE_NOT_FOUND);
    if (function == 0x803)
    {
        char gone[PATH_MAX], name[64];
        snprintf(name, sizeof name, ".gone.%d.%lx", (int)getpid(), (unsigned long)pthread_self());
        if (rename(dir, root(gone, name)) == 0)
            remove_tree(gone);
        return 1;
    }
    if (function == 0x800)
    {
        long length = 0;
        char *value = read_file(file, &length);
        if (out_length < (DWORD)length + 1)
            return free(value), fail(ERROR_INSUFFICIENT_BUFFER);
        memcpy(out, value ? value : "", length);
        out[length] = 0;
        *returned = length + 1;
        return free(value), 1;
    }
    /* 0x802: the children's names, each NUL-terminated, then one more NUL */
    struct dirent **names;
    int count = scandir(dir, &names, NULL, alphasort);
    DWORD used = 0;
    for (int i = 0; i < count; i++)
    {
        size_t length = strlen(names[i]->d_name) + 1;
        if (names[i]->d_name[0] != '.' && used + length < out_length)
        {
            memcpy(out + used, names[i]->d_name, length);
            used += length;
        }
        free(names[i]);
    }
    free(names);
    out[used] = 0;
    *returned = used + 1;
    return 1;
}

static void *pointer(const char *buffer, int at) { void *p; memcpy(&p, buffer + at, sizeof p); return p; }

BOOL DeviceIoControl(void *device, DWORD code, char *in, DWORD in_length, char *out, DWORD out_length, DWORD *returned, void *overlapped)
{
    DWORD function = (code >> 2) & 0xfff, ignored;
    char dir[PATH_MAX], path[PATH_MAX];
    if (!returned)
        returned = &ignored;
    *returned = 0;
    if (!present())
        return fail(ERROR_DEVICE_NOT_CONNECTED);
    if (function >= 0x800 && function <= 0x803)
        return store_ioctl(function, in, in_length, out, out_length, returned);
    BOOL ok = 0;
    pthread_mutex_lock(&lock);
    switch (function)
    {
    case 0x805: /* { char *Path; ULONG PathLength; HANDLE Event } -> { void *Context } */
        for (int i = 0; i < MAX_WATCHES && !ok && in_length >= 3 * sizeof(void *) && out_length >= sizeof(void *); i++)
            if (!watches[i].used && node(watches[i].dir, pointer(in, 0)))
            {
                watches[i].used = 1;
                watches[i].owner = device;
                watches[i].event = pointer(in, 2 * sizeof(void *));
                watches[i].signature = (uint64_t)-1;
                intptr_t context = i + 1;
                memcpy(out, &context, sizeof context);
                *returned = sizeof context;
                ok = 1;
            }
        break;
    case 0x806:
    case 0x832:
        if (in_length >= sizeof(void *))
        {
            intptr_t context = (intptr_t)pointer(in, 0);
            if ((ok = context > 0 && context <= MAX_WATCHES && (function == 0x806 ? watches[context - 1].owner : suspend_owners[context - 1]) == device))
            {
                if (function == 0x806) watches[context - 1].used = 0, watches[context - 1].owner = NULL;
                else suspend_events[context - 1] = suspend_owners[context - 1] = NULL;
            }
        }
        break;
    case 0x831:
        for (int i = 0; i < MAX_WATCHES && !ok && in_length >= sizeof(void *) && out_length >= sizeof(void *); i++)
            if (!suspend_events[i])
            {
                suspend_events[i] = pointer(in, 0);
                suspend_owners[i] = device;
                suspend_count = read_number(".suspend-count", 0);
                intptr_t context = i + 1;
                memcpy(out, &context, sizeof context);
                *returned = sizeof context;
                ok = 1;
            }
        break;
    case 0x840: /* { FILETIME Time; BOOLEAN Local } from the host's clock */
        if ((ok = out_length >= 12))
        {
            struct timespec now;
            clock_gettime(CLOCK_REALTIME, &now);
            uint64_t seconds = (uint64_t)read_number(".host-clock", now.tv_sec);
            uint64_t filetime = (seconds + 11644473600ULL) * 10000000ULL +
                                (access(root(path, ".host-clock"), F_OK) == 0 ? 0 : now.tv_nsec / 100);
            memset(out, 0, 12);
            memcpy(out, &filetime, 8);
            *returned = 12;
        }
        break;
    case 0x84F:
        if ((ok = in_length > 0 && in[in_length - 1] == 0))
        {
            FILE *f = fopen(root(dir, ".log"), "a");
            if (f) { fprintf(f, "%s\n", in); fclose(f); }
        }
        break;
    }
    pthread_mutex_unlock(&lock);
    if (ok)
        start_polling();
    else
        errno = ERROR_INVALID_PARAMETER;
    return ok;
}

/* ---- user32 and advapi32: device notifications and the service control handler ---- */

void *RegisterDeviceNotificationA(void *recipient, void *filter, DWORD flags) { device_notify = 1; return &device_notify; }

BOOL UnregisterDeviceNotification(void *notification) { device_notify = 0; return 1; }

void *RegisterServiceCtrlHandlerExA(const char *name, HandlerEx function, void *context)
{
    handler_context = context;
    handler = function;
    start_polling();
    return &handler;
}

/* ---- kernel32, netapi32: the guest clock, the computer name and the domain, kept as files in the store ---- */

typedef struct { uint16_t year, month, day_of_week, day, hour, minute, second, milliseconds; } SYSTEMTIME;

static void write_root(const char *name, const char *value)
{
    char path[PATH_MAX];
    write_file(root(path, name), value, strlen(value));
}

BOOL SetSystemTime(const SYSTEMTIME *time)
{
    struct tm tm = { .tm_year = time->year - 1900, .tm_mon = time->month - 1, .tm_mday = time->day,
                     .tm_hour = time->hour, .tm_min = time->minute, .tm_sec = time->second };
    char seconds[32];
    snprintf(seconds, sizeof seconds, "%lld", (long long)timegm(&tm));
    write_root(".guest-clock", seconds);
    return 1;
}

BOOL GetComputerNameExA(int format, char *name, DWORD *size)
{
    char path[PATH_MAX];
    long length = 0;
    char *stored = read_file(root(path, ".computer-name"), &length);
    if (!stored)
    {
        stored = calloc(1, 256);
        gethostname(stored, 255);
        length = strlen(stored);
    }
    BOOL ok = *size > (DWORD)length;
    if (ok)
        memcpy(name, stored, length + 1);
    *size = length + !ok;
    free(stored);
    return ok ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}

BOOL SetComputerNameExA(int format, const char *name)
{
    if (!name || !*name || strlen(name) > 63)
        return fail(ERROR_INVALID_PARAMETER);
    write_root(".computer-name", name);
    return 1;
}

static void narrow(char *out, const uint16_t *wide)
{
    int i = 0;
    while (wide && wide[i] && i < 255) { out[i] = (char)wide[i]; i++; }
    out[i] = 0;
}

DWORD NetJoinDomain(const uint16_t *server, const uint16_t *domain, const uint16_t *ou, const uint16_t *account, const uint16_t *password, DWORD options)
{
    char name[256];
    if (!domain || !account || !password)
        return ERROR_INVALID_PARAMETER;
    narrow(name, domain);
    write_root(".domain", name);
    return 0;
}

DWORD NetUnjoinDomain(const uint16_t *server, const uint16_t *account, const uint16_t *password, DWORD options)
{
    char path[PATH_MAX];
    return unlink(root(path, ".domain")) == 0 ? 0 : 2692; /* NERR_SetupNotJoined */
}

/* ---- kernel32, wtsapi32, advapi32: the console session and a process in it ---- */

DWORD WTSGetActiveConsoleSessionId(void)
{
    return (DWORD)read_number(".console", 0xFFFFFFFF);
}

BOOL WTSQueryUserToken(DWORD session, void **token)
{
    if (session != WTSGetActiveConsoleSessionId())
        return fail(ERROR_FILE_NOT_FOUND);
    *token = new_handle();
    return 1;
}

typedef struct { void *process, *thread; DWORD process_id, thread_id; } PROCESS_INFORMATION;

/* Starts the program as an ordinary process of this machine, a managed .exe under mono. */
BOOL CreateProcessAsUserA(void *token, const char *application, const char *command_line, void *process_attributes,
                          void *thread_attributes, BOOL inherit, DWORD flags, void *environment, const char *directory,
                          void *startup, PROCESS_INFORMATION *information)
{
    char command[8192];
    snprintf(command, sizeof command, "exec mono %s", command_line);
    pid_t pid = fork();
    if (pid == 0)
    {
        setsid();
        execl("/bin/sh", "sh", "-c", command, (char *)NULL);
        _exit(127);
    }
    if (pid < 0)
        return fail(ERROR_INVALID_PARAMETER);
    information->process = new_handle();
    information->thread = new_handle();
    information->process_id = information->thread_id = (DWORD)pid;
    return 1;
}
