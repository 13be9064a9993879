using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Bridge.Kit.Storage;

namespace Bridge.Terminal;

// The shuttle: a pseudoconsole (ConPTY) running PowerShell, with Bridge holding both
// ends of its pipes. Everything above treats a session as two byte streams and a size,
// so this is the only file that knows about Windows.
//
// Why ConPTY rather than redirecting stdin/stdout of a process: a console program behaves
// differently when its streams are anonymous pipes (buffering, no colour, reduced editing),
// and a terminal you cannot type arrows into or resize is not one. ConPTY is Windows 10
// 1809+. Bare kernel32 calls — no new dependency.
internal sealed class Sessions : IDisposable
{
    private const nint PseudoConsoleAttribute = 0x20016;
    private const int StartUseStdHandles = 0x100;
    private const uint ExtendedStartupInfoPresent = 0x80000;
    private const uint CreateUnicodeEnvironment = 0x400;
    private const uint Infinite = 0xFFFFFFFF;

    private readonly Action<string, string> _output;
    private readonly Action<string> _exit;
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private int _next;

    public Sessions(Action<string, string> output, Action<string> exit)
    {
        _output = output;
        _exit = exit;
    }

    private static string Shell()
    {
        // PowerShell 7 where it is installed under Program Files. If it is absent, the
        // console's own PowerShell is the honest fallback rather than a dead tab.
        var pwsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe");
        // The path is quoted so a space in the Program Files folder cannot split the command line.
        return File.Exists(pwsh) ? $"\"{pwsh}\" -NoLogo" : "powershell.exe -NoLogo";
    }

