/* Stand-in for Windows' dbghelp.dll (MiniDumpWriteDump), built as libdbghelp.so for Mono.
 * It writes a plain process dump into the file descriptor it is given (on Mono a FileStream's
 * Handle is its fd): a header, then /proc/self/maps and /proc/self/status.
 * Returns non-zero on success, as the Windows call does. */
#include <stdio.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <fcntl.h>

static int copy_file(int out, const char *path)
{
    char buf[8192];
    ssize_t n;
    int in = open(path, O_RDONLY);
    if (in < 0)
        return 0;
    while ((n = read(in, buf, sizeof buf)) > 0)
        if (write(out, buf, (size_t)n) != n) {
            close(in);
            return 0;
        }
    close(in);
    return n == 0;
}

int MiniDumpWriteDump(void *hProcess, int processId, intptr_t hFile, int dumpType,
                      void *exceptionParam, void *userStreamParam, void *callbackParam)
{
    char header[128];
    int fd = (int)hFile;
    int len = snprintf(header, sizeof header, "PROCESS DUMP pid=%d type=0x%x\n== maps ==\n", processId, dumpType);
    if (write(fd, header, (size_t)len) != len || !copy_file(fd, "/proc/self/maps"))
        return 0;
    if (write(fd, "== status ==\n", 13) != 13 || !copy_file(fd, "/proc/self/status"))
        return 0;
    return 1;
}
