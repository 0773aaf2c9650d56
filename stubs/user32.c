/* Stand-in for the window system's user32.dll off Windows, with only FindWindow and SendMessage.
   A window is a running process, and its title an argument of the process's command line.
   Built by lay.sh into the output folder as libuser32.dll.so, a name .NET tries for "user32.dll". */
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WM_CLOSE 0x0010

/* Returns the id of the process whose command line has an argument equal to title, or 0. */
intptr_t FindWindow(const char *className, const char *title)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    intptr_t window = 0;

    while (window == 0 && proc != NULL && (entry = readdir(proc)) != NULL)
    {
        char path[64], args[32768];
        int pid = atoi(entry->d_name);
        if (pid <= 0)
            continue;
        snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
        FILE *file = fopen(path, "r");
        if (file == NULL)
            continue;
        size_t length = fread(args, 1, sizeof args - 1, file);
        fclose(file);
        args[length] = '\0';
        for (char *arg = args; arg < args + length; arg += strlen(arg) + 1)
            if (strcmp(arg, title) == 0)
                window = pid;
    }
    if (proc != NULL)
        closedir(proc);
    return window;
}

/* WM_CLOSE ends the window's process. */
intptr_t SendMessage(intptr_t hWnd, unsigned int Msg, intptr_t wParam, intptr_t lParam)
{
    if (Msg == WM_CLOSE && hWnd > 0)
        kill((pid_t)hWnd, SIGTERM);
    return 0;
}
