/*
 * Stand-in for the vendor's UHFGate.dll and the gate reader behind it (not the vendor's code).
 * Built with gcc into a file named UHFGate.dll, which .NET on Linux loads by that name.
 * Only the entry points that GateNativeMethods calls are here.
 *
 * OpenNetPort opens a TCP connection to ip:port; the peer at the other end plays the device
 * with plain text lines:
 *   peer -> library: "TT HEX"  one frame, TT = message type, HEX = its data (spaces allowed)
 *   library -> peer: one line per actuator command:
 *                    "BUZZER on off count volume", "LED on off count color",
 *                    "RELAY num status time", "CLEAR"
 * Registers are kept here per connection: one never written reads as failed, a written one reads
 * back what was written. No frame waiting: 0 with no data. Peer gone: a non-zero code.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define MAX_CONN 64
#define MAX_CFG 64
#define IN_SIZE 8192

#define ERR_CFG_UNSET 0x01
#define ERR_CONNECT 0x35
#define ERR_PEER_GONE 0x36
#define ERR_HANDLE 0x37

typedef struct {
    int fd;
    int in_len;
    char in[IN_SIZE];
    unsigned char cfg_len[MAX_CFG];
    unsigned char cfg_set[MAX_CFG];
    unsigned char cfg[MAX_CFG][255];
} conn_t;

static conn_t conns[MAX_CONN];

static conn_t *get_conn(int handle)
{
    if (handle < 1 || handle > MAX_CONN || conns[handle - 1].fd <= 0) return NULL;
    return &conns[handle - 1];
}

static int send_line(conn_t *c, const char *line)
{
    size_t len = strlen(line);
    return send(c->fd, line, len, MSG_NOSIGNAL) == (ssize_t)len ? 0 : ERR_PEER_GONE;
}

/* Writes one actuator command line to the peer. */
static int command(int handle, const char *fmt, ...)
{
    conn_t *c = get_conn(handle);
    if (!c) return ERR_HANDLE;
    char line[64];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    return send_line(c, line);
}

/* Reads what the peer has sent so far without waiting; non-zero when the peer is gone. */
static int fill(conn_t *c)
{
    while (c->in_len < IN_SIZE) {
        ssize_t n = recv(c->fd, c->in + c->in_len, IN_SIZE - c->in_len, MSG_DONTWAIT);
        if (n > 0) { c->in_len += (int)n; continue; }
        if (n < 0 && (errno == EAGAIN || errno == EWOULDBLOCK)) return 0;
        if (n < 0 && errno == EINTR) continue;
        return ERR_PEER_GONE;
    }
    return 0;
}

static int hexval(char ch)
{
    if (ch >= '0' && ch <= '9') return ch - '0';
    if (ch >= 'a' && ch <= 'f') return ch - 'a' + 10;
    if (ch >= 'A' && ch <= 'F') return ch - 'A' + 10;
    return -1;
}

/*
 * Takes the next complete line off the input as one frame: the first byte is the type, the rest
 * the data. Returns the data length, -1 when no complete line waits. Blank or broken lines are
 * dropped. A frame longer than max stays queued (-2) for a later call with more room.
 */
static int next_frame(conn_t *c, unsigned char *type, unsigned char *data, int max)
{
    for (;;) {
        char *nl = memchr(c->in, '\n', c->in_len);
        if (!nl) return -1;
        unsigned char bytes[260];
        int count = 0, hi = -1, bad = 0;
        for (char *p = c->in; p < nl; p++) {
            if (*p == ' ' || *p == '\t' || *p == '\r') continue;
            int v = hexval(*p);
            if (v < 0 || count >= (int)sizeof bytes) { bad = 1; break; }
            if (hi < 0) hi = v; else { bytes[count++] = (unsigned char)(hi << 4 | v); hi = -1; }
        }
        int used = (int)(nl - c->in) + 1;
        if (!bad && hi < 0 && count >= 1 && count - 1 > max) return -2;
        memmove(c->in, c->in + used, c->in_len - used);
        c->in_len -= used;
        if (bad || hi >= 0 || count < 1 || count - 1 > 254) continue;
        *type = bytes[0];
        memcpy(data, bytes + 1, count - 1);
        return count - 1;
    }
}

int OpenNetPort(int Port, const char *IPaddr, unsigned char *ComAddr, int *PortHandle)
{
    (void)ComAddr;
    struct sockaddr_in addr = {0};
    addr.sin_family = AF_INET;
    addr.sin_port = htons((unsigned short)Port);
    if (inet_pton(AF_INET, IPaddr, &addr.sin_addr) != 1) return ERR_CONNECT;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0) return ERR_CONNECT;
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) { close(fd); return ERR_CONNECT; }

    /* Several readers may be opened at once in one process: a free slot is claimed atomically. */
    for (int i = 0; i < MAX_CONN; i++) {
        if (!__sync_bool_compare_and_swap(&conns[i].fd, 0, -1)) continue;
        conns[i].in_len = 0;
        memset(conns[i].cfg_set, 0, sizeof conns[i].cfg_set);
        conns[i].fd = fd;
        *PortHandle = i + 1;
        return 0;
    }
    close(fd);
    return ERR_CONNECT;
}

