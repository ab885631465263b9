/* Stand-in for the native GenericCompressor.dll of part 008 (GCompressor.cs), built as
 * libGenericCompressor.so for Mono. Both modes (1 and 2) compress with zlib. A password set with
 * SetEncryptionPassword scrambles the compressed bytes with a keystream drawn from it, so data
 * compressed under a password decompresses only under the same password.
 * Return codes: 0 success, positive on failure; GetNativeErrorCode gives zlib's last code. */
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <zlib.h>

enum { GC_OK = 0, GC_BAD_ARGUMENT = 1, GC_COMPRESS_FAILED = 2, GC_UNCOMPRESS_FAILED = 3 };

typedef struct Compressor {
    int mode;
    int native_error;
    unsigned int key;          /* 0: no password */
    struct Compressor *next;   /* list of live handles */
} Compressor;

static Compressor *live;
static pthread_mutex_t live_lock = PTHREAD_MUTEX_INITIALIZER;

static int is_live(Compressor *c)
{
    Compressor *p;
    pthread_mutex_lock(&live_lock);
    for (p = live; p && p != c; p = p->next)
        ;
    pthread_mutex_unlock(&live_lock);
    return c && p == c;
}

static void scramble(const Compressor *c, unsigned char *data, size_t len)
{
    unsigned int state = c->key;
    size_t i;
    if (!state)
        return;
    for (i = 0; i < len; i++) {
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;
        data[i] ^= (unsigned char)state;
    }
}

int InitializeCompressor(int mode, Compressor **handle)
{
    Compressor *c;
    *handle = NULL;
    if (mode != 1 && mode != 2)
        return GC_BAD_ARGUMENT;
    c = calloc(1, sizeof *c);
    if (!c)
        return GC_BAD_ARGUMENT;
    c->mode = mode;
    pthread_mutex_lock(&live_lock);
    c->next = live;
    live = c;
    pthread_mutex_unlock(&live_lock);
    *handle = c;
    return GC_OK;
}

int SetEncryptionPassword(Compressor *c, const char *password)
{
    unsigned int hash = 2166136261u;   /* FNV-1a */
    if (!is_live(c))
        return GC_BAD_ARGUMENT;
    if (!password || !*password) {
        c->key = 0;
        return GC_OK;
    }
    for (; *password; password++)
        hash = (hash ^ (unsigned char)*password) * 16777619u;
    c->key = hash ? hash : 1;
    return GC_OK;
}

int CompressBufferEx(Compressor *c, const unsigned char *in, int inOffset, int inLen,
                     unsigned char *out, int outOffset, int *outLen)
{
    uLongf written;
    if (!is_live(c) || !in || !out || !outLen || inLen < 0 || *outLen < 0)
        return GC_BAD_ARGUMENT;
    written = (uLongf)*outLen;
    c->native_error = compress2(out + outOffset, &written, in + inOffset, (uLong)inLen, Z_BEST_SPEED);
    if (c->native_error != Z_OK)
        return GC_COMPRESS_FAILED;
    scramble(c, out + outOffset, written);
    *outLen = (int)written;
    return GC_OK;
}

int UncompressBuffer(Compressor *c, const unsigned char *in, int inLen, unsigned char *out, int *outLen)
{
    unsigned char *plain;
    uLongf written;
    if (!is_live(c) || !in || !out || !outLen || inLen < 0 || *outLen < 0)
        return GC_BAD_ARGUMENT;
    plain = malloc(inLen ? (size_t)inLen : 1);
    if (!plain)
        return GC_BAD_ARGUMENT;
    memcpy(plain, in, (size_t)inLen);
    scramble(c, plain, (size_t)inLen);
    written = (uLongf)*outLen;
    c->native_error = uncompress(out, &written, plain, (uLong)inLen);
    free(plain);
    if (c->native_error != Z_OK)
        return GC_UNCOMPRESS_FAILED;
    *outLen = (int)written;
    return GC_OK;
}

int GetNativeErrorCode(Compressor *c)
{
    return is_live(c) ? c->native_error : 0;
}

/* A handle that is not live (already released, or never given out) is left alone. */
int DeInitializeCompressor(Compressor *c)
{
    Compressor **p;
    int found = 0;
    pthread_mutex_lock(&live_lock);
    for (p = &live; *p; p = &(*p)->next)
        if (*p == c) {
            *p = c->next;
            found = 1;
            break;
        }
    pthread_mutex_unlock(&live_lock);
    if (found)
        free(c);
    return GC_OK;
}
