/*
 * Stand-in for the WinDivert 2.x driver library (WinDivert.dll) on Linux. The driver is a Windows
 * device; here a network-layer handle takes its "captured" packets from UDP datagrams sent to
 * 127.0.0.1 at the port named by the environment variable WINDIVERT_STUB_PORT. Each datagram is
 * one flags byte (1 outbound, 2 loopback, 4 impostor) and then the IP packet. The handle's filter
 * is evaluated on each packet; a packet it does not select goes straight on, as the driver would
 * leave it alone. WinDivertSend delivers a reinjected packet, framed the same way, to the next
 * port, so whoever feeds packets sees what was let through and when. A flow-layer handle gives no
 * events and waits until shutdown. Shutdown wakes a blocked Recv, which then fails with
 * ERROR_NO_DATA; without the setting, Open fails with ERROR_FILE_NOT_FOUND as WinDivert does when
 * its driver is not installed. The filter language is the part of WinDivert's that the program
 * uses: true, false, outbound, inbound, loopback, impostor, ip, ipv6, tcp, udp, icmp, icmpv6,
 * combined with not/!, and/&&, or/|| and parentheses; any other text is rejected.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_DATA 232
#define LAYER_NETWORK 0
#define LAYER_FLOW 2
#define MAX_PROGRAM 256

enum { OP_TRUE = 1, OP_FALSE, OP_OUTBOUND, OP_INBOUND, OP_LOOPBACK, OP_IMPOSTOR, OP_IP, OP_IPV6, OP_TCP, OP_UDP,
       OP_ICMP, OP_ICMPV6, OP_NOT, OP_AND, OP_OR };

typedef struct { uint8_t code[MAX_PROGRAM]; int length; } Program;
typedef struct { int layer, sock, out, wake[2]; unsigned short port; volatile int shutdown; Program filter; } Handle;

/* ---- filter compiler: recursive descent to a postfix program ---- */
typedef struct { const char *text, *at, *error; Program *program; } Parser;

static const struct { const char *word; uint8_t op; } Words[] = {
    { "true", OP_TRUE }, { "false", OP_FALSE }, { "outbound", OP_OUTBOUND }, { "inbound", OP_INBOUND },
    { "loopback", OP_LOOPBACK }, { "impostor", OP_IMPOSTOR }, { "ipv6", OP_IPV6 }, { "ip", OP_IP },
    { "tcp", OP_TCP }, { "udp", OP_UDP }, { "icmpv6", OP_ICMPV6 }, { "icmp", OP_ICMP } };

static void skip(Parser *p) { while (*p->at == ' ' || *p->at == '\t' || *p->at == '\n' || *p->at == '\r') p->at++; }
static int is_word(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '.'; }
static int emit(Parser *p, uint8_t op) {
    if (p->program->length >= MAX_PROGRAM) { p->error = "Filter too long"; return 0; }
    p->program->code[p->program->length++] = op; return 1;
}
/* Accepts a keyword only as a whole word, or an operator symbol. */
static int take(Parser *p, const char *token) {
    skip(p);
    size_t n = strlen(token);
    if (strncmp(p->at, token, n) != 0) return 0;
    if (is_word(token[0]) && is_word(p->at[n])) return 0;
    p->at += n; return 1;
}
static int parse_or(Parser *p);
static int parse_unary(Parser *p) {
    if (take(p, "not") || take(p, "!")) return parse_unary(p) && emit(p, OP_NOT);
    if (take(p, "(")) {
        if (!parse_or(p)) return 0;
        if (!take(p, ")")) { p->error = "Expected ')'"; return 0; }
        return 1;
    }
    for (size_t i = 0; i < sizeof Words / sizeof *Words; i++) if (take(p, Words[i].word)) return emit(p, Words[i].op);
    p->error = "Unexpected token"; return 0;
}
static int parse_and(Parser *p) {
    if (!parse_unary(p)) return 0;
    while (take(p, "and") || take(p, "&&")) if (!parse_unary(p) || !emit(p, OP_AND)) return 0;
    return 1;
}
static int parse_or(Parser *p) {
    if (!parse_and(p)) return 0;
    while (take(p, "or") || take(p, "||")) if (!parse_and(p) || !emit(p, OP_OR)) return 0;
    return 1;
}
static int compile(const char *text, Program *program, const char **error, unsigned *position) {
    Parser p = { text, text, NULL, program };
    program->length = 0;
    if (!text) { if (error) *error = "Filter missing"; if (position) *position = 0; return 0; }
    if (parse_or(&p)) { skip(&p); if (*p.at) p.error = "Unexpected token"; }
    if (p.error) { if (error) *error = p.error; if (position) *position = (unsigned)(p.at - text); return 0; }
    return 1;
}

