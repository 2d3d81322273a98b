/* Stand-in for Npcap's wpcap library. Debian's libpcap has no pcap_open, which SharpPcap calls
   for Npcap's open flags; it is defined here over libpcap, and every other pcap_ function
   resolves through libpcap, which this library is linked against. */
#include <stddef.h>
#include <string.h>

#define PCAP_ERRBUF_SIZE 256
#define PCAP_OPENFLAG_PROMISCUOUS 1

typedef struct pcap pcap_t;
pcap_t *pcap_create(const char *source, char *errbuf);
int pcap_set_snaplen(pcap_t *p, int snaplen);
int pcap_set_promisc(pcap_t *p, int promisc);
int pcap_set_timeout(pcap_t *p, int to_ms);
int pcap_activate(pcap_t *p);
char *pcap_geterr(pcap_t *p);
void pcap_close(pcap_t *p);

pcap_t *pcap_open(const char *source, int snaplen, int flags, int read_timeout, void *auth, char *errbuf)
{
    pcap_t *p = pcap_create(source, errbuf);
    if (p == NULL)
        return NULL;
    pcap_set_snaplen(p, snaplen);
    pcap_set_promisc(p, flags & PCAP_OPENFLAG_PROMISCUOUS);
    pcap_set_timeout(p, read_timeout);
    if (pcap_activate(p) < 0) {
        strncpy(errbuf, pcap_geterr(p), PCAP_ERRBUF_SIZE - 1);
        errbuf[PCAP_ERRBUF_SIZE - 1] = '\0';
        pcap_close(p);
        return NULL;
    }
    return p;
}
