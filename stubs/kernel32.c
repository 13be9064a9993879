// STAND-IN for Windows' kernel32 on Linux, which has none: the eleven functions Sessions.cs
// declares, taking their arguments as it marshals them (64-bit; BOOL as int, handles as
// intptr_t, strings UTF-16), doing the pseudoconsole's work over a Linux pseudo-terminal.
// stubs/run builds it into kernel32.dll.so, which .NET loads for "kernel32.dll".
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/wait.h>
#include <unistd.h>

#define PSEUDOCONSOLE_ATTRIBUTE 0x20016

typedef struct { short X, Y; } COORD;
typedef struct { intptr_t hProcess, hThread; int dwProcessId, dwThreadId; } PROCESS_INFORMATION;
typedef struct { char StartupInfo[104]; intptr_t *lpAttributeList; } STARTUPINFOEX;

// A pseudoconsole: the pty's master, its own copies of the pipe ends it was given, and a
// pipe that wakes the shuttle thread when the console closes.
typedef struct
{
    int master, in, out, wake[2];
    pthread_t shuttle;
} Console;

extern char **environ;

int CreatePipe(intptr_t *read, intptr_t *write, intptr_t attrs, int size)
{
    int fds[2];
    if (pipe2(fds, O_CLOEXEC)) return 0;
    *read = fds[0];
    *write = fds[1];
    return 1;
}

int ResizePseudoConsole(intptr_t pc, COORD size)
{
    struct winsize ws = { .ws_row = size.Y, .ws_col = size.X };
    return ioctl(((Console *)pc)->master, TIOCSWINSZ, &ws) ? (int)(0x80070000 | errno) : 0;
}

int CreatePseudoConsole(COORD size, intptr_t in, intptr_t out, unsigned flags, intptr_t *pc)
{
    Console *c = calloc(1, sizeof *c);
    c->master = posix_openpt(O_RDWR | O_NOCTTY | O_CLOEXEC);
    if (c->master < 0 || grantpt(c->master) || unlockpt(c->master) || pipe2(c->wake, O_CLOEXEC))
        return (int)(0x80070000 | errno);
    c->in = fcntl(in, F_DUPFD_CLOEXEC, 0);
    c->out = fcntl(out, F_DUPFD_CLOEXEC, 0);
    *pc = (intptr_t)c;
    return ResizePseudoConsole(*pc, size);
}

// One read from one fd, written whole to the other; -1 at the end of the first.
static int copy(int from, int to)
{
    char buf[16384];
    ssize_t n = read(from, buf, sizeof buf), w;
    for (ssize_t off = 0; off < n; off += w)
        if ((w = write(to, buf + off, n - off)) < 0) break;
    return n > 0 ? 0 : -1;
}

// Input pipe to pty, pty to output pipe, until the console closes; then the output pipe
// closes, and so Sessions.cs's reader ends. As ConPTY does, it stays open after the shell is gone.
static void *shuttle(void *arg)
{
    Console *c = arg;
    sigset_t all;
    sigfillset(&all);
    pthread_sigmask(SIG_BLOCK, &all, NULL);
    struct pollfd p[] = { { c->in, POLLIN }, { c->master, POLLIN }, { c->wake[0], POLLIN } };
    while (poll(p, 3, -1) > 0 && !p[2].revents)
    {
        if (p[0].revents && copy(c->in, c->master)) p[0].fd = -1;
        if (p[1].revents && copy(c->master, c->out)) p[1].fd = -1;
    }
    close(c->out);
    return NULL;
}

// The list has one slot, for the pseudoconsole; asked with no list, it tells its size.
int InitializeProcThreadAttributeList(intptr_t *list, int count, int flags, intptr_t *size)
{
    *size = sizeof *list;
    if (list) *list = 0;
    return list != NULL;
}

int UpdateProcThreadAttribute(intptr_t *list, unsigned flags, intptr_t attr, intptr_t value, intptr_t size, intptr_t prev, intptr_t ret)
{
    if (attr == PSEUDOCONSOLE_ATTRIBUTE) *list = value;
    return 1;
}

void DeleteProcThreadAttributeList(intptr_t *list)
{
}

static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    size_t in = n * 2, left = n * 3 + 1;
    char *out = calloc(left, 1), *o = out, *i = (char *)s;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &i, &in, &o, &left);
    iconv_close(cd);
    return out;
}