/* Evaluates the postfix program on one packet and its flags byte. */
static int evaluate(const Program *program, const uint8_t *packet, size_t length, uint8_t flags) {
    int stack[MAX_PROGRAM], top = 0;
    int version = length > 0 ? packet[0] >> 4 : 0;
    int protocol = version == 4 && length >= 20 ? packet[9] : version == 6 && length >= 40 ? packet[6] : -1;
    for (int i = 0; i < program->length; i++) {
        int value;
        switch (program->code[i]) {
            case OP_NOT: stack[top - 1] = !stack[top - 1]; continue;
            case OP_AND: top--; stack[top - 1] = stack[top - 1] && stack[top]; continue;
            case OP_OR: top--; stack[top - 1] = stack[top - 1] || stack[top]; continue;
            case OP_TRUE: value = 1; break;
            case OP_FALSE: value = 0; break;
            case OP_OUTBOUND: value = flags & 1; break;
            case OP_INBOUND: value = !(flags & 1); break;
            case OP_LOOPBACK: value = (flags & 2) != 0; break;
            case OP_IMPOSTOR: value = (flags & 4) != 0; break;
            case OP_IP: value = version == 4; break;
            case OP_IPV6: value = version == 6; break;
            case OP_TCP: value = protocol == 6; break;
            case OP_UDP: value = protocol == 17; break;
            case OP_ICMP: value = version == 4 && protocol == 1; break;
            default: value = version == 6 && protocol == 58; break;
        }
        stack[top++] = value;
    }
    return top == 1 && stack[0];
}

/* WINDIVERT_ADDRESS: Timestamp, then Layer:8 Event:8 Sniffed Outbound Loopback Impostor IPv6 bits. */
typedef struct { int64_t timestamp; uint32_t bits; uint32_t reserved; uint8_t data[64]; } Address;

static int deliver(Handle *h, const uint8_t *packet, size_t length, uint8_t flags) {
    uint8_t frame[1 + 65575];
    if (length > sizeof frame - 1) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    frame[0] = flags;
    memcpy(frame + 1, packet, length);
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons((unsigned short)(h->port + 1)), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    return sendto(h->out, frame, length + 1, 0, (struct sockaddr *)&to, sizeof to) == (ssize_t)(length + 1);
}

