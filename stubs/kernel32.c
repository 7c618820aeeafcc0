/*
 * Stand-in for Win32's kernel32.dll on Linux: exactly the functions that
 * PELTELOR.ElreVia.PInvoke.Kernel32 declares, on POSIX calls. Mono loads it as
 * libkernel32.so from the folder of the assembly that declares the P/Invoke;
 * src/PELTELOR.ElreVia.Utilities.dll.config maps kernel32.dll to it, since
 * Mono's own config maps kernel32.dll to the runtime itself.
 *
 * Strings are UTF-16 (the declarations are Unicode); the "\\?\" prefix is
 * dropped and '\' is read as a separator. A failure returns the Win32 failure
 * value and leaves the Win32 error code in errno, which Mono's
 * Marshal.GetLastWin32Error returns after a call declared with SetLastError.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NO_MORE_FILES 18
#define ERROR_GEN_FAILURE 31
#define ERROR_SHARING_VIOLATION 32
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_DIRECTORY 267

#define FILE_ATTRIBUTE_READONLY 0x01
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

/* Laid out exactly as the C# struct WIN32_FIND_DATA (Unicode, sequential). */
typedef struct {
    uint32_t dwFileAttributes;
    uint32_t ftCreationTime[2];
    uint32_t ftLastAccessTime[2];
    uint32_t ftLastWriteTime[2];
    uint32_t nFileSizeHigh;
    uint32_t nFileSizeLow;
    uint32_t dwReserved0;
    uint32_t dwReserved1;
    WCHAR cFileName[260];
    WCHAR cAlternateFileName[14];
} WIN32_FIND_DATAW;

typedef struct {
    DIR *dir;
    char *folder;
    char *pattern;
} FIND_STATE;

/* UTF-16 path to a UTF-8 POSIX path, or NULL when out of memory. */
static char *to_posix_path(const WCHAR *path)
{
    size_t len = 0;
    while (path[len])
        len++;
    if (len >= 4 && path[0] == '\\' && path[1] == '\\' && path[2] == '?' && path[3] == '\\') {
        path += 4;
        len -= 4;
    }
    char *out = malloc(len * 3 + 1), *p = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < len; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c == '\\')
            c = '/';
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 into out (room for size units, terminator included); the length without it. */
static size_t to_utf16(const char *text, WCHAR *out, size_t size)
{
    const unsigned char *s = (const unsigned char *)text;
    size_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        if (c >= 0xF0) {
            c = ((c & 0x07) << 18) | ((s[0] & 0x3F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F);
            s += 3;
        } else if (c >= 0xE0) {
            c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F);
            s += 2;
        } else if (c >= 0xC0) {
            c = ((c & 0x1F) << 6) | (s[0] & 0x3F);
            s += 1;
        }
        if (c >= 0x10000) {
            if (out && n + 2 < size) {
                out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
                out[n + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
            }
            n += 2;
        } else {
            if (out && n + 1 < size)
                out[n] = (WCHAR)c;
            n++;
        }
    }
    if (out && size > 0)
        out[n < size ? n : size - 1] = 0;
    return n;
}

/* Whether the folder that holds path exists: tells ERROR_FILE_NOT_FOUND from ERROR_PATH_NOT_FOUND. */
static int parent_exists(const char *path)
{
    char *copy = strdup(path);
    if (!copy)
        return 0;
    char *slash = strrchr(copy, '/');
    struct stat st;
    int exists;
    if (!slash)
        exists = 1;
    else {
        if (slash == copy)
            slash[1] = 0;
        else
            *slash = 0;
        exists = stat(copy, &st) == 0 && S_ISDIR(st.st_mode);
    }
    free(copy);
    return exists;
}

static int win32_error(int err, const char *path)
{
    switch (err) {
    case ENOENT:
        return path && parent_exists(path) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
    case EEXIST:
        return ERROR_ALREADY_EXISTS;
    case ENOTEMPTY:
        return ERROR_DIR_NOT_EMPTY;
    case ENOTDIR:
        return ERROR_DIRECTORY;
    case EACCES:
    case EPERM:
    case EISDIR:
    case EROFS:
        return ERROR_ACCESS_DENIED;
    case ENAMETOOLONG:
        return ERROR_FILENAME_EXCED_RANGE;
    case EBUSY:
        return ERROR_SHARING_VIOLATION;
    case ENOMEM:
        return ERROR_NOT_ENOUGH_MEMORY;
    default:
        return ERROR_GEN_FAILURE;
    }
}

