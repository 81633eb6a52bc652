/*
 * Stand-in for Windows IP Helper (iphlpapi.dll) on Linux: GetExtendedTcpTable and
 * GetExtendedUdpTable with owning PIDs, IPv4 and IPv6, in the Windows table layouts. Rows come
 * from /proc/net/{tcp,tcp6,udp,udp6}; the owner of a socket is the process whose /proc/PID/fd
 * holds its inode. A buffer that is too small gets ERROR_INSUFFICIENT_BUFFER and the needed size.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87
#define AF_INET_WIN 2
#define AF_INET6_WIN 23

typedef struct { uint32_t inode; uint32_t pid; } Owner;
typedef struct { uint8_t local[16], remote[16]; unsigned lport, rport, state; unsigned long inode; } Row;

static Owner *owners; static size_t owner_count, owner_capacity;

/* Maps every socket inode held by a readable process to its PID. */
static void read_owners(void) {
    owner_count = 0;
    DIR *proc = opendir("/proc");
    if (!proc) return;
    struct dirent *p;
    while ((p = readdir(proc))) {
        char *end; long pid = strtol(p->d_name, &end, 10);
        if (*end || pid <= 0) continue;
        char path[64]; snprintf(path, sizeof path, "/proc/%ld/fd", pid);
        DIR *fds = opendir(path);
        if (!fds) continue;
        struct dirent *f;
        while ((f = readdir(fds))) {
            char link[300], target[64];
            snprintf(link, sizeof link, "%s/%s", path, f->d_name);
            ssize_t n = readlink(link, target, sizeof target - 1);
            if (n <= 0) continue;
            target[n] = 0;
            unsigned long inode;
            if (sscanf(target, "socket:[%lu]", &inode) != 1) continue;
            if (owner_count == owner_capacity) {
                owner_capacity = owner_capacity ? owner_capacity * 2 : 256;
                owners = realloc(owners, owner_capacity * sizeof *owners);
            }
            owners[owner_count++] = (Owner){ (uint32_t)inode, (uint32_t)pid };
        }
        closedir(fds);
    }
    closedir(proc);
}

static uint32_t owner_of(unsigned long inode) {
    for (size_t i = 0; inode && i < owner_count; i++) if (owners[i].inode == inode) return owners[i].pid;
    return 0;
}

/* /proc prints each 32-bit word of the address in host order, so storing it back gives network order. */
static void parse_address(const char *hex, uint8_t *out, int words) {
    for (int i = 0; i < words; i++) {
        char part[9]; memcpy(part, hex + i * 8, 8); part[8] = 0;
        uint32_t word = (uint32_t)strtoul(part, NULL, 16);
        memcpy(out + i * 4, &word, 4);
    }
}

static Row *read_rows(const char *file, int words, size_t *count) {
    FILE *f = fopen(file, "r");
    *count = 0;
    if (!f) return NULL;
    Row *rows = NULL; size_t capacity = 0;
    char line[512];
    if (!fgets(line, sizeof line, f)) { fclose(f); return NULL; }
    while (fgets(line, sizeof line, f)) {
        char local[40], remote[40]; unsigned lport, rport, state; unsigned long inode;
        if (sscanf(line, " %*d: %39[0-9A-Fa-f]:%x %39[0-9A-Fa-f]:%x %x %*s %*s %*s %*s %*s %lu",
                   local, &lport, remote, &rport, &state, &inode) != 6) continue;
        if (*count == capacity) { capacity = capacity ? capacity * 2 : 64; rows = realloc(rows, capacity * sizeof *rows); }
        Row *r = &rows[(*count)++];
        memset(r, 0, sizeof *r);
        parse_address(local, r->local, words); parse_address(remote, r->remote, words);
        r->lport = lport; r->rport = rport; r->state = state; r->inode = inode;
    }
    fclose(f);
    return rows;
}

/* Windows keeps a port in network order in the low two bytes of its DWORD. */
static void put_port(uint8_t *at, unsigned port) { at[0] = port >> 8; at[1] = port & 0xFF; at[2] = at[3] = 0; }

/* Linux TCP states (1..11) to MIB_TCP_STATE. */
static uint32_t windows_state(unsigned state) {
    static const uint32_t map[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
    return state < sizeof map / sizeof *map ? map[state] : 1;
}

static uint32_t fill(void *table, uint32_t *size, int tcp, uint32_t family) {
    if (!size || (family != AF_INET_WIN && family != AF_INET6_WIN)) return ERROR_INVALID_PARAMETER;
    int v6 = family == AF_INET6_WIN;
    char file[32]; snprintf(file, sizeof file, "/proc/net/%s%s", tcp ? "tcp" : "udp", v6 ? "6" : "");
    size_t count; Row *rows = read_rows(file, v6 ? 4 : 1, &count);
    size_t row_size = tcp ? (v6 ? 56 : 24) : (v6 ? 28 : 12);
    uint32_t needed = (uint32_t)(4 + count * row_size);
    if (!table || *size < needed) { *size = needed; free(rows); return ERROR_INSUFFICIENT_BUFFER; }
    read_owners();
    uint8_t *out = table;
    uint32_t entries = (uint32_t)count;
    memcpy(out, &entries, 4);
    for (size_t i = 0; i < count; i++) {
        uint8_t *r = out + 4 + i * row_size;
        Row *row = &rows[i];
        uint32_t pid = owner_of(row->inode), state = windows_state(row->state);
        memset(r, 0, row_size);
        if (tcp && !v6) {           /* state, local addr, local port, remote addr, remote port, pid */
            memcpy(r, &state, 4); memcpy(r + 4, row->local, 4); put_port(r + 8, row->lport);
            memcpy(r + 12, row->remote, 4); put_port(r + 16, row->rport); memcpy(r + 20, &pid, 4);
        } else if (tcp) {           /* local[16], scope, port, remote[16], scope, port, state, pid */
            memcpy(r, row->local, 16); put_port(r + 20, row->lport);
            memcpy(r + 24, row->remote, 16); put_port(r + 44, row->rport);
            memcpy(r + 48, &state, 4); memcpy(r + 52, &pid, 4);
        } else if (!v6) {           /* local addr, local port, pid */
            memcpy(r, row->local, 4); put_port(r + 4, row->lport); memcpy(r + 8, &pid, 4);
        } else {                    /* local[16], scope, port, pid */
            memcpy(r, row->local, 16); put_port(r + 20, row->lport); memcpy(r + 24, &pid, 4);
        }
    }
    *size = needed;
    free(rows);
    return 0;
}

/* Table classes: TCP_TABLE_OWNER_PID_ALL (5) and UDP_TABLE_OWNER_PID (1) are the ones served. */
uint32_t GetExtendedTcpTable(void *table, uint32_t *size, int order, uint32_t family, int table_class, uint32_t reserved) {
    (void)order; (void)reserved;
    return table_class == 5 ? fill(table, size, 1, family) : ERROR_INVALID_PARAMETER;
}

uint32_t GetExtendedUdpTable(void *table, uint32_t *size, int order, uint32_t family, int table_class, uint32_t reserved) {
    (void)order; (void)reserved;
    return table_class == 1 ? fill(table, size, 0, family) : ERROR_INVALID_PARAMETER;
}