int CloseNetPort(int PortHandle)
{
    conn_t *c = get_conn(PortHandle);
    if (!c) return ERR_HANDLE;
    close(c->fd);
    c->fd = 0;
    return 0;
}

int GetControllerInfo(unsigned char *ConAddr, unsigned char *ProductCode, unsigned char *Version,
                      unsigned char *DevSN, int PortHandle)
{
    (void)ConAddr;
    conn_t *c = get_conn(PortHandle);
    if (!c) return ERR_HANDLE;
    *ProductCode = 0x16;
    Version[0] = 1;
    Version[1] = 0;
    DevSN[0] = 0x53; DevSN[1] = 0x54; DevSN[2] = 0x55; DevSN[3] = (unsigned char)PortHandle;
    return 0;
}

int GetControllerConfig(unsigned char ConAddr, unsigned char CFGNo, unsigned char *CFGLen,
                        unsigned char *CFGData, int PortHandle)
{
    (void)ConAddr;
    conn_t *c = get_conn(PortHandle);
    if (!c) return ERR_HANDLE;
    if (CFGNo >= MAX_CFG || !c->cfg_set[CFGNo] || c->cfg_len[CFGNo] > *CFGLen) return ERR_CFG_UNSET;
    memcpy(CFGData, c->cfg[CFGNo], c->cfg_len[CFGNo]);
    *CFGLen = c->cfg_len[CFGNo];
    return 0;
}

int ConfigureController(unsigned char ConAddr, unsigned char CFGNo, unsigned char CFGLen,
                        const unsigned char *CFGData, int PortHandle)
{
    (void)ConAddr;
    conn_t *c = get_conn(PortHandle);
    if (!c) return ERR_HANDLE;
    if (CFGNo >= MAX_CFG) return ERR_CFG_UNSET;
    memcpy(c->cfg[CFGNo], CFGData, CFGLen);
    c->cfg_len[CFGNo] = CFGLen;
    c->cfg_set[CFGNo] = 1;
    return 0;
}

int GetChannelMessage(unsigned char ConAddr, unsigned char *PacketNo, unsigned char *Msg,
                      unsigned char *MsgLength, unsigned char *MsgType, int PortHandle)
{
    (void)ConAddr;
    conn_t *c = get_conn(PortHandle);
    if (!c) return ERR_HANDLE;
    int gone = fill(c);
    *MsgLength = 0;
    int n = next_frame(c, MsgType, Msg, 255);
    if (n < 0) return gone;
    *PacketNo = (unsigned char)(*PacketNo + 1);
    *MsgLength = (unsigned char)n;
    return 0;
}

/* Packs the waiting frames as GateService.PollBatch unpacks them: length (type + data), type, data. */
int GetChannelAdvMessage(unsigned char ConAddr, unsigned char *PacketNo, unsigned char *MsgNum,
                         unsigned char *Msg, unsigned char *MsgLength, int PortHandle)
{
    (void)ConAddr;
    conn_t *c = get_conn(PortHandle);
    if (!c) return ERR_HANDLE;
    int gone = fill(c);
    int total = 0, frames = 0, n;
    unsigned char type;
    while ((n = next_frame(c, &type, Msg + total + 2, 255 - total - 2)) >= 0) {
        Msg[total] = (unsigned char)(n + 1);
        Msg[total + 1] = type;
        total += n + 2;
        frames++;
    }
    *MsgNum = (unsigned char)frames;
    *MsgLength = (unsigned char)total;
    if (frames == 0) return gone;
    *PacketNo = (unsigned char)(*PacketNo + 1);
    return 0;
}

int Acknowledge(unsigned char ConAddr, int PortHandle)
{
    (void)ConAddr;
    return get_conn(PortHandle) ? 0 : ERR_HANDLE;
}

int ClearBuffer(unsigned char ConAddr, int PortHandle)
{
    (void)ConAddr;
    conn_t *c = get_conn(PortHandle);
    if (!c) return ERR_HANDLE;
    c->in_len = 0;
    return send_line(c, "CLEAR\n");
}

int SetBuzzer(unsigned char ConAddr, unsigned char onTime, unsigned char offTime, unsigned char Count,
              unsigned char vol, int PortHandle)
{
    (void)ConAddr;
    return command(PortHandle, "BUZZER %d %d %d %d\n", onTime, offTime, Count, vol);
}

int SetLED(unsigned char ConAddr, unsigned char onTime, unsigned char offTime, unsigned char Count,
           unsigned char color, int PortHandle)
{
    (void)ConAddr;
    return command(PortHandle, "LED %d %d %d %d\n", onTime, offTime, Count, color);
}

int SetRelay(unsigned char ConAddr, unsigned char num, unsigned char status, unsigned char time, int PortHandle)
{
    (void)ConAddr;
    return command(PortHandle, "RELAY %d %d %d\n", num, status, time);
}

/* The stand-in has no RF front end: every antenna reports the same return loss. */
int GetRerurnLoss(unsigned char ConAddr, unsigned char antenna, unsigned char *returnloss, int PortHandle)
{
    (void)ConAddr;
    (void)antenna;
    if (!get_conn(PortHandle)) return ERR_HANDLE;
    *returnloss = 20;
    return 0;
}
