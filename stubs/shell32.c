/*
 * Stand-in for the Windows shell's SHFileOperation (shell32.dll), for WAUMod under Mono.
 * Mono loads it as libshell32.so for NativeMethods' [DllImport("shell32.dll")], with
 * CharSet.Auto, which Mono marshals as UTF-8 strings in the struct below.
 * FO_DELETE with FOF_ALLOWUNDO moves each path of pFrom into the recycle folder,
 * $XDG_DATA_HOME/Trash/files (else $HOME/.local/share/Trash/files), and returns 0;
 * any other use returns non-zero.
 */
#include <errno.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define FO_DELETE 0x0003
#define FOF_ALLOWUNDO 0x0040

typedef struct {
    void *hwnd;
    unsigned int wFunc;
    const char *pFrom;
    const char *pTo;
    unsigned short fFlags;
    int fAnyOperationsAborted;
    void *hNameMappings;
    const char *lpszProgressTitle;
} SHFILEOPSTRUCT;

extern char **environ;

/* Creates each folder of path, as mkdir -p does. */
static int make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++) {
        if (*p != '/')
            continue;
        *p = '\0';
        int failed = mkdir(path, 0700) != 0 && errno != EEXIST;
        *p = '/';
        if (failed)
            return -1;
    }
    return mkdir(path, 0700) != 0 && errno != EEXIST ? -1 : 0;
}

/* Moves source to target; mv does it where they are on different file systems. */
static int move(const char *source, const char *target)
{
    if (rename(source, target) == 0)
        return 0;
    if (errno != EXDEV)
        return -1;
    char *argv[] = { "mv", "--", (char *)source, (char *)target, NULL };
    pid_t pid;
    int status;
    if (posix_spawnp(&pid, "mv", NULL, NULL, argv, environ) != 0 || waitpid(pid, &status, 0) < 0)
        return -1;
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : -1;
}

int SHFileOperation(SHFILEOPSTRUCT *op)
{
    if (op->wFunc != FO_DELETE || !(op->fFlags & FOF_ALLOWUNDO) || op->pFrom == NULL)
        return 1;

    char bin[4096];
    const char *data = getenv("XDG_DATA_HOME");
    if (data != NULL && *data)
        snprintf(bin, sizeof bin, "%s/Trash/files", data);
    else
        snprintf(bin, sizeof bin, "%s/.local/share/Trash/files", getenv("HOME") ? getenv("HOME") : "");
    if (make_dirs(bin) != 0)
        return 2;

    /* pFrom holds paths that each end with a null, and an empty path after the last */
    for (const char *path = op->pFrom; *path; path += strlen(path) + 1) {
        char trimmed[4096], target[4096];
        snprintf(trimmed, sizeof trimmed, "%s", path);
        size_t length = strlen(trimmed);
        while (length > 1 && trimmed[length - 1] == '/')
            trimmed[--length] = '\0';
        const char *name = strrchr(trimmed, '/') ? strrchr(trimmed, '/') + 1 : trimmed;

        /* a name that the recycle folder holds already gets a number */
        struct stat st;
        snprintf(target, sizeof target, "%s/%s", bin, name);
        for (int i = 2; lstat(target, &st) == 0; i++)
            snprintf(target, sizeof target, "%s/%s.%d", bin, name, i);

        if (move(trimmed, target) != 0) {
            op->fAnyOperationsAborted = 1;
            return 3;
        }
    }
    return 0;
}
