/* Stand-in for Windows' iphlpapi.dll: GetIpForwardTable as RecordPcap declares and reads it
   (a 4-byte entry count, then rows of 14 4-byte fields), filled from /proc/net/route. */
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define MAX_ROUTES 256
#define ROW_FIELDS 14

int GetIpForwardTable(uint32_t *table, int *size, int order)
{
    uint32_t rows[MAX_ROUTES][ROW_FIELDS];
    uint32_t count = 0;
    char iface[64], line[512];
    unsigned dest, gateway, flags, refcnt, use, metric, mask;
    FILE *routes = fopen("/proc/net/route", "r");
    if (routes == NULL)
        return 1;
    fgets(line, sizeof line, routes); /* the header */
    while (count < MAX_ROUTES && fgets(line, sizeof line, routes))
        if (sscanf(line, "%63s %x %x %x %u %u %u %x", iface, &dest, &gateway, &flags, &refcnt, &use, &metric, &mask) == 8) {
            memset(rows[count], 0, sizeof rows[count]);
            rows[count][0] = dest;
            rows[count][1] = mask;
            rows[count][3] = gateway;
            rows[count][4] = if_nametoindex(iface);
            rows[count][9] = metric;
            count++;
        }
    fclose(routes);

    int needed = sizeof count + count * sizeof rows[0];
    if (table == NULL || *size < needed) {
        *size = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    table[0] = count;
    memcpy(table + 1, rows, count * sizeof rows[0]);
    return 0;
}
