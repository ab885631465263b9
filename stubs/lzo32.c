/* Stand-in for lzo32.dll (part 005, FTCompressor.cs), built as liblzo32.so for Mono over
 * Debian's liblzo2 (lzo1x). CompressData and UncompressData allocate the output themselves and
 * give its length; FreeDest frees it. The length passed to UncompressData is only a first guess
 * of the output size: longer output is still given back whole. Codes are LZO's (0 = success). */
#include <stdlib.h>
#include <lzo/lzo1x.h>

#define MAX_OUTPUT (64 * 1024 * 1024)

int InitLZO(void)
{
    return lzo_init();
}

int CompressData(const unsigned char *source, int sourceLen, unsigned char **dest, int *destLen)
{
    lzo_uint written = 0;
    unsigned char *out = malloc((size_t)sourceLen + sourceLen / 16 + 64 + 3);
    void *work = malloc(LZO1X_1_MEM_COMPRESS);
    int result = (out && work) ? lzo1x_1_compress(source, (lzo_uint)sourceLen, out, &written, work) : LZO_E_OUT_OF_MEMORY;
    free(work);
    if (result != LZO_E_OK) {
        free(out);
        return result;
    }
    *dest = out;
    *destLen = (int)written;
    return LZO_E_OK;
}

int UncompressData(const unsigned char *source, int sourceLen, unsigned char **dest, int *destLen)
{
    size_t capacity = *destLen > 0 ? (size_t)*destLen : 4096;
    for (;;) {
        lzo_uint written = capacity;
        unsigned char *out = malloc(capacity);
        int result = out ? lzo1x_decompress_safe(source, (lzo_uint)sourceLen, out, &written, NULL) : LZO_E_OUT_OF_MEMORY;
        if (result == LZO_E_OUTPUT_OVERRUN && capacity < MAX_OUTPUT) {
            free(out);
            capacity *= 2;
            continue;
        }
        if (result != LZO_E_OK && result != LZO_E_INPUT_NOT_CONSUMED) {
            free(out);
            return result;
        }
        *dest = out;
        *destLen = (int)written;
        return result;
    }
}

void FreeDest(void *buffer)
{
    free(buffer);
}