/* Ends a call and frees path: success clears the error, else the errno of the failed POSIX call becomes a Win32 code. */
static int finish(int ok, int err, char *path)
{
    int code = ok ? 0 : win32_error(err, path);
    free(path);
    errno = code;
    return ok;
}

static uint32_t attributes_of(const struct stat *st)
{
    uint32_t attributes = S_ISDIR(st->st_mode) ? FILE_ATTRIBUTE_DIRECTORY : 0;
    if (!(st->st_mode & S_IWUSR))
        attributes |= FILE_ATTRIBUTE_READONLY;
    return attributes ? attributes : FILE_ATTRIBUTE_NORMAL;
}

/* Win32 wildcards: '*' any run of characters, '?' one character, the rest compared
   case-insensitively; "*.*" matches every name, also one without a dot. */
static int matches(const char *pattern, const char *name)
{
    if (strcmp(pattern, "*.*") == 0)
        return 1;
    const char *star = NULL, *resume = NULL;
    while (*name) {
        if (*pattern == '*') {
            star = pattern++;
            resume = name;
        } else if (*pattern == '?' || tolower((unsigned char)*pattern) == tolower((unsigned char)*name)) {
            if (*pattern++ == '?')
                while ((name[1] & 0xC0) == 0x80)
                    name++; /* the rest of a UTF-8 character */
            name++;
        } else if (star) {
            pattern = star + 1;
            do
                resume++;
            while ((*resume & 0xC0) == 0x80);
            name = resume;
        } else
            return 0;
    }
    while (*pattern == '*')
        pattern++;
    return *pattern == 0;
}

static void to_filetime(time_t t, uint32_t filetime[2])
{
    /* 100-nanosecond intervals since 1601-01-01 */
    uint64_t value = ((uint64_t)t + 11644473600ULL) * 10000000ULL;
    filetime[0] = (uint32_t)value;
    filetime[1] = (uint32_t)(value >> 32);
}

int CreateDirectoryW(const WCHAR *lpPathName, void *lpSecurityAttributes)
{
    (void)lpSecurityAttributes;
    char *path = to_posix_path(lpPathName);
    if (!path)
        return finish(0, ENOMEM, NULL);
    return finish(mkdir(path, 0777) == 0, errno, path);
}

/* Deletes with remove_entry (rmdir or unlink); Win32 refuses to delete an entry with the
   read-only attribute, whoever asks. */
static int delete_entry(const WCHAR *lpName, int (*remove_entry)(const char *))
{
    char *path = to_posix_path(lpName);
    struct stat st;
    if (!path)
        return finish(0, ENOMEM, NULL);
    if (stat(path, &st) == 0 && (attributes_of(&st) & FILE_ATTRIBUTE_READONLY))
        return finish(0, EACCES, path);
    return finish(remove_entry(path) == 0, errno, path);
}

int RemoveDirectoryW(const WCHAR *lpPathName)
{
    return delete_entry(lpPathName, rmdir);
}

int DeleteFileW(const WCHAR *lpFileName)
{
    return delete_entry(lpFileName, unlink);
}

uint32_t GetFileAttributesW(const WCHAR *lpFileName)
{
    char *path = to_posix_path(lpFileName);
    struct stat st;
    if (!path || stat(path, &st) != 0) {
        finish(0, path ? errno : ENOMEM, path);
        return INVALID_FILE_ATTRIBUTES;
    }
    finish(1, 0, path);
    return attributes_of(&st);
}

/* Only the read-only attribute has a POSIX counterpart: the write permission bits. */
int SetFileAttributesW(const WCHAR *lpFileName, uint32_t dwFileAttributes)
{
    char *path = to_posix_path(lpFileName);
    struct stat st;
    if (!path)
        return finish(0, ENOMEM, NULL);
    if (stat(path, &st) != 0)
        return finish(0, errno, path);
    mode_t mode = st.st_mode & 07777;
    mode = (dwFileAttributes & FILE_ATTRIBUTE_READONLY) ? mode & ~(mode_t)0222 : mode | S_IWUSR;
    return finish(chmod(path, mode) == 0, errno, path);
}