// Splits a command line in place at spaces; double quotes group, and are dropped.
static char **split(char *s)
{
    char **argv = calloc(strlen(s) / 2 + 2, sizeof *argv);
    for (int n = 0; *s; )
    {
        if (*s == ' ') { s++; continue; }
        char *o = argv[n++] = s;
        for (int quoted = 0; *s && (quoted || *s != ' '); s++)
            if (*s == '"') quoted = !quoted;
            else *o++ = *s;
        if (*s) s++;
        *o = 0;
    }
    return argv;
}

// A name with a slash as it is, else the first executable of that name on PATH.
static char *find(const char *name)
{
    if (strchr(name, '/')) return strdup(name);
    char *dirs = strdup(getenv("PATH") ? getenv("PATH") : ""), *next, *file = NULL;
    for (char *d = strtok_r(dirs, ":", &next); d && !file; d = strtok_r(NULL, ":", &next))
        if (asprintf(&file, "%s/%s", d, name) > 0 && access(file, X_OK)) free(file), file = NULL;
    free(dirs);
    if (!file) errno = ENOENT;
    return file;
}

int CreateProcessW(const uint16_t *app, uint16_t *cmd, intptr_t pa, intptr_t ta, int inherit,
                   unsigned flags, intptr_t env, const uint16_t *dir, STARTUPINFOEX *si, PROCESS_INFORMATION *pi)
{
    // Everything is made ready before fork: the child of a threaded process only sets up and execs.
    Console *c = (Console *)si->lpAttributeList[0];
    char *line = utf8(cmd), *wd = dir ? utf8(dir) : NULL, **argv = split(line), *path = argv[0] ? find(argv[0]) : NULL;
    int n = 0, m = 0;
    while (environ[n]) n++;
    char **envp = calloc(n + 2, sizeof *envp), slave_name[128];
    for (int i = 0; i < n; i++)
        if (strncmp(environ[i], "TERM=", 5)) envp[m++] = environ[i];
    envp[m] = "TERM=xterm-256color";
    struct sigaction dfl = { .sa_handler = SIG_DFL };
    int slave = ptsname_r(c->master, slave_name, sizeof slave_name) ? -1 : open(slave_name, O_RDWR | O_NOCTTY | O_CLOEXEC);

    pid_t pid = path && slave >= 0 ? fork() : -1;
    if (pid == 0)
    {
        sigaction(SIGPIPE, &dfl, NULL);
        setsid();
        ioctl(slave, TIOCSCTTY, 0);
        dup2(slave, 0);
        dup2(slave, 1);
        dup2(slave, 2);
        if (wd) chdir(wd);
        execve(path, argv, envp);
        _exit(127);
    }

    int error = errno;
    if (slave >= 0) close(slave);
    free(line), free(wd), free(argv), free(path), free(envp);
    errno = error;
    if (pid < 0) return 0;
    pthread_create(&c->shuttle, NULL, shuttle, c);
    *pi = (PROCESS_INFORMATION){ .hProcess = pid, .dwProcessId = pid };
    return 1;
}

// Ends the shuttle (woken, not by closing an fd it may be blocked reading), then hangs up
// the pty and lets go of the pipe ends.
void ClosePseudoConsole(intptr_t pc)
{
    Console *c = (Console *)pc;
    write(c->wake[1], "", 1);
    pthread_join(c->shuttle, NULL);
    close(c->master);
    close(c->in);
    close(c->wake[0]);
    close(c->wake[1]);
    free(c);
}

// Waits for the process to end (INFINITE is the only wait asked for), leaving it for
// CloseHandle to reap.
unsigned WaitForSingleObject(intptr_t handle, unsigned ms)
{
    siginfo_t info;
    int r;
    while ((r = waitid(P_PID, handle, &info, WEXITED | WNOWAIT)) && errno == EINTR);
    return r ? 0xFFFFFFFF : 0;
}

int TerminateProcess(intptr_t process, unsigned code)
{
    return kill(process, SIGKILL) == 0;
}

// A process handle is its pid: closing it reaps the process. The thread handle is 0.
int CloseHandle(intptr_t handle)
{
    if (handle > 0) waitpid(handle, NULL, 0);
    return 1;
}
