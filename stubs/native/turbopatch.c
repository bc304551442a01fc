/*
 * Outside code stand-in: the native "turbopatch" library that TalteNo.LibTurboPatch's
 * TurboPatchFile loads (DllImport "libturbopatch_linux_x64"; built as libturbopatch_linux_x64.so).
 * It exports one function, tp_patch, which patches a file in place from a TURBOPATCH file: the
 * 10 bytes "TURBOPATCH" followed by a librsync delta, applied through Debian's librsync
 * (librsync-dev).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <librsync.h>

#define TP_MAGIC "TURBOPATCH"
#define TP_MAGIC_LENGTH 10

/* Patches basis in place with delta. The result goes to "<basis>.tp_tmp" first and replaces
 * basis, keeping its mode, only on success. Returns 0 on success, RS_BAD_MAGIC when delta lacks the header, else a
 * librsync rs_result code. */
int tp_patch(const char *basis, const char *delta)
{
    char magic[TP_MAGIC_LENGTH];
    size_t tempLength = strlen(basis) + sizeof(".tp_tmp");
    char *tempPath = malloc(tempLength);
    FILE *basisFile = fopen(basis, "rb");
    FILE *deltaFile = fopen(delta, "rb");
    FILE *outFile = NULL;
    rs_stats_t stats;
    rs_result result = RS_IO_ERROR;

    if (tempPath)
    {
        snprintf(tempPath, tempLength, "%s.tp_tmp", basis);
    }

    if (tempPath && basisFile && deltaFile)
    {
        if (fread(magic, 1, TP_MAGIC_LENGTH, deltaFile) != TP_MAGIC_LENGTH
            || memcmp(magic, TP_MAGIC, TP_MAGIC_LENGTH) != 0)
        {
            result = RS_BAD_MAGIC;
        }
        else if ((outFile = fopen(tempPath, "wb")) != NULL)
        {
            /* The delta stream is read on from just after the header. */
            struct stat basisStat;

            result = rs_patch_file(basisFile, deltaFile, outFile, &stats);
            if (result == RS_DONE && fstat(fileno(basisFile), &basisStat) == 0)
            {
                fchmod(fileno(outFile), basisStat.st_mode);
            }

            if (fclose(outFile) != 0 && result == RS_DONE)
            {
                result = RS_IO_ERROR;
            }
        }
    }

    if (basisFile) fclose(basisFile);
    if (deltaFile) fclose(deltaFile);

    if (outFile)
    {
        if (result == RS_DONE && rename(tempPath, basis) != 0)
        {
            result = RS_IO_ERROR;
        }

        if (result != RS_DONE)
        {
            remove(tempPath);
        }
    }

    free(tempPath);

    return (int) result;
}
