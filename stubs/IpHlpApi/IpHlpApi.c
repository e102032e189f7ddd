/*
 * STAND-IN for the Windows IP Helper library (IpHlpApi.dll) on Linux: GetIpNetTable reads the
 * system's ARP table from /proc/net/arp, DeleteIpNetEntry removes one entry with SIOCDARP.
 * Built as libIpHlpApi.dll.so, which .NET loads for [DllImport("IpHlpApi.dll")].
 */
#include <arpa/inet.h>
#include <errno.h>
#include <net/if.h>
#include <net/if_arp.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_DATA 232
#define ERROR_NOT_FOUND 1168

/* The layout of IpNetRow in IpHlpNativeImports.cs. */
typedef struct {
    uint32_t dwIndex;
    uint32_t dwPhysAddrLen;
    uint8_t bPhysAddr[8];
    uint32_t dwAddr; /* network byte order */
    uint32_t dwType; /* 2 invalid, 3 dynamic, 4 static */
} IpNetRow;

static int compare_rows(const void *a, const void *b)
{
    uint32_t x = ntohl(((const IpNetRow *)a)->dwAddr), y = ntohl(((const IpNetRow *)b)->dwAddr);
    return x < y ? -1 : x > y;
}

/* Reads every row of /proc/net/arp; the caller frees *rows. */
static int read_rows(IpNetRow **rows)
{
    char line[256], ip[64], mac[64], mask[32], dev[IF_NAMESIZE + 1];
    unsigned int hwtype, flags;
    int count = 0, size = 0;
    FILE *f = fopen("/proc/net/arp", "r");
    *rows = NULL;
    if (f == NULL)
        return -1;
    if (fgets(line, sizeof line, f) == NULL) { /* header */
        fclose(f);
        return 0;
    }
    while (fgets(line, sizeof line, f) != NULL) {
        IpNetRow row;
        struct in_addr addr;
        unsigned int b[6];
        int i;
        if (sscanf(line, "%63s 0x%x 0x%x %63s %31s %16s", ip, &hwtype, &flags, mac, mask, dev) != 6 ||
            inet_pton(AF_INET, ip, &addr) != 1)
            continue;
        memset(&row, 0, sizeof row);
        row.dwIndex = if_nametoindex(dev);
        row.dwAddr = addr.s_addr;
        row.dwType = (flags & ATF_PERM) ? 4 : (flags & ATF_COM) ? 3 : 2;
        if (row.dwType != 2 && sscanf(mac, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) == 6) {
            row.dwPhysAddrLen = 6;
            for (i = 0; i < 6; i++)
                row.bPhysAddr[i] = (uint8_t)b[i];
        }
        if (count == size) {
            IpNetRow *more = realloc(*rows, (size = size * 2 + 16) * sizeof row);
            if (more == NULL)
                break;
            *rows = more;
        }
        (*rows)[count++] = row;
    }
    fclose(f);
    return count;
}

/* Fills a 4-byte row count followed by the rows; answers 122 with the size it needs when the
 * buffer is too small, 232 when the table has no row. */
uint32_t GetIpNetTable(void *table, uint32_t *size, int order)
{
    IpNetRow *rows;
    int count = read_rows(&rows);
    uint32_t needed, result = ERROR_SUCCESS;
    if (size == NULL || count < 0) {
        free(rows);
        return ERROR_INVALID_PARAMETER;
    }
    needed = sizeof(uint32_t) + (uint32_t)count * sizeof(IpNetRow);
    if (count == 0) {
        result = ERROR_NO_DATA;
    } else if (table == NULL || *size < needed) {
        *size = needed;
        result = ERROR_INSUFFICIENT_BUFFER;
    } else {
        uint32_t n = (uint32_t)count;
        if (order)
            qsort(rows, count, sizeof(IpNetRow), compare_rows);
        memcpy(table, &n, sizeof n);
        memcpy((char *)table + sizeof n, rows, count * sizeof(IpNetRow));
    }
    free(rows);
    return result;
}

/* Removes the entry of the row's address on the row's interface. */
uint32_t DeleteIpNetEntry(const IpNetRow *row)
{
    struct arpreq req;
    struct sockaddr_in *pa = (struct sockaddr_in *)&req.arp_pa;
    int s, rc, err;
    memset(&req, 0, sizeof req);
    if (row == NULL || if_indextoname(row->dwIndex, req.arp_dev) == NULL)
        return ERROR_INVALID_PARAMETER;
    pa->sin_family = AF_INET;
    pa->sin_addr.s_addr = row->dwAddr;
    s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0)
        return ERROR_ACCESS_DENIED;
    rc = ioctl(s, SIOCDARP, &req);
    err = errno;
    close(s);
    if (rc == 0)
        return ERROR_SUCCESS;
    if (err == ENXIO)
        return ERROR_NOT_FOUND;
    return (err == EPERM || err == EACCES) ? ERROR_ACCESS_DENIED : ERROR_INVALID_PARAMETER;
}