/* Fills data from the next entry that matches the pattern; 0 with ERROR_NO_MORE_FILES at the end. */
static int next_match(FIND_STATE *state, WIN32_FIND_DATAW *data)
{
    struct dirent *entry;
    errno = 0;
    while ((entry = readdir(state->dir)) != NULL) {
        if (!matches(state->pattern, entry->d_name))
            continue;
        size_t length = strlen(state->folder) + strlen(entry->d_name) + 2;
        char *full = malloc(length);
        struct stat st;
        if (!full)
            return finish(0, ENOMEM, NULL);
        snprintf(full, length, "%s/%s", state->folder, entry->d_name);
        int found = stat(full, &st) == 0;
        free(full);
        if (!found) {
            errno = 0; /* gone since readdir, or a dangling link: skipped, not an error */
            continue;
        }
        memset(data, 0, sizeof(*data));
        data->dwFileAttributes = attributes_of(&st);
        to_filetime(st.st_ctime, data->ftCreationTime);
        to_filetime(st.st_atime, data->ftLastAccessTime);
        to_filetime(st.st_mtime, data->ftLastWriteTime);
        if (!S_ISDIR(st.st_mode)) {
            data->nFileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
            data->nFileSizeLow = (uint32_t)st.st_size;
        }
        to_utf16(entry->d_name, data->cFileName, 260);
        errno = 0;
        return 1;
    }
    if (errno != 0)
        return finish(0, errno, NULL);
    errno = ERROR_NO_MORE_FILES;
    return 0;
}

static void free_state(FIND_STATE *state)
{
    if (state->dir)
        closedir(state->dir);
    free(state->pattern);
    free(state->folder);
    free(state);
}

void *FindFirstFileW(const WCHAR *lpFileName, WIN32_FIND_DATAW *lpFindFileData)
{
    char *path = to_posix_path(lpFileName);
    FIND_STATE *state = calloc(1, sizeof(FIND_STATE));
    if (!path || !state) {
        free(path);
        free(state);
        finish(0, ENOMEM, NULL);
        return INVALID_HANDLE_VALUE;
    }
    char *slash = strrchr(path, '/');
    state->pattern = strdup(slash ? slash + 1 : path);
    if (slash == path)
        state->folder = strdup("/");
    else if (slash) {
        *slash = 0;
        state->folder = strdup(path);
    } else
        state->folder = strdup(".");
    free(path);
    if (!state->pattern || !state->folder || !(state->dir = opendir(state->folder))) {
        int err = state->pattern && state->folder ? errno : ENOMEM;
        free_state(state);
        /* Without a path, a missing folder gives ERROR_PATH_NOT_FOUND, as in Win32. */
        finish(0, err, NULL);
        return INVALID_HANDLE_VALUE;
    }
    if (!next_match(state, lpFindFileData)) {
        int code = errno;
        free_state(state);
        /* Nothing matched: ERROR_FILE_NOT_FOUND, as in Win32. */
        errno = code == ERROR_NO_MORE_FILES ? ERROR_FILE_NOT_FOUND : code;
        return INVALID_HANDLE_VALUE;
    }
    return state;
}

int FindNextFileW(void *hFindFile, WIN32_FIND_DATAW *lpFindFileData)
{
    return next_match((FIND_STATE *)hFindFile, lpFindFileData);
}

int FindClose(void *hFindFile)
{
    free_state((FIND_STATE *)hFindFile);
    errno = 0;
    return 1;
}

/* The length without the terminator on success; the size needed with it when the buffer is too small. */
uint32_t GetCurrentDirectoryW(uint32_t nBufferLength, WCHAR *lpBuffer)
{
    char *cwd = getcwd(NULL, 0);
    if (!cwd)
        return (uint32_t)finish(0, errno, NULL);
    uint32_t length = (uint32_t)to_utf16(cwd, NULL, 0);
    if (length + 1 > nBufferLength) {
        free(cwd);
        errno = 0;
        return length + 1;
    }
    to_utf16(cwd, lpBuffer, nBufferLength);
    free(cwd);
    errno = 0;
    return length;
}

int SetCurrentDirectoryW(const WCHAR *lpPathName)
{
    char *path = to_posix_path(lpPathName);
    if (!path)
        return finish(0, ENOMEM, NULL);
    return finish(chdir(path) == 0, errno, path);
}
