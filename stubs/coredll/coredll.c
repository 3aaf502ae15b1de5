/*
 * Stand-in for the device shell's coredll.dll (SHGetFileInfo, DestroyIcon), built with gcc into
 * libcoredll.so beside Mews.Application.exe, where Mono finds DllImport("coredll.dll"). It gives
 * no icon: SHGetFileInfo returns 0, which the converters take as "no icon for this file".
 */
#include <stddef.h>

void *SHGetFileInfo(const void *path, unsigned int fileAttributes, void *fileInfo, unsigned int fileInfoSize, unsigned int flags)
{
    (void)path; (void)fileAttributes; (void)fileInfo; (void)fileInfoSize; (void)flags;
    return NULL;
}

int DestroyIcon(void *icon)
{
    (void)icon;
    return 1;
}
