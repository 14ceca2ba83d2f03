/* Stand-in for Windows' IP Helper library (iphlpapi.dll) on Linux, built as iphlpapi.dll.so.
 * It exports GetExtendedTcpTable for IPv4 and the owner-pid table of all connections: the rows
 * come from /proc/net/tcp, each socket's owner from the socket links under /proc/<pid>/fd. */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_NOT_SUPPORTED 50
#define ERROR_INSUFFICIENT_BUFFER 122
#define TCP_TABLE_OWNER_PID_ALL 5

typedef struct
{
    unsigned state, localAddr, localPort, remoteAddr, remotePort, owningPid;
} Row;

/* Linux numbers the states from ESTABLISHED = 1, Windows from CLOSED = 1. */
static const unsigned windowsStates[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9, 4 };

static int compareLocal(const void *a, const void *b)
{
    const Row *x = a, *y = b;
    unsigned long long kx = (unsigned long long)ntohl(x->localAddr) << 16 | ntohs(x->localPort);
    unsigned long long ky = (unsigned long long)ntohl(y->localAddr) << 16 | ntohs(y->localPort);
    return kx < ky ? -1 : kx > ky;
}

/* Gives each row whose socket inode a process holds that process's id. */
static void findOwners(Row *rows, unsigned long *inodes, unsigned count)
{
    DIR *proc = opendir("/proc");
    struct dirent *process, *fd;
    char path[300], link[64];
    unsigned long inode;
    while (proc && (process = readdir(proc)))
    {
        unsigned pid = (unsigned)atoi(process->d_name);
        snprintf(path, sizeof path, "/proc/%s/fd", process->d_name);
        DIR *fds = pid ? opendir(path) : NULL;
        while (fds && (fd = readdir(fds)))
        {
            snprintf(path, sizeof path, "/proc/%u/fd/%s", pid, fd->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            link[n < 0 ? 0 : n] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) == 1)
                for (unsigned i = 0; i < count; i++)
                    if (inodes[i] == inode)
                        rows[i].owningPid = pid;
        }
        if (fds)
            closedir(fds);
    }
    if (proc)
        closedir(proc);
}

unsigned GetExtendedTcpTable(void *table, int *size, int sort, unsigned ipVersion, int tableClass, unsigned reserved)
{
    if (ipVersion != AF_INET || tableClass != TCP_TABLE_OWNER_PID_ALL)
        return ERROR_NOT_SUPPORTED;

    FILE *file = fopen("/proc/net/tcp", "r");
    Row *rows = NULL;
    unsigned long *inodes = NULL;
    unsigned count = 0, capacity = 0, state, localPort, remotePort;
    char line[512];
    Row row = { 0 };
    unsigned long inode;
    while (file && fgets(line, sizeof line, file))
    {
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*s %*s %*s %*s %*s %lu", &row.localAddr, &localPort,
                   &row.remoteAddr, &remotePort, &state, &inode) != 6)
            continue;
        if (count == capacity)
        {
            capacity = capacity ? capacity * 2 : 64;
            rows = realloc(rows, capacity * sizeof *rows);
            inodes = realloc(inodes, capacity * sizeof *inodes);
        }
        row.state = state < sizeof windowsStates / sizeof *windowsStates ? windowsStates[state] : 0;
        row.localPort = htons(localPort);
        row.remotePort = htons(remotePort);
        rows[count] = row;
        inodes[count++] = inode;
    }
    if (file)
        fclose(file);

    findOwners(rows, inodes, count);
    if (sort)
        qsort(rows, count, sizeof *rows, compareLocal);

    unsigned result = ERROR_INSUFFICIENT_BUFFER;
    int needed = (int)(sizeof(unsigned) + count * sizeof *rows);
    if (table && *size >= needed)
    {
        *(unsigned *)table = count;
        memcpy((char *)table + sizeof(unsigned), rows, count * sizeof *rows);
        result = 0;
    }
    *size = needed;
    free(rows);
    free(inodes);
    return result;
}