void *WinDivertOpen(const char *filter, int layer, int16_t priority, uint64_t flags) {
    (void)priority; (void)flags;
    const char *setting = getenv("WINDIVERT_STUB_PORT");
    if (!setting || !*setting) { errno = ERROR_FILE_NOT_FOUND; return (void *)(intptr_t)-1; }
    Handle *h = calloc(1, sizeof *h);
    if (!h) { errno = ERROR_INVALID_PARAMETER; return (void *)(intptr_t)-1; }
    h->layer = layer; h->sock = h->out = -1; h->port = (unsigned short)atoi(setting);
    if ((layer != LAYER_NETWORK && layer != LAYER_FLOW) || !compile(filter, &h->filter, NULL, NULL) || pipe(h->wake) != 0) {
        free(h); errno = ERROR_INVALID_PARAMETER; return (void *)(intptr_t)-1;
    }
    if (layer == LAYER_NETWORK) {
        struct sockaddr_in at = { .sin_family = AF_INET, .sin_port = htons(h->port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
        h->sock = socket(AF_INET, SOCK_DGRAM, 0);
        h->out = socket(AF_INET, SOCK_DGRAM, 0);
        int size = 8 << 20;
        setsockopt(h->sock, SOL_SOCKET, SO_RCVBUF, &size, sizeof size);
        if (h->sock < 0 || h->out < 0 || bind(h->sock, (struct sockaddr *)&at, sizeof at) != 0) {
            int error = errno;
            if (h->sock >= 0) close(h->sock);
            if (h->out >= 0) close(h->out);
            close(h->wake[0]); close(h->wake[1]); free(h);
            errno = error == EADDRINUSE ? 5 /* ERROR_ACCESS_DENIED */ : ERROR_INVALID_PARAMETER;
            return (void *)(intptr_t)-1;
        }
    }
    return h;
}

int WinDivertRecv(void *handle, uint8_t *packet, uint32_t length, uint32_t *received, Address *address) {
    Handle *h = handle;
    if (!h || h == (void *)(intptr_t)-1) { errno = ERROR_INVALID_HANDLE; return 0; }
    for (;;) {
        struct pollfd wait[2] = { { h->wake[0], POLLIN, 0 }, { h->sock, POLLIN, 0 } };
        if (h->shutdown) { errno = ERROR_NO_DATA; return 0; }
        if (poll(wait, h->layer == LAYER_NETWORK ? 2 : 1, -1) < 0) { if (errno == EINTR) continue; errno = ERROR_NO_DATA; return 0; }
        if (h->shutdown || (wait[0].revents & POLLIN)) { errno = ERROR_NO_DATA; return 0; }
        uint8_t frame[1 + 65575];
        ssize_t n = recv(h->sock, frame, sizeof frame, 0);
        if (n < 21) continue;
        uint8_t flags = frame[0];
        size_t size = (size_t)n - 1;
        if (!evaluate(&h->filter, frame + 1, size, flags)) { deliver(h, frame + 1, size, flags); continue; }
        if (!packet || length < size) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
        memcpy(packet, frame + 1, size);
        if (received) *received = (uint32_t)size;
        if (address) {
            struct timespec now; clock_gettime(CLOCK_MONOTONIC, &now);
            memset(address, 0, sizeof *address);
            address->timestamp = (int64_t)now.tv_sec * 10000000 + now.tv_nsec / 100;
            address->bits = (uint32_t)LAYER_NETWORK | (uint32_t)(flags & 1) << 17 | (uint32_t)(flags >> 1 & 1) << 18
                | (uint32_t)(flags >> 2 & 1) << 19 | (uint32_t)(frame[1] >> 4 == 6) << 20;
        }
        return 1;
    }
}

int WinDivertSend(void *handle, const uint8_t *packet, uint32_t length, uint32_t *sent, const Address *address) {
    Handle *h = handle;
    if (!h || h->layer != LAYER_NETWORK || !packet || !address) { errno = ERROR_INVALID_PARAMETER; return 0; }
    uint8_t flags = (uint8_t)((address->bits >> 17 & 1) | (address->bits >> 18 & 1) << 1 | (address->bits >> 19 & 1) << 2);
    if (!deliver(h, packet, length, flags)) return 0;
    if (sent) *sent = length;
    return 1;
}

/* QUEUE_LENGTH, QUEUE_TIME and QUEUE_SIZE are accepted; the stand-in has no queue to size. */
int WinDivertSetParam(void *handle, int param, uint64_t value) {
    (void)value;
    if (!handle || param < 0 || param > 2) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return 1;
}

int WinDivertShutdown(void *handle, int how) {
    Handle *h = handle;
    if (!h || how < 1 || how > 3) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (how & 1) { h->shutdown = 1; if (write(h->wake[1], "x", 1) < 0) return 0; }
    return 1;
}

int WinDivertClose(void *handle) {
    Handle *h = handle;
    if (!h) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (h->sock >= 0) close(h->sock);
    if (h->out >= 0) close(h->out);
    close(h->wake[0]); close(h->wake[1]);
    free(h);
    return 1;
}

/* The address words are in host order with address[3] the most significant. */
int WinDivertHelperFormatIPv6Address(const uint32_t *address, char *buffer, uint32_t length) {
    uint8_t bytes[16];
    for (int i = 0; i < 4; i++) { uint32_t word = htonl(address[3 - i]); memcpy(bytes + i * 4, &word, 4); }
    if (!buffer || !inet_ntop(AF_INET6, bytes, buffer, length)) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    return 1;
}

int WinDivertHelperCompileFilter(const char *filter, int layer, char *object, uint32_t length, const char **error, uint32_t *position) {
    Program program;
    unsigned at = 0;
    if (layer != LAYER_NETWORK && layer != LAYER_FLOW) { if (error) *error = "Invalid layer"; if (position) *position = 0; return 0; }
    if (!compile(filter, &program, error, &at)) { if (position) *position = at; return 0; }
    if (object) {
        if (length < (uint32_t)program.length + 1) { if (error) *error = "Object buffer too small"; if (position) *position = 0; return 0; }
        object[0] = (char)program.length;
        memcpy(object + 1, program.code, (size_t)program.length);
    }
    if (error) *error = NULL;
    if (position) *position = 0;
    return 1;
}
