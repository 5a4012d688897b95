/* Stand-in for the Windows functions that Setup.exe calls through DllImport:
 * ntdll.dll RtlGetVersion and kernel32.dll AttachConsole, AllocConsole and FreeConsole.
 * Setup.exe.config maps both DLL names to this library. RtlGetVersion reports the Windows
 * version given as "major.minor" in WINDOWS_VERSION, and 10.0 when it is unset. The console
 * calls succeed: a process here already writes to its parent's terminal. */
#include <stdio.h>
#include <stdlib.h>

typedef struct {
    int size, major, minor, build, platform;
    unsigned short csdVersion[128]; /* WCHAR */
    unsigned short servicePackMajor, servicePackMinor;
    short suiteMask;
    unsigned char productType, reserved;
} OSVERSIONINFOEX;

int RtlGetVersion(OSVERSIONINFOEX *info)
{
    const char *version = getenv("WINDOWS_VERSION");
    info->major = 10;
    info->minor = 0;
    if (version != NULL && sscanf(version, "%d.%d", &info->major, &info->minor) < 1)
        return -1;
    info->platform = 2;
    return 0;
}

int AttachConsole(int pid) { return 1; }
int AllocConsole(void) { return 1; }
int FreeConsole(void) { return 1; }
