/* Stand-in for IIT's EUSignCP.dll: only the exports that kep-signer needs to sign and to report.
   Its own key format is a text file: line 1 the key's password, line 2 the owner's tax ID.
   The "signature" is a plain 32-byte digest of the key and the data, not a qualified e-signature. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EU_ERROR_NONE 0
#define EU_ERROR_BAD_PARAMETER 2
#define EU_ERROR_NO_KEY 3
#define EU_ERROR_BAD_PASSWORD 24

static char owner_name[] = "Власник ключа (стенд)";
static char owner_tax_id[64];
static uint64_t key_digest;
static int key_loaded;

static uint64_t fnv1a(uint64_t hash, const unsigned char *data, size_t size)
{
    while (size--) {
        hash ^= *data++;
        hash *= 1099511628211ULL;
    }
    return hash;
}

int EUInitialize(void)
{
    return EU_ERROR_NONE;
}

void EUFinalize(void)
{
    key_loaded = 0;
}

int EUReadPrivateKeyBinary(const unsigned char *key, int key_size, const char *password, unsigned char *info)
{
    const unsigned char *end = key + key_size, *line2, *tax_end;
    size_t pass_len;
    int filled = 1;
    if (!key || key_size <= 0 || !info)
        return EU_ERROR_BAD_PARAMETER;
    line2 = memchr(key, '\n', key_size);
    pass_len = (line2 ? line2 : end) - key;
    if (pass_len && key[pass_len - 1] == '\r')
        pass_len--;
    if (!password || strlen(password) != pass_len || memcmp(password, key, pass_len) != 0)
        return EU_ERROR_BAD_PASSWORD;
    line2 = line2 ? line2 + 1 : end;
    for (tax_end = line2; tax_end < end && *tax_end != '\r' && *tax_end != '\n'; tax_end++)
        ;
    if (tax_end - line2 >= (long)sizeof owner_tax_id)
        return EU_ERROR_BAD_PARAMETER;
    memcpy(owner_tax_id, line2, tax_end - line2);
    owner_tax_id[tax_end - line2] = 0;

    /* owner info: an int, then char pointers packed at 4 bytes */
    char *fields[] = { owner_name, owner_tax_id };
    memcpy(info, &filled, sizeof filled);
    memcpy(info + 4, fields, sizeof fields);

    key_digest = fnv1a(14695981039346656037ULL, key, key_size);
    key_loaded = 1;
    return EU_ERROR_NONE;
}

int EUSignData(const unsigned char *data, int data_size, char **signed_text, unsigned char **signature, int *signature_size)
{
    uint64_t hash;
    unsigned char *out;
    int i;
    (void)signed_text;
    if (!key_loaded)
        return EU_ERROR_NO_KEY;
    if (!signature || !signature_size || data_size < 0)
        return EU_ERROR_BAD_PARAMETER;
    out = malloc(32);
    if (!out)
        return EU_ERROR_BAD_PARAMETER;
    hash = key_digest;
    for (i = 0; i < 4; i++) {
        hash = fnv1a(hash ^ (uint64_t)i, data, (size_t)data_size);
        memcpy(out + i * 8, &hash, 8);
    }
    *signature = out;
    *signature_size = 32;
    return EU_ERROR_NONE;
}

void EUFreeMemory(void *memory)
{
    free(memory);
}

const char *EUGetErrorDesc(int error)
{
    switch (error) {
    case EU_ERROR_NONE: return "Помилки немає";
    case EU_ERROR_BAD_PARAMETER: return "Невірний параметр";
    case EU_ERROR_NO_KEY: return "Особистий ключ не зчитано";
    case EU_ERROR_BAD_PASSWORD: return "Невірний пароль до особистого ключа";
    default: return "Невідома помилка";
    }
}
