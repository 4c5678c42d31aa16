/*
 * Stand-in for the two functions of Windows' iphlpapi.dll that Rede.cs calls, for Mono on Linux
 * (installed as the system library /usr/local/lib/libiphlpapi.so, which Mono loads for
 * [DllImport("iphlpapi.dll")] in every copy of the program, as Windows has iphlpapi.dll). GetBestInterface
 * picks the route of /proc/net/route that fits the destination best; GetIpNetTable fills the
 * MIB_IPNETTABLE layout (row count, then 24-byte rows) from /proc/net/arp. Interface indexes are
 * the kernel's, the same that Mono's GetIPv4Properties().Index gives.
 */
#include <arpa/inet.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_FOUND 1168

typedef struct {
    uint32_t dwIndex, dwPhysAddrLen;
    unsigned char bPhysAddr[8];
    uint32_t dwAddr, dwType;
} MIB_IPNETROW;

/* destino e máscaras no mesmo formato de memória (ordem de rede), como em /proc/net/route */
int GetBestInterface(uint32_t dwDestAddr, uint32_t *pdwBestIfIndex)
{
    FILE *f = fopen("/proc/net/route", "r");
    char linha[256], nome[IF_NAMESIZE + 1], melhor[IF_NAMESIZE + 1] = "";
    unsigned dest, gw, flags, refs, uso, metrica, mascara;
    int bits = -1;
    unsigned menorMetrica = 0;
    if (!f) return ERROR_NOT_FOUND;
    if (!fgets(linha, sizeof linha, f)) { fclose(f); return ERROR_NOT_FOUND; }
    while (fgets(linha, sizeof linha, f)) {
        if (sscanf(linha, "%16s %x %x %x %u %u %u %x", nome, &dest, &gw, &flags, &refs, &uso, &metrica, &mascara) != 8) continue;
        if (!(flags & 1) || (dwDestAddr & mascara) != dest) continue; /* RTF_UP */
        int b = __builtin_popcount(mascara);
        if (b > bits || (b == bits && metrica < menorMetrica)) { bits = b; menorMetrica = metrica; strcpy(melhor, nome); }
    }
    fclose(f);
    if (bits < 0) return ERROR_NOT_FOUND;
    *pdwBestIfIndex = if_nametoindex(melhor);
    return *pdwBestIfIndex ? 0 : ERROR_NOT_FOUND;
}

int GetIpNetTable(void *pIpNetTable, uint32_t *pdwSize, int bOrder)
{
    MIB_IPNETROW linhas[1024];
    uint32_t n = 0;
    char linha[256], ip[64], mac[64], masc[64], dev[IF_NAMESIZE + 1];
    unsigned tipoHw, flags, m[6];
    FILE *f = fopen("/proc/net/arp", "r");
    (void)bOrder;
    if (f) {
        if (fgets(linha, sizeof linha, f))
            while (n < 1024 && fgets(linha, sizeof linha, f)) {
                if (sscanf(linha, "%63s %x %x %63s %63s %16s", ip, &tipoHw, &flags, mac, masc, dev) != 6) continue;
                MIB_IPNETROW *r = &linhas[n];
                memset(r, 0, sizeof *r);
                if (sscanf(mac, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) == 6)
                    for (int i = 0; i < 6; i++) r->bPhysAddr[i] = (unsigned char)m[i];
                r->dwIndex = if_nametoindex(dev);
                r->dwPhysAddrLen = 6;
                r->dwAddr = inet_addr(ip);
                /* 2 = inválida (incompleta), 3 = dinâmica, 4 = estática */
                r->dwType = (flags & 0x4) ? 4 : (flags & 0x2) ? 3 : 2;
                n++;
            }
        fclose(f);
    }
    uint32_t precisa = 4 + n * sizeof(MIB_IPNETROW);
    if (pIpNetTable == NULL || *pdwSize < precisa) { *pdwSize = precisa; return ERROR_INSUFFICIENT_BUFFER; }
    memcpy(pIpNetTable, &n, 4);
    memcpy((char *)pIpNetTable + 4, linhas, n * sizeof(MIB_IPNETROW));
    *pdwSize = precisa;
    return 0;
}
