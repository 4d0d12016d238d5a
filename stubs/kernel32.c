/* Stand-in for what Mono on Linux lacks of Windows, preloaded into every program by winhost.
   1. AttachConsole, which every switch calls: a Linux process already writes to its parent's
      terminal, so attaching always succeeds.
   2. Windows paths: Mono hands "C:\ProgramData\MuteX\MuteX.log" to the C library as
      "<current folder>/C:\ProgramData\MuteX\MuteX.log", one file with backslashes in its name.
      Each file call below turns every backslash into '/', so the file lands in
      ./C:/ProgramData/MuteX/ and the folder a program starts in stands for drive C:. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>
#include <utime.h>

int AttachConsole(unsigned int process_id) { (void)process_id; return 1; }

static const char *drive(const char *p, char *buf)
{
    if (!p || !strchr(p, '\\') || strlen(p) >= PATH_MAX)
        return p;
    for (int i = 0; (buf[i] = p[i] == '\\' ? '/' : p[i]); i++) { }
    return buf;
}

#define NEXT(ret, name, ...) static ret (*real)(__VA_ARGS__); if (!real) real = dlsym(RTLD_NEXT, #name)
#define ONE(ret, name, T1, T2) \
    ret name(const char *p, T2 a) { char b[PATH_MAX]; NEXT(ret, name, const char *, T2); return real(drive(p, b), a); }
#define TWO(name) \
    int name(const char *p, const char *q) { char b[PATH_MAX], c[PATH_MAX]; NEXT(int, name, const char *, const char *); \
        return real(drive(p, b), drive(q, c)); }

ONE(int, access, const char *, int)
ONE(int, chmod, const char *, mode_t)
ONE(int, stat, const char *, struct stat *)
ONE(int, lstat, const char *, struct stat *)
ONE(int, utime, const char *, const struct utimbuf *)
ONE(int, utimes, const char *, const struct timeval *)  /* const struct timeval[2] */
ONE(char *, realpath, const char *, char *)
TWO(rename)
TWO(link)
TWO(symlink)

/* Mono makes the folders of "C:\a\b" as one name, so its parents are made here. */
int mkdir(const char *p, mode_t m)
{
    char b[PATH_MAX]; NEXT(int, mkdir, const char *, mode_t);
    const char *q = drive(p, b);
    for (char *s = q == b ? strchr(b + 1, '/') : NULL; s; s = strchr(s + 1, '/')) { *s = 0; real(b, m); *s = '/'; }
    return real(q, m);
}
int chdir(const char *p) { char b[PATH_MAX]; NEXT(int, chdir, const char *); return real(drive(p, b)); }
int rmdir(const char *p) { char b[PATH_MAX]; NEXT(int, rmdir, const char *); return real(drive(p, b)); }
int unlink(const char *p) { char b[PATH_MAX]; NEXT(int, unlink, const char *); return real(drive(p, b)); }
void *opendir(const char *p) { char b[PATH_MAX]; NEXT(void *, opendir, const char *); return real(drive(p, b)); }
ssize_t readlink(const char *p, char *out, size_t n)
{
    char b[PATH_MAX]; NEXT(ssize_t, readlink, const char *, char *, size_t); return real(drive(p, b), out, n);
}
int open(const char *p, int flags, ...)
{
    char b[PATH_MAX]; mode_t m = 0;
    if (flags & (O_CREAT | O_TMPFILE)) { va_list ap; va_start(ap, flags); m = va_arg(ap, mode_t); va_end(ap); }
    NEXT(int, open, const char *, int, mode_t); return real(drive(p, b), flags, m);
}
