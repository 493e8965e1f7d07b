/* Sustituto de winscard.dll (la API PC/SC de Windows) para los lectores de tarjetas: los lectores
 * con una tarjeta insertada son los nombrados en la variable de entorno GENERA_LECTORES, separados
 * por ';'. Sin la variable no hay lectores. Nombres en UTF-16 y longitudes en caracteres, como
 * los declara KeyGenerator. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_UNKNOWN_READER 0x80100009
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E

static const char *lectores(void)
{
    const char *v = getenv("GENERA_LECTORES");
    return v && *v ? v : NULL;
}

int32_t SCardEstablishContext(uint32_t scope, void *r1, void *r2, intptr_t *ctx)
{
    *ctx = 1;
    return 0;
}

int32_t SCardListReaders(intptr_t ctx, const uint16_t *groups, uint16_t *buf, uint32_t *len)
{
    const char *v = lectores();
    if (!v) { *len = 0; return SCARD_E_NO_READERS_AVAILABLE; }
    uint32_t need = strlen(v) + 2;
    if (!buf) { *len = need; return 0; }
    if (*len < need) return SCARD_E_INSUFFICIENT_BUFFER;
    for (uint32_t i = 0; i < need - 1; i++)
        buf[i] = v[i] == ';' || v[i] == 0 ? 0 : (unsigned char)v[i];
    buf[need - 1] = 0;
    *len = need;
    return 0;
}

int32_t SCardConnect(intptr_t ctx, const uint16_t *reader, uint32_t share, uint32_t proto, intptr_t *card, uint32_t *active)
{
    const char *v = lectores();
    while (v) {
        size_t n = strcspn(v, ";"), i = 0;
        while (i < n && reader[i] == (unsigned char)v[i]) i++;
        if (i == n && reader[n] == 0) { *card = 1; *active = 1; return 0; }
        v = v[n] ? v + n + 1 : NULL;
    }
    return SCARD_E_UNKNOWN_READER;
}

int32_t SCardDisconnect(intptr_t card, uint32_t disposition) { return 0; }

int32_t SCardReleaseContext(intptr_t ctx) { return 0; }
