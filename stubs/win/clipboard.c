/*
 * Stand-in for the Windows clipboard functions that src/FileClipboard.cs imports: user32's
 * OpenClipboard, EmptyClipboard, SetClipboardData, GetClipboardData, IsClipboardFormatAvailable,
 * CloseClipboard and RegisterClipboardFormat(W), kernel32's GlobalAlloc, GlobalLock, GlobalUnlock
 * and GlobalFree, and shell32's DragQueryFile(W). Written for this project so that the plugin's
 * copy and paste of files runs on Linux.
 *
 * One source, built three times (see the Makefile): -DUSER32, -DKERNEL32 or -DSHELL32 picks the
 * functions that library exports, as the real DLL does.
 *
 * The clipboard lives in files of one folder, so every process shares it: $HS_CLIPBOARD_DIR, else
 * /tmp/hs-clipboard. A format's data is the file "format-N" (N decimal: 15 is CF_HDROP,
 * registered formats are numbered from 0xC000); "formats.txt" holds "N NAME" lines so that every
 * process gets the same number for a name; "lock" is what OpenClipboard locks (flock), so that a
 * second process can't open the clipboard while one has it open.
 *
 * A memory handle points at a block with a small header (magic, lock count, size) before the
 * bytes, so that a handle made by kernel32.dll's copy is read by user32.dll's or shell32.dll's
 * copy in the same process.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef int BOOL;       /* Win32 BOOL, 4 bytes: what .NET marshals a bool return from */
typedef uint16_t WCHAR; /* a UTF-16 unit, as .NET passes strings and StringBuilders; not wchar_t */

#define BLOCK_MAGIC 0x4b434c42u

struct block {
    uint32_t magic;
    uint32_t locks;
    uint64_t size;
    /* the bytes follow; a 16-byte header keeps them aligned */
};

static inline struct block *block_of(void *handle)
{
    struct block *b = handle;
    return b != NULL && b->magic == BLOCK_MAGIC ? b : NULL;
}

static inline unsigned char *block_data(struct block *b) { return (unsigned char *)(b + 1); }

static inline struct block *block_new(size_t size)
{
    struct block *b = calloc(1, sizeof(struct block) + (size ? size : 1));
    if (b == NULL) return NULL;
    b->magic = BLOCK_MAGIC;
    b->size = size;
    return b;
}

static inline void block_free(struct block *b)
{
    b->magic = 0; /* a stale handle is then refused rather than read */
    free(b);
}

#if defined(KERNEL32)

EXPORT void *GlobalAlloc(uint32_t flags, size_t bytes)
{
    (void)flags; /* fixed or moveable, the block never moves; it is always zeroed */
    return block_new(bytes);
}

EXPORT void *GlobalLock(void *mem)
{
    struct block *b = block_of(mem);
    if (b == NULL) return NULL;
    b->locks++;
    return block_data(b);
}

/* As on Windows: nonzero while the block is still locked, zero once it is unlocked. */
EXPORT BOOL GlobalUnlock(void *mem)
{
    struct block *b = block_of(mem);
    if (b == NULL || b->locks == 0) return 0;
    return --b->locks > 0;
}

/* NULL on success, the handle itself on failure, as on Windows. */
EXPORT void *GlobalFree(void *mem)
{
    struct block *b = block_of(mem);
    if (b == NULL) return mem;
    block_free(b);
    return NULL;
}

#endif

#if defined(USER32)

#define MAX_KEPT 64

static int opened; /* this process has the clipboard open */
static int lock_fd = -1;
static struct block *kept[MAX_KEPT]; /* blocks GetClipboardData handed out, freed on close */
static int kept_count;

/* The folder, made with its parents on each use (it may have been removed meanwhile). */
static const char *folder(void)
{
    static char dir[4096];
    const char *env = getenv("HS_CLIPBOARD_DIR");
    snprintf(dir, sizeof dir, "%s", env != NULL && env[0] != '\0' ? env : "/tmp/hs-clipboard");
    for (char *p = dir + 1; *p; p++) {
        if (*p != '/') continue;
        *p = '\0';
        mkdir(dir, 0777);
        *p = '/';
    }
    mkdir(dir, 0777);
    return dir;
}

static void format_path(char *out, size_t n, uint32_t format)
{
    snprintf(out, n, "%s/format-%u", folder(), format);
}

EXPORT BOOL OpenClipboard(void *owner)
{
    (void)owner;
    if (opened) return 1; /* Windows lets the holder open it again */
    char path[4200];
    snprintf(path, sizeof path, "%s/lock", folder());
    int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
    if (fd < 0) return 0;
    if (flock(fd, LOCK_EX | LOCK_NB) != 0) { close(fd); return 0; } /* another process has it */
    lock_fd = fd;
    opened = 1;
    return 1;
}

EXPORT BOOL CloseClipboard(void)
{
    if (!opened) return 0;
    /* Data handles from GetClipboardData are good only while the clipboard is open. */
    for (int i = 0; i < kept_count; i++) block_free(kept[i]);
    kept_count = 0;
    flock(lock_fd, LOCK_UN);
    close(lock_fd);
    lock_fd = -1;
    opened = 0;
    return 1;
}

/* Removes every format's file; the names and the lock stay. */
EXPORT BOOL EmptyClipboard(void)
{
    if (!opened) return 0;
    const char *dir = folder();
    DIR *d = opendir(dir);
    if (d == NULL) return 0;
    char path[4200];
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        if (strncmp(e->d_name, "format-", 7) != 0) continue;
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        unlink(path);
    }
    closedir(d);
    return 1;
}

