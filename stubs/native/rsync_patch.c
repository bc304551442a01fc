/*
 * Outside code stand-in: the native "rsync" patch library that TalteNo.Librsync's PatchFile
 * loads (DllImport "rsync_linux_x64" / "librsync_linux_x64"; built as librsync_linux_x64.so).
 * It exports one function, rs_rdiff_patch, which applies a librsync delta (as made by
 * `rdiff delta`) through Debian's librsync (librsync-dev).
 */
#include <stdio.h>
#include <librsync.h>

/* Writes basis patched with delta to newFile. Returns 0 on success, else a librsync rs_result
 * code (RS_IO_ERROR when a file cannot be opened). */
int rs_rdiff_patch(const char *basis, const char *delta, const char *newFile)
{
    FILE *basisFile = fopen(basis, "rb");
    FILE *deltaFile = fopen(delta, "rb");
    FILE *outFile = fopen(newFile, "wb");
    rs_stats_t stats;
    rs_result result = RS_IO_ERROR;

    if (basisFile && deltaFile && outFile)
    {
        result = rs_patch_file(basisFile, deltaFile, outFile, &stats);
    }

    if (basisFile) fclose(basisFile);
    if (deltaFile) fclose(deltaFile);
    if (outFile && fclose(outFile) != 0 && result == RS_DONE) result = RS_IO_ERROR;

    return (int) result;
}
