/*
 * Stand-in for the two Windows API functions that Uninstall.exe calls, kernel32's
 * GetShortPathName and user32's SendNotifyMessage. Mono looks kernel32 functions up inside its
 * own process, so this library is loaded through LD_PRELOAD; it looks user32.dll up as
 * libuser32.so, hence the library's name. Mono passes the strings as UTF-8 here.
 * Built by stubs/windows.
 */
#include <string.h>
#include <sys/stat.h>

/* There are no 8.3 names here: the short name of an existing file is its path itself. */
int GetShortPathName(const char *longPath, char *shortPath, int shortPathLength)
{
    struct stat st;
    int length;

    if (longPath == NULL || stat(longPath, &st) != 0)
    {
        return 0;
    }
    length = (int)strlen(longPath);
    if (shortPath == NULL || length + 1 > shortPathLength)
    {
        return length + 1;
    }
    memcpy(shortPath, longPath, length + 1);
    return length;
}

/* No window listens for the broadcast here: the message is taken as sent. */
int SendNotifyMessage(void *hWnd, unsigned int msg, void *wParam, const char *lParam)
{
    return 1;
}