    public Contracts.TerminalId Open(int cols, int rows)
    {
        if (!CreatePipe(out var inRead, out var inWrite, 0, 0) || !CreatePipe(out var outRead, out var outWrite, 0, 0))
            throw new Win32Exception();

        // The clamps run before the short cast, so the cast cannot overflow. For example, 0 cols
        // becomes 20 and 100000 rows becomes 300.
        Marshal.ThrowExceptionForHR(CreatePseudoConsole(
                new COORD { X = (short)Math.Clamp(cols, 20, 500), Y = (short)Math.Clamp(rows, 5, 300) },
                inRead, outWrite, 0, out var console));

        // The pseudoconsole owns its ends now; Bridge keeps the other two and lets go of
        // these, or the shell never sees its input close.
        inRead.Dispose();
        outWrite.Dispose();

        nint list = 0, size = 0;
        // With a zero list this call only reports the size needed. Its false return is expected
        // and ignored.
        InitializeProcThreadAttributeList(0, 1, 0, ref size);
        list = Marshal.AllocHGlobal(size);
        try
        {
            if (!InitializeProcThreadAttributeList(list, 1, 0, ref size)) throw new Win32Exception();
            // The attribute value is the console handle itself, so its size is that of a pointer.
            if (!UpdateProcThreadAttribute(list, 0, PseudoConsoleAttribute, console, IntPtr.Size, 0, 0))
                throw new Win32Exception();

            var startup = new STARTUPINFOEX
            {
                StartupInfo = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFOEX>(), dwFlags = StartUseStdHandles },
                lpAttributeList = list,
            };

            var dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // CreateProcessW may write into the command-line buffer, so it gets a StringBuilder,
            // not a string. The shell starts in the user's profile folder.
            if (!CreateProcessW(null, new StringBuilder(Shell()), 0, 0, false,
                    ExtendedStartupInfoPresent | CreateUnicodeEnvironment, 0, dir, ref startup, out var info))
                throw new Win32Exception();

            // Ids only ever increase: t1, t2, and so on. They are never reused while the process
            // lives.
            var id = "t" + Interlocked.Increment(ref _next);
            var session = new Session
            {
                Id = id,
                Console = console,
                Process = info.hProcess,
                Thread = info.hThread,
                In = new FileStream(inWrite, FileAccess.Write, 1, false),
                Out = new FileStream(outRead, FileAccess.Read, 1, false),
            };
            // Registered before either thread starts, so a Close from either one finds the
            // session.
            _sessions[id] = session;

            new Thread(() => Read(session)) { IsBackground = true, Name = "terminal " + id }.Start();
            // The pseudoconsole holds its output pipe open after the shell is gone, so the read
            // ends only when the session closes: the shell's exit closes it.
            new Thread(() => { WaitForSingleObject(session.Process, Infinite); Close(id); }) { IsBackground = true }.Start();
            Log.Info($"terminal: {id} started ({Shell()})");

            return new Contracts.TerminalId { Id = id };
        }
        finally
        {
            // The attribute list is needed only during CreateProcess. It is freed whether or not
            // the start succeeded.
            DeleteProcThreadAttributeList(list);
            Marshal.FreeHGlobal(list);
        }
    }

    private void Read(Session s)
    {
        // UTF-8 never decodes to more chars than bytes. At most 16 KiB plus a few carried bytes
        // therefore fit easily in the 32 KiB char buffer.
        var buf = new byte[16 * 1024];
        // The decoder carries a multi-byte character split across two reads into the next read
        // instead of mangling it.
        var decoder = Encoding.UTF8.GetDecoder();
        var chars = new char[32 * 1024];
        try
        {
            int n;
            while ((n = s.Out.Read(buf, 0, buf.Length)) > 0)
            {
                var c = decoder.GetChars(buf, 0, n, chars, 0);
                // Pending and Flushing are shared with Flush on the thread pool. Both are touched
                // only under this lock.
                lock (s.Pending)
                {
                    s.Pending.Append(chars, 0, c);
                    // At most one flush is pending per session. Later reads append to the same
                    // buffer.
                    if (!s.Flushing)
                    {
                        s.Flushing = true;
                        _ = Flush(s);
                    }
                }
            }
        }
        catch
        {
            // The pipe closed out from under us — the session was closed or the shell died.
        }

        Close(s.Id);
        // Only this one reader exists per session, so the exit notification is sent exactly once.
        // It follows Close, which is a no-op if Close already ran.
        _exit(s.Id);
    }

    // Output arrives a few bytes at a time — a full-screen redraw becomes dozens of
    // reads, and every notification costs a JSON line. Collecting for a frame's worth
    // before sending turns that into one, with no perceptible lag.
    private async Task Flush(Session s)
    {
        // 16 ms is roughly one frame at 60 Hz.
        await Task.Delay(16);
        string text;
        lock (s.Pending)
        {
            text = s.Pending.ToString();
            s.Pending.Clear();
            // Cleared together under the lock, so a read landing after this point starts a fresh
            // flush rather than adding to text nobody will send.
            s.Flushing = false;
        }

        if (text.Length > 0) _output(s.Id, text);
    }

    public void Input(string id, string data)
    {
        if (!_sessions.TryGetValue(id, out var s)) return;
        try
        {
            // Encoded as UTF-8, matching how output is decoded.
            var bytes = Encoding.UTF8.GetBytes(data);
            s.In.Write(bytes, 0, bytes.Length);
            s.In.Flush();
        }
        catch (Exception ex)
        {
            // The shell has gone; the exit notification will follow and clean up.
            Log.Warn($"terminal {id}: {ex.Message}");
        }
    }

    public void Resize(string id, int cols, int rows)
    {
        if (_sessions.TryGetValue(id, out var s))
            ResizePseudoConsole(s.Console, new COORD { X = (short)Math.Clamp(cols, 20, 500), Y = (short)Math.Clamp(rows, 5, 300) });
    }

    // Idempotent — the exit path and an explicit close race by design, and whichever
    // arrives second finds nothing to do.
    public void Close(string id)
    {
        // TryRemove lets exactly one caller through, which is what makes Close idempotent.
        if (!_sessions.TryRemove(id, out var s)) return;

        // Each step is guarded on its own so one failure still lets the rest release.
        try { ClosePseudoConsole(s.Console); } catch {}
        try { s.In.Dispose(); } catch {}
        try { TerminateProcess(s.Process, 0); } catch {}
        CloseHandle(s.Process);
        CloseHandle(s.Thread);
        // Out is disposed last. If the reader is still blocked on it, this ends its read.
        try { s.Out.Dispose(); } catch {}
    }

    public void Dispose()
    {
        // The keys are copied first, because Close removes entries during the loop.
        foreach (var id in _sessions.Keys.ToList()) Close(id);
    }

    private sealed class Session
    {
        public required string Id;
        public required nint Console;
        public required FileStream In;
        public required FileStream Out;
        public required nint Process;
        public required nint Thread;
        /// <summary>
        /// Doubles as the lock for Pending and Flushing.
        /// </summary>
        public readonly StringBuilder Pending = new();
        public bool Flushing;
    }

    // ---- Win32 ---------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct COORD { public short X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct STARTUPINFOEX
    {
        public STARTUPINFO StartupInfo;
        public nint lpAttributeList;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out Microsoft.Win32.SafeHandles.SafeFileHandle read, out Microsoft.Win32.SafeHandles.SafeFileHandle write, nint attrs, int size);

    /// <summary>
    /// Returns an HRESULT rather than setting the last error. Open checks it with
    /// ThrowExceptionForHR.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(COORD size, Microsoft.Win32.SafeHandles.SafeFileHandle input, Microsoft.Win32.SafeHandles.SafeFileHandle output, uint flags, out nint pc);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(nint pc, COORD size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(nint pc);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attr, nint value, nint size, nint prev, nint ret);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(nint list);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(string? app, StringBuilder cmd, nint pa, nint ta, bool inherit, uint flags, nint env, string? dir, ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint h, uint ms);

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(nint p, uint code);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
}
