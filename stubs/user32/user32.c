/*
 * Stand-in for Windows' user32.dll, built as libUser32.so, which Mono loads for "User32.dll".
 * A top-level window is a file named "<class>.<handle>" in the folder that the setting USER32_WINDOWS names.
 * SendMessage with WM_COPYDATA appends the message text to that window's file as one line
 * (to every window's file for HWND_BROADCAST). Hotkeys are kept in this process and refused when already taken.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WM_COPYDATA 0x004A
#define HWND_BROADCAST ((intptr_t)0xFFFF)
#define MAX_HOTKEYS 256

typedef struct
{
    intptr_t dwData;
    int cbData;
    const char *lpData;
} COPYDATASTRUCT;

typedef struct
{
    intptr_t hWnd;
    int id;
    unsigned int fsModifiers;
    unsigned int vk;
} HOTKEY;

static HOTKEY hotkeys[MAX_HOTKEYS];
static int hotkeyCount;

/* The handle of a window file "<class>.<handle>", or 0 when the name is not one of lpszClass (NULL: any class). */
static intptr_t WindowHandle(const char *name, const char *lpszClass)
{
    const char *dot = strrchr(name, '.');
    if (dot == NULL || (lpszClass != NULL && ((size_t)(dot - name) != strlen(lpszClass) || strncmp(name, lpszClass, dot - name) != 0)))
    {
        return 0;
    }
    return (intptr_t)strtol(dot + 1, NULL, 10);
}

/* The window of class lpszClass with the smallest handle above hwndChildAfter, or 0. */
intptr_t FindWindowEx(intptr_t hwndParent, intptr_t hwndChildAfter, const char *lpszClass, const char *lpszWindow)
{
    const char *folder = getenv("USER32_WINDOWS");
    DIR *dir = folder == NULL ? NULL : opendir(folder);
    struct dirent *entry;
    intptr_t found = 0;
    if (dir == NULL)
    {
        return 0;
    }
    while ((entry = readdir(dir)) != NULL)
    {
        intptr_t handle = WindowHandle(entry->d_name, lpszClass);
        if (handle > hwndChildAfter && (found == 0 || handle < found))
        {
            found = handle;
        }
    }
    closedir(dir);
    return found;
}

/* WM_COPYDATA: appends lParam's text to the window's file; 1 when a window received it, else 0. */
int SendMessage(intptr_t hWnd, int Msg, int wParam, const COPYDATASTRUCT *lParam)
{
    const char *folder = getenv("USER32_WINDOWS");
    DIR *dir = folder == NULL ? NULL : opendir(folder);
    struct dirent *entry;
    int received = 0;
    if (dir == NULL || Msg != WM_COPYDATA || lParam == NULL || lParam->lpData == NULL)
    {
        if (dir != NULL)
        {
            closedir(dir);
        }
        return 0;
    }
    while ((entry = readdir(dir)) != NULL)
    {
        intptr_t handle = WindowHandle(entry->d_name, NULL);
        if (handle > 0 && (hWnd == HWND_BROADCAST || handle == hWnd))
        {
            char path[4096];
            FILE *file;
            snprintf(path, sizeof(path), "%s/%s", folder, entry->d_name);
            file = fopen(path, "a");
            if (file != NULL)
            {
                fprintf(file, "%s\n", lParam->lpData);
                fclose(file);
                received = 1;
            }
        }
    }
    closedir(dir);
    return received;
}

/* Registers the hotkey; 0 when that key combination is already taken. */
int RegisterHotKey(intptr_t hWnd, int id, unsigned int fsModifiers, unsigned int vk)
{
    int i;
    for (i = 0; i < hotkeyCount; i++)
    {
        if (hotkeys[i].fsModifiers == fsModifiers && hotkeys[i].vk == vk)
        {
            return 0;
        }
    }
    if (hotkeyCount == MAX_HOTKEYS)
    {
        return 0;
    }
    hotkeys[hotkeyCount].hWnd = hWnd;
    hotkeys[hotkeyCount].id = id;
    hotkeys[hotkeyCount].fsModifiers = fsModifiers;
    hotkeys[hotkeyCount].vk = vk;
    hotkeyCount++;
    return 1;
}

/* Frees the hotkey registered for that window and id; 0 when there is none. */
int UnregisterHotKey(intptr_t hWnd, int id)
{
    int i;
    for (i = 0; i < hotkeyCount; i++)
    {
        if (hotkeys[i].hWnd == hWnd && hotkeys[i].id == id)
        {
            hotkeys[i] = hotkeys[--hotkeyCount];
            return 1;
        }
    }
    return 0;
}
