/* Stand-in for XceedZip.dll (part 005, XceedCompressor.cs), a third party's licensed compression
 * library, built as libXceedZip.so for Mono. Its licence check stays in force: this stand-in
 * accepts no key, so XcCreateXceedCompressionA gives no handle, and XcCompress and XcUncompress,
 * which need a licensed handle, fail with XC_NOT_LICENSED. The other calls do what their names
 * say and accept no handle. */
#include <stdint.h>
#include <stdlib.h>

#define XC_NOT_LICENSED 1001

int XceedZipInitDLL(void)
{
    return 1;
}

int XceedZipShutdownDLL(void)
{
    return 1;
}

void *XcCreateXceedCompressionA(const char *key)
{
    (void)key;
    return NULL;
}

void XcDestroyXceedCompression(void *handle)
{
    (void)handle;
}

void XcSetEncryptionPassword(void *handle, const char *password)
{
    (void)handle;
    (void)password;
}

void *XzAlloc(int dataSize)
{
    return malloc(dataSize > 0 ? (size_t)dataSize : 1);
}

void XzFree(void *ptr)
{
    free(ptr);
}

int XcCompress(void *handle, const unsigned char *source, int sourceLen, void **dest, int *destLen, int isEndOfData)
{
    (void)handle; (void)source; (void)sourceLen; (void)isEndOfData;
    *dest = NULL;
    *destLen = 0;
    return XC_NOT_LICENSED;
}

int XcUncompress(void *handle, const unsigned char *source, int sourceLen, void **dest, int *destLen, int isEndOfData)
{
    (void)handle; (void)source; (void)sourceLen; (void)isEndOfData;
    *dest = NULL;
    *destLen = 0;
    return XC_NOT_LICENSED;
}
