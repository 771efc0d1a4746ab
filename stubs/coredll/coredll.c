/* Stand-in for the Windows CE device's coredll.dll, for running Update off the
 * device: it holds only SHGetSpecialFolderPath, the one function Update calls.
 * The device's special folders are placed under the folder named by the
 * environment variable COREDLL_ROOT.
 * Build: cc -shared -fPIC -o stubs/coredll/coredll.dll.so stubs/coredll/coredll.c
 */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_PATH 260

static const char *FolderPath(int nFolder)
{
    /* The device's folder for a CSIDL number */
    switch (nFolder)
    {
        case 0: return "/Windows/Desktop";
        case 2: return "/Windows/Start Menu/Programs";
        case 5: return "/My Documents";
        case 6: return "/Windows/Favorites";
        case 7: return "/Windows/StartUp";
        case 20: return "/Windows/Fonts";
        case 26: return "/Application Data";
        case 36: return "/Windows";
        case 38: return "/Program Files";
    }
    return NULL;
}

int SHGetSpecialFolderPath(int hwndOwner, unsigned short *lpszPath, int nFolder, int fCreate)
{
    /* Writes the folder into lpszPath as UTF-16, ending in a null character */
    const char *Folder = FolderPath(nFolder);
    const char *Root = getenv("COREDLL_ROOT");
    char Path[MAX_PATH * 4];
    if (Folder == NULL)
        return 0;
    snprintf(Path, sizeof(Path), "%s%s", Root != NULL ? Root : "", Folder);
    iconv_t Converter = iconv_open("UTF-16LE", "UTF-8");
    char *In = Path, *Out = (char *)lpszPath;
    size_t InLeft = strlen(Path), OutLeft = (MAX_PATH - 1) * sizeof(unsigned short);
    size_t Converted = iconv(Converter, &In, &InLeft, &Out, &OutLeft);
    iconv_close(Converter);
    if (Converted == (size_t)-1)
    {
        lpszPath[0] = 0;
        return 0;
    }
    *(unsigned short *)Out = 0;
    return 1;
}
