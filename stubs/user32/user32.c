/* Stand-in for user32.dll, of which the iPod connector imports FindWindow alone. There is no
   Windows window system here, so no window has the class asked for: it returns 0, as FindWindow
   does when it finds none. SharePodLib.csproj builds it as libuser32.dll.so, the name under which
   .NET finds "user32.dll" on Linux. */
#include <stddef.h>

void *FindWindow(const char *lpClassName, const char *lpWindowName)
{
    return NULL;
}
