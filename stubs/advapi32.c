/*
 * Stand-in for the advapi32.dll functions ArusLimit calls, on Linux. A process token's user is the
 * process's real Unix user as a SID of the form S-1-22-1-<uid>. The service manager lists the
 * services this machine's service host runs: every mono-service process, named by its -n:
 * argument (else its assembly's name), with its PID. Buffer sizes follow the Windows protocol:
 * too small a buffer fails with ERROR_INSUFFICIENT_BUFFER or ERROR_MORE_DATA and the size needed.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define PROCESS_TAG 0x50000000u
#define TOKEN_TAG 0x60000000u
#define MANAGER_HANDLE ((void *)(uintptr_t)0x70000001u)

int OpenProcessToken(void *process, uint32_t access, void **token) {
    (void)access;
    uintptr_t value = (uintptr_t)process;
    if (!token || (value & 0xF0000000u) != PROCESS_TAG) { errno = ERROR_INVALID_HANDLE; return 0; }
    *token = (void *)(TOKEN_TAG | (value & 0x0FFFFFFFu));
    return 1;
}

static long real_uid(unsigned pid) {
    char path[40], line[256]; long uid = -1;
    snprintf(path, sizeof path, "/proc/%u/status", pid);
    FILE *f = fopen(path, "r");
    if (!f) return -1;
    while (fgets(line, sizeof line, f)) if (sscanf(line, "Uid: %ld", &uid) == 1) break;
    fclose(f);
    return uid;
}

/* TOKEN_USER: a SID_AND_ATTRIBUTES whose Sid points at the SID stored right after it. */
int GetTokenInformation(void *token, int information_class, void *buffer, uint32_t length, uint32_t *needed) {
    uintptr_t value = (uintptr_t)token;
    if ((value & 0xF0000000u) != TOKEN_TAG) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (information_class != 1) { errno = ERROR_INVALID_PARAMETER; return 0; }
    long uid = real_uid((unsigned)(value & 0x0FFFFFFFu));
    if (uid < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    size_t header = 2 * sizeof(void *), size = header + 16;
    if (needed) *needed = (uint32_t)size;
    if (!buffer || length < size) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    uint8_t *sid = (uint8_t *)buffer + header;
    uint32_t sub[2] = { 1, (uint32_t)uid };
    memset(buffer, 0, header);
    sid[0] = 1; sid[1] = 2;                       /* revision, two sub-authorities */
    memset(sid + 2, 0, 6); sid[7] = 22;           /* identifier authority 22: Unix users */
    memcpy(sid + 8, sub, sizeof sub);
    *(void **)buffer = sid;
    return 1;
}

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, uint32_t access) {
    (void)database; (void)access;
    if (machine && machine[0]) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    return MANAGER_HANDLE;
}

int CloseServiceHandle(void *handle) { return handle == MANAGER_HANDLE; }

typedef struct { char name[256]; uint32_t pid; } Service;

/* Finds mono-service processes by their command line: mono .../mono-service.exe [options] app.exe. */
static size_t read_services(Service *out, size_t capacity) {
    size_t count = 0;
    DIR *proc = opendir("/proc");
    if (!proc) return 0;
    struct dirent *p;
    while ((p = readdir(proc)) && count < capacity) {
        char *end; long pid = strtol(p->d_name, &end, 10);
        if (*end || pid <= 0) continue;
        char path[64], args[4096]; snprintf(path, sizeof path, "/proc/%ld/cmdline", pid);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        size_t n = fread(args, 1, sizeof args - 1, f);
        fclose(f);
        args[n] = 0;
        int host = 0; const char *name = NULL, *assembly = NULL;
        for (size_t i = 0; i < n; i += strlen(args + i) + 1) {
            const char *arg = args + i;
            size_t length = strlen(arg);
            if (length >= 16 && strcmp(arg + length - 16, "mono-service.exe") == 0) host = 1;
            else if (host && strncmp(arg, "-n:", 3) == 0) name = arg + 3;
            else if (host && !assembly && arg[0] != '-') assembly = arg;
        }
        if (!host || (!name && !assembly)) continue;
        Service *s = &out[count++];
        if (name) snprintf(s->name, sizeof s->name, "%s", name);
        else {
            const char *base = strrchr(assembly, '/'); base = base ? base + 1 : assembly;
            snprintf(s->name, sizeof s->name, "%s", base);
            char *dot = strrchr(s->name, '.'); if (dot) *dot = 0;
        }
        s->pid = (uint32_t)pid;
    }
    closedir(proc);
    return count;
}

/*
 * SC_ENUM_PROCESS_INFO only: ENUM_SERVICE_STATUS_PROCESSW entries (two string pointers and a
 * SERVICE_STATUS_PROCESS), then the UTF-16 names they point at.
 */
int EnumServicesStatusExW(void *manager, int level, uint32_t type, uint32_t state, uint8_t *buffer, uint32_t size,
                          uint32_t *needed, uint32_t *returned, uint32_t *resume, const uint16_t *group) {
    (void)type; (void)state; (void)group;
    if (manager != MANAGER_HANDLE) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (level != 0 || !needed || !returned) { errno = ERROR_INVALID_PARAMETER; return 0; }
    static Service services[256];
    size_t count = read_services(services, 256);
    size_t stride = (2 * sizeof(void *) + 36 + sizeof(void *) - 1) / sizeof(void *) * sizeof(void *);
    size_t total = count * stride;
    for (size_t i = 0; i < count; i++) total += (strlen(services[i].name) + 1) * 2;
    *returned = 0;
    if (resume) *resume = 0;
    if (!buffer || size < total) { *needed = (uint32_t)total; errno = ERROR_MORE_DATA; return 0; }
    *needed = 0;
    uint16_t *text = (uint16_t *)(buffer + count * stride);
    for (size_t i = 0; i < count; i++) {
        uint8_t *entry = buffer + i * stride;
        memset(entry, 0, stride);
        uint16_t *name = text;
        for (const char *c = services[i].name; *c; c++) *text++ = (uint8_t)*c;
        *text++ = 0;
        memcpy(entry, &name, sizeof name);
        memcpy(entry + sizeof(void *), &name, sizeof name);
        uint32_t status[9] = { 0x10, 4, 1, 0, 0, 0, 0, services[i].pid, 0 }; /* own process, running */
        memcpy(entry + 2 * sizeof(void *), status, sizeof status);
    }
    *returned = (uint32_t)count;
    return 1;
}