/* Writes the block's bytes to the format's file (through a rename, so that a reader never sees
 * half a file) and, on success, takes the block and frees it as the system would own it. */
EXPORT void *SetClipboardData(uint32_t format, void *mem)
{
    struct block *b = block_of(mem);
    if (!opened || b == NULL) return NULL; /* no delayed rendering here */
    char path[4200], tmp[4300];
    format_path(path, sizeof path, format);
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", path, (int)getpid());
    FILE *f = fopen(tmp, "wb");
    if (f == NULL) return NULL;
    size_t written = fwrite(block_data(b), 1, b->size, f);
    if (fclose(f) != 0 || written != b->size || rename(tmp, path) != 0) {
        unlink(tmp);
        return NULL;
    }
    block_free(b);
    return mem; /* nonzero means success; the caller must not use it any more */
}

EXPORT void *GetClipboardData(uint32_t format)
{
    if (!opened || kept_count == MAX_KEPT) return NULL;
    char path[4200];
    format_path(path, sizeof path, format);
    FILE *f = fopen(path, "rb");
    if (f == NULL) return NULL;
    struct stat st;
    struct block *b = NULL;
    if (fstat(fileno(f), &st) == 0 && (b = block_new((size_t)st.st_size)) != NULL) {
        if (fread(block_data(b), 1, b->size, f) != b->size) { block_free(b); b = NULL; }
    }
    fclose(f);
    if (b != NULL) kept[kept_count++] = b;
    return b;
}

EXPORT BOOL IsClipboardFormatAvailable(uint32_t format)
{
    char path[4200];
    format_path(path, sizeof path, format);
    return access(path, F_OK) == 0;
}

/* UTF-16 to UTF-8, for the names file; a lone surrogate becomes U+FFFD. */
static void utf8_of(const WCHAR *s, char *out, size_t n)
{
    size_t o = 0;
    for (; *s && o + 4 < n; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        } else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = '\0';
}

/* The name's number from formats.txt, added there if new; names match without regard to case, as
 * on Windows. The file is locked while it is read and extended, so two processes can't give one
 * name two numbers. 0 on failure. */
static uint32_t register_format(const WCHAR *name)
{
    if (name == NULL || name[0] == 0) return 0;
    char want[1024];
    utf8_of(name, want, sizeof want);
    char path[4200];
    snprintf(path, sizeof path, "%s/formats.txt", folder());
    int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
    if (fd < 0) return 0;
    FILE *f = fdopen(fd, "r+");
    if (f == NULL) { close(fd); return 0; }
    flock(fd, LOCK_EX);
    uint32_t found = 0, next = 0xC000;
    char line[1100];
    while (found == 0 && fgets(line, sizeof line, f) != NULL) {
        line[strcspn(line, "\n")] = '\0';
        char *space = strchr(line, ' ');
        if (space == NULL) continue;
        uint32_t number = (uint32_t)strtoul(line, NULL, 10);
        if (strcasecmp(space + 1, want) == 0) found = number;
        if (number >= next) next = number + 1;
    }
    if (found == 0 && next <= 0xFFFF) {
        fseek(f, 0, SEEK_END);
        if (fprintf(f, "%u %s\n", next, want) > 0 && fflush(f) == 0) found = next;
    }
    flock(fd, LOCK_UN);
    fclose(f);
    return found;
}

/* .NET 10 on Linux looks a CharSet.Unicode import up only by the name as declared, with no W
 * suffix, so that is the name exported. */
EXPORT uint32_t RegisterClipboardFormat(const WCHAR *name) { return register_format(name); }

#endif

#if defined(SHELL32)

/* The DROPFILES block: pFiles (offset of the list) at byte 0, fWide at byte 16; then the names,
 * each ending in a null, the list ending in a second one. Index 0xFFFFFFFF gives the count; any
 * other the name's length in UTF-16 units without the terminator, and, with a buffer of size
 * units, copies as much as fits with a terminator and gives the units copied. */
static uint32_t drag_query(void *drop, uint32_t index, WCHAR *file, uint32_t size)
{
    struct block *b = block_of(drop);
    if (b == NULL || b->size < 20) return 0;
    const unsigned char *data = block_data(b);
    uint32_t offset, wide;
    memcpy(&offset, data, 4);
    memcpy(&wide, data + 16, 4);
    size_t unit = wide ? 2 : 1, end = (size_t)b->size;
    size_t pos = offset;
    uint32_t count = 0;
    while (pos + unit <= end) {
        /* The name starting at pos: its length in units, up to its null. */
        size_t len = 0;
        while (pos + (len + 1) * unit <= end) {
            uint16_t c = 0;
            memcpy(&c, data + pos + len * unit, unit);
            if (c == 0) break;
            len++;
        }
        if (len == 0) break; /* the list's closing null */
        if (count == index) {
            if (file != NULL && size > 0) {
                size_t n = len < size - 1 ? len : size - 1;
                for (size_t i = 0; i < n; i++) {
                    uint16_t c = 0;
                    memcpy(&c, data + pos + i * unit, unit); /* narrow names widen as Latin-1 */
                    file[i] = c;
                }
                file[n] = 0;
                return (uint32_t)n;
            }
            return (uint32_t)len;
        }
        count++;
        pos += (len + 1) * unit;
    }
    return index == 0xFFFFFFFFu ? count : 0;
}

/* Exported under the declared name, as RegisterClipboardFormat is. */
EXPORT uint32_t DragQueryFile(void *drop, uint32_t index, WCHAR *file, uint32_t size)
{
    return drag_query(drop, index, file, size);
}

#endif
