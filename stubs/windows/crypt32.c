/* Stand-in for Windows' crypt32.dll, built as libcrypt32.so for Mono: CertOpenSystemStore,
   CertFindCertificateInStore (CERT_FIND_SUBJECT_STR, first match only), CertFreeCertificateContext
   and CertCloseStore over Mono's per-user certificate stores, the .cer files that Mono's certmgr
   writes to $XDG_CONFIG_HOME (or ~/.config)/.mono/certs/<store>/. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define CERT_FIND_SUBJECT_STR 0x00080007

typedef struct { uint32_t encoding; unsigned char *data; uint32_t size; void *info; void *store; } CertContext;

/* Reads one DER element at p: sets its body and length, returns the position after it. */
static const unsigned char *der(const unsigned char *p, const unsigned char *end, const unsigned char **body, size_t *len)
{
    size_t n, k;
    if (end - p < 2)
        return NULL;
    n = p[1];
    p += 2;
    if (n & 0x80) {
        for (k = n & 0x7f, n = 0; k > 0 && p < end; k--)
            n = (n << 8) | *p++;
    }
    if (n > (size_t)(end - p))
        return NULL;
    *body = p;
    *len = n;
    return p + n;
}

/* True when the subject of the DER certificate holds text (ASCII, any case). */
static int subject_has(const unsigned char *cert, size_t size, const char *text)
{
    const unsigned char *p, *end, *body;
    size_t len, tlen = strlen(text), i;
    int field;
    if (!der(cert, cert + size, &p, &len) || !der(p, p + len, &p, &len))
        return 0;
    end = p + len;
    if (p < end && *p == 0xA0)
        p = der(p, end, &body, &len); /* version */
    for (field = 0; p && field < 5; field++) /* serial, algorithm, issuer, validity, subject */
        p = der(p, end, &body, &len);
    for (i = 0; p && i + tlen <= len; i++)
        if (strncasecmp((const char *)body + i, text, tlen) == 0)
            return 1;
    return 0;
}

void *CertOpenSystemStore(void *prov, const char *name)
{
    const char *config = getenv("XDG_CONFIG_HOME");
    char *dir = malloc(4096);
    if (config && *config)
        snprintf(dir, 4096, "%s/.mono/certs/%s", config, name);
    else
        snprintf(dir, 4096, "%s/.config/.mono/certs/%s", getenv("HOME"), name);
    return dir;
}

int CertCloseStore(void *store, uint32_t flags)
{
    free(store);
    return 1;
}

/* The find string comes as UTF-16; the previous-context argument is not used by the callers. */
void *CertFindCertificateInStore(void *store, uint32_t encoding, uint32_t flags, uint32_t type, const uint16_t *find, void *prev)
{
    char text[256], path[4352];
    size_t i;
    DIR *dir;
    struct dirent *e;
    CertContext *found = NULL;
    if (type != CERT_FIND_SUBJECT_STR || !(dir = opendir(store)))
        return NULL;
    for (i = 0; find[i] && i < sizeof text - 1; i++)
        text[i] = find[i] < 128 ? (char)find[i] : '?';
    text[i] = 0;
    while (!found && (e = readdir(dir))) {
        FILE *f;
        long size;
        unsigned char *data;
        if (!strstr(e->d_name, ".cer"))
            continue;
        snprintf(path, sizeof path, "%s/%s", (char *)store, e->d_name);
        if (!(f = fopen(path, "rb")))
            continue;
        fseek(f, 0, SEEK_END);
        size = ftell(f);
        rewind(f);
        data = malloc(size > 0 ? size : 1);
        if (size > 0 && fread(data, 1, size, f) == (size_t)size && subject_has(data, size, text)) {
            found = calloc(1, sizeof *found);
            *found = (CertContext){ encoding, data, (uint32_t)size, NULL, store };
        } else
            free(data);
        fclose(f);
    }
    closedir(dir);
    return found;
}

int CertFreeCertificateContext(void *context)
{
    if (context)
        free(((CertContext *)context)->data);
    free(context);
    return 1;
}
