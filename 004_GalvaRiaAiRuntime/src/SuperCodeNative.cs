/*
 * Launches a child program on macOS through posix_spawn with piped output, then identifies,
 * samples and signals the process group it leads, using libproc and sysctl reads. StartCore
 * creates the pipes and a new process group whose id equals the child's pid. When stdin is piped,
 * the child starts suspended, and ResumeWithIdentity must confirm that group and send signal 19
 * before the child runs. SignalGroup, GroupHasLiveMembersAsync and SampleGroup all enumerate
 * members through GroupMembers, and Identity supplies the start time and group used to check that
 * a pid still belongs to the launched group. The remaining types parse the child's ready line and
 * count stderr lines without keeping their text.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace GalvaRia.Ai.Runtime;

internal sealed class SuperCodeNativeProcess : ISuperCodeProcess
{
    private const int SetProcessGroup = 0x0002, CloseOnExecDefault = 0x4000, StartSuspended = 0x0080;
    /// <summary>
    /// _reaped becomes true once waitpid has collected the child, so a later ReapIfExited never
    /// waits on a pid that may have been reused.
    /// </summary>
    private readonly FileStream _stdout, _stderr, _stdin; private bool _reaped;
    [StructLayout(LayoutKind.Sequential)] private struct MachTimebase { public uint Numerator, Denominator; }
    [DllImport("libSystem.B.dylib")] private static extern int mach_timebase_info(out MachTimebase timebase);
    [DllImport("libSystem.B.dylib")] private static extern ulong mach_absolute_time();
    [DllImport("libSystem.B.dylib", SetLastError = true)] private static extern int sysctl(int[] name, uint nameLength, byte[]? oldValue, ref nuint oldLength, nint newValue, nuint newLength);
    [DllImport("libSystem.B.dylib", SetLastError = true)] private static extern int pipe(int[] fds);
    [DllImport("libSystem.B.dylib", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libSystem.B.dylib", SetLastError = true)] private static extern int kill(int pid, int signal);
    [DllImport("libSystem.B.dylib", SetLastError = true)] private static extern int getpgid(int pid);
    [DllImport("libSystem.B.dylib", SetLastError = true)] private static extern int waitpid(int pid, out int status, int options);
    [DllImport("libproc.dylib", SetLastError = true)] private static extern int proc_listpids(uint type, uint typeinfo, int[] buffer, int size);
    [DllImport("libproc.dylib", SetLastError = true)] private static extern int proc_pidinfo(int pid, int flavor, ulong arg, byte[] buffer, int size);
    [DllImport("libproc.dylib", SetLastError = true)] private static extern int proc_pidpath(int pid, byte[] buffer, int size);
    [DllImport("libSystem.B.dylib")] private static extern int posix_spawn_file_actions_init(out nint actions);
    [DllImport("libSystem.B.dylib")] private static extern int posix_spawn_file_actions_adddup2(ref nint actions, int fd, int target);
    [DllImport("libSystem.B.dylib", CharSet = CharSet.Ansi)] private static extern int posix_spawn_file_actions_addopen(ref nint actions, int fd, string path, int flags, int mode);
    [DllImport("libSystem.B.dylib")] private static extern int posix_spawn_file_actions_addclose(ref nint actions, int fd);
    [DllImport("libSystem.B.dylib")] private static extern int posix_spawn_file_actions_destroy(ref nint actions);
    [DllImport("libSystem.B.dylib")] private static extern int posix_spawnattr_init(out nint attributes);
    [DllImport("libSystem.B.dylib")] private static extern int posix_spawnattr_setflags(ref nint attributes, int flags);
    [DllImport("libSystem.B.dylib")] private static extern int posix_spawnattr_setpgroup(ref nint attributes, int group);
    [DllImport("libSystem.B.dylib")] private static extern int posix_spawnattr_destroy(ref nint attributes);
    [DllImport("libSystem.B.dylib", CharSet = CharSet.Ansi)] private static extern int posix_spawn(out int pid, string path, ref nint actions, ref nint attributes, nint argv, nint envp);
    public int? ExitCode { get; private set; }
    /// <summary>
    /// Each descriptor is wrapped with ownsHandle true, so disposing the FileStream closes the pipe
    /// end the parent kept.
    /// </summary>
    private SuperCodeNativeProcess(int pid, int stdout, int stderr, int? stdin) { Pid = pid; if (stdin is { } d) _stdin = new(new SafeFileHandle(d, true), FileAccess.Write); _stdout = new(new SafeFileHandle(stdout, true), FileAccess.Read); _stderr = new(new SafeFileHandle(stderr, true), FileAccess.Read); }
    public int Pid { get; }
    /// <summary>
    /// Each access builds a new reader with leaveOpen true, so disposing the reader leaves the pipe
    /// open; readers taken at different times do not share buffered data.
    /// </summary>
    public StreamReader Stdout => new(_stdout, Encoding.UTF8, false, 1024, true);
    public StreamReader Stderr => new(_stderr, Encoding.UTF8, false, 1024, true);
    public static SuperCodeNativeProcess Start(System.Diagnostics.ProcessStartInfo start) => StartCore(start, false);
    internal static SuperCodeNativeProcess StartWithInput(System.Diagnostics.ProcessStartInfo start) => StartCore(start, true);
    /// <summary>
    /// The group must equal the pid, as setpgroup 0 made the child its own leader. The identity is
    /// captured before signalling, so its start time refers to the process that was launched.
    /// </summary>
    internal SuperCodeProcessIdentity ResumeWithIdentity()
    {
        var identity = Identity(Pid); if (identity.Group != Pid) throw new IOException("Finance process group identity is unconfirmed.");
        if (kill(Pid, 19) != 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
        return identity;
    }
    internal Stream Input => _stdin ?? throw new InvalidOperationException("stdin was not redirected.");
    internal void CloseInput() => _stdin?.Dispose();
    /// <summary>
    /// The caller must give a fully qualified path, redirect stdout and stderr, disable shell
    /// execution, and redirect stdin exactly when input is requested. Any other combination throws
    /// before any descriptor is created. A failed pipe call closes the pipes already opened before
    /// it throws.
    /// </summary>
    private static SuperCodeNativeProcess StartCore(System.Diagnostics.ProcessStartInfo start, bool input)
    {
        if (!Path.IsPathFullyQualified(start.FileName) || !start.RedirectStandardOutput || !start.RedirectStandardError || start.UseShellExecute || start.RedirectStandardInput != input) throw new InvalidDataException("Invalid SuperCode launch contract.");
        var output = new int[2]; var error = new int[2]; if (pipe(output) != 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
        if (pipe(error) != 0) { close(output[0]); close(output[1]); throw new Win32Exception(Marshal.GetLastPInvokeError()); }
        var inputPipe = new[] { -1, -1 };
        if (input && pipe(inputPipe) != 0) { close(output[0]); close(output[1]); close(error[0]); close(error[1]); throw new Win32Exception(Marshal.GetLastPInvokeError()); }
        var actions = IntPtr.Zero; var attributes = IntPtr.Zero; var allocated = new List<nint>();
        try {
            Check(posix_spawn_file_actions_init(out actions));
            // In the child, the write ends become descriptors 1 and 2, and the parent's read ends
            // are closed. Stdin is either the input pipe's read end or /dev/null opened read-only.
            Check(posix_spawn_file_actions_adddup2(ref actions, output[1], 1)); Check(posix_spawn_file_actions_adddup2(ref actions, error[1], 2));
            if (input) { Check(posix_spawn_file_actions_adddup2(ref actions, inputPipe[0], 0)); Check(posix_spawn_file_actions_addclose(ref actions, inputPipe[1])); }
            else Check(posix_spawn_file_actions_addopen(ref actions, 0, "/dev/null", 0, 0));
            Check(posix_spawn_file_actions_addclose(ref actions, output[0])); Check(posix_spawn_file_actions_addclose(ref actions, error[0]));
            // Group 0 puts the child in a new process group numbered by its own pid. The suspended
            // flag is added only when stdin is piped, which pairs with ResumeWithIdentity.
            Check(posix_spawnattr_init(out attributes)); Check(posix_spawnattr_setflags(ref attributes, CloseOnExecDefault | SetProcessGroup | (input ? StartSuspended : 0))); Check(posix_spawnattr_setpgroup(ref attributes, 0));
            // argv begins with FileName as its first element, and envp holds only the pairs in
            // start.Environment. Every native block goes into allocated, and the finally block
            // frees it.
            var argv = Strings([start.FileName, .. start.ArgumentList], allocated); var envp = Strings(start.Environment.Select(pair => pair.Key + "=" + pair.Value), allocated);
            Check(posix_spawn(out var pid, start.FileName, ref actions, ref attributes, argv, envp));
            // The parent closes its copies of the write ends so that reads see end-of-file once
            // the child and its descendants close theirs.
            close(output[1]); close(error[1]);
            if (input) close(inputPipe[0]);
            return new(pid, output[0], error[0], input ? inputPipe[1] : null);
        }
        catch { close(output[0]); close(output[1]); close(error[0]); close(error[1]); if (input) { close(inputPipe[0]); close(inputPipe[1]); } throw; }
        finally { if (actions != IntPtr.Zero) posix_spawn_file_actions_destroy(ref actions); if (attributes != IntPtr.Zero) posix_spawnattr_destroy(ref attributes); foreach (var pointer in allocated) Marshal.FreeCoTaskMem(pointer); }
    }
    /// <summary>
    /// Builds a NUL-terminated array of UTF-8 string pointers. For two values, three pointer slots
    /// are allocated and the last is zero.
    /// </summary>
    private static nint Strings(IEnumerable<string> values, List<nint> allocated)
    {
        var native = values.Select(value => { var pointer = Marshal.StringToCoTaskMemUTF8(value); allocated.Add(pointer); return pointer; }).ToArray();
        var array = Marshal.AllocCoTaskMem((native.Length + 1) * IntPtr.Size); allocated.Add(array);
        for (var index = 0; index < native.Length; index++) Marshal.WriteIntPtr(array, index * IntPtr.Size, native[index]);
        Marshal.WriteIntPtr(array, native.Length * IntPtr.Size, IntPtr.Zero); return array;
    }
    /// <summary>
    /// The posix_spawn family returns the error number directly instead of setting errno, so the
    /// result itself becomes the exception code.
    /// </summary>
    private static void Check(int result) { if (result != 0) throw new Win32Exception(result); }
    public static int GroupOf(int pid) => getpgid(pid);
    /// <summary>
    /// When at least 136 bytes of process info are returned, a 32-bit field at offset 4 equal to 5
    /// counts as not alive. Otherwise kill with signal 0 counts as alive on success or EPERM (1),
    /// because EPERM means the pid exists.
    /// </summary>
    public static bool IsAlive(int pid) { var info = new byte[256]; if (proc_pidinfo(pid, 3, 0, info, info.Length) >= 136) return BitConverter.ToUInt32(info, 4) != 5; return kill(pid, 0) == 0 || Marshal.GetLastPInvokeError() == 1; }
    public static void SignalGroup(int pgid, long minimumStartMicros, bool force, long? leaderStartMicros = null)
    {
        // A pgid of 1 or less is rejected, because kill(-1) would reach every process the caller
        // may signal.
        if (pgid <= 1) throw new InvalidDataException("Invalid process group.");
        // The expected leader start time is compared only while the leader is alive. An
        // IOException is ignored only if the leader has disappeared meanwhile.
        if (leaderStartMicros is { } expectedLeaderMicros && IsAlive(pgid))
            try { var leader = Identity(pgid); if (leader.Group != pgid || leader.StartMicros != expectedLeaderMicros) throw new SuperCodeOwnerException(SuperCodeOwnerFailure.IdentityUnconfirmed); }
            catch (IOException) when (!IsAlive(pgid)) { }
        var members = GroupMembers(pgid).ToArray();
        // Every live member is checked before any signal is sent. A member in another group,
        // started before minimumStartMicros, or a leader with the wrong start time aborts the
        // whole call.
        foreach (var pid in members) if (IsAlive(pid)) try { var identity = Identity(pid); if (identity.Group != pgid || identity.StartMicros < minimumStartMicros || (pid == pgid && leaderStartMicros is { } leaderMicros && identity.StartMicros != leaderMicros)) throw new InvalidDataException("SuperCode group membership is unconfirmed."); } catch (IOException) when (!IsAlive(pid)) { }
        // Signal 9 is used when force is set, otherwise 15. Success, or ESRCH (3) because the
        // group is already gone, ends the call.
        if (kill(-pgid, force ? 9 : 15) == 0 || Marshal.GetLastPInvokeError() == 3) return;
        // Only EPERM (1) falls through to per-member signalling. Each member's identity is checked
        // again just before its own kill, and a member that vanished with ESRCH is tolerated.
        if (Marshal.GetLastPInvokeError() != 1) throw new Win32Exception(Marshal.GetLastPInvokeError());
        foreach (var pid in members)
            if (IsAlive(pid))
                try
                {
                    var identity = Identity(pid);
                    if (identity.Group != pgid || identity.StartMicros < minimumStartMicros || (pid == pgid && leaderStartMicros is { } leaderMicros && identity.StartMicros != leaderMicros)) throw new InvalidDataException("SuperCode group membership is unconfirmed.");
                    if (kill(pid, force ? 9 : 15) != 0 && Marshal.GetLastPInvokeError() != 3) throw new Win32Exception(Marshal.GetLastPInvokeError());
                }
                catch (IOException) when (!IsAlive(pid)) { }
    }
    /// <summary>
    /// Runs synchronously and returns a completed task.
    /// </summary>
    public static Task<bool> GroupHasLiveMembersAsync(int pgid)
    {
        foreach (var pid in GroupMembers(pgid))
        {
            var info = new byte[256];
            var size = proc_pidinfo(pid, 3, 0, info, info.Length);
            // An empty info read counts as live only if getpgid still reports this group. A short
            // but non-empty read throws instead of guessing.
            if (size == 0)
            {
                if (GroupOf(pid) != pgid) continue;
                return Task.FromResult(true);
            }
            if (size < 136) throw new IOException("Cannot inspect process group member.");
            if (BitConverter.ToUInt32(info, 4) != 5) return Task.FromResult(true);
        }
        return Task.FromResult(false);
    }
    private static IEnumerable<int> GroupMembers(int pgid)
    {
        // proc_listpids reports a byte count, so size / 4 gives the pid count. A completely filled
        // 4096-slot buffer may be truncated, so it throws rather than return a partial group.
        var pids = new int[4096]; var size = proc_listpids(2, (uint)pgid, pids, pids.Length * 4);
        if (size < 0 || size == pids.Length * 4) throw new IOException("Cannot inspect complete process group.");
        return pids.Take(size / 4).Where(pid => pid > 0).ToArray();
    }
    /// <summary>
    /// Adds the two 64-bit counters at offsets 16 and 24 of each member's 96-byte info. A member
    /// that cannot be read is skipped only if it is no longer alive.
    /// </summary>
    internal static (ulong CpuNanoseconds, ulong WallNanoseconds) SampleGroup(int pgid)
    {
        ulong cpu = 0, wall = 0;
        foreach (var pid in GroupMembers(pgid))
        {
            var buffer = new byte[96];
            var size = proc_pidinfo(pid, 4, 0, buffer, buffer.Length);
            if (size == buffer.Length) cpu = checked(cpu + BitConverter.ToUInt64(buffer, 16) + BitConverter.ToUInt64(buffer, 24));
            else if (IsAlive(pid)) throw new IOException("Cannot sample owned process group.");
        }
        wall = mach_absolute_time();
        // Ticks become nanoseconds as ticks times Numerator divided by Denominator. For example,
        // with 125 over 3, 3 ticks give 125. The multiplication is checked, so an overflow throws
        // instead of wrapping.
        if (mach_timebase_info(out var timebase) != 0 || timebase.Denominator == 0) throw new IOException("Cannot determine CPU sample timebase.");
        return (checked(cpu * timebase.Numerator) / timebase.Denominator, checked(wall * timebase.Numerator) / timebase.Denominator);
    }
    /// <summary>
    /// Produces diagnostic entries of the form pid:group:size:field, joined by commas. The field is
    /// 0 when fewer than 136 bytes were read.
    /// </summary>
    internal static string GroupSnapshot(int pgid) => string.Join(",", GroupMembers(pgid).Select(pid => { var info = new byte[256]; var size = proc_pidinfo(pid, 3, 0, info, info.Length); return $"{pid}:{GroupOf(pid)}:{size}:{(size >= 136 ? BitConverter.ToUInt32(info, 4) : 0)}"; }));
    /// <summary>
    /// Requires at least 136 bytes of info. The executable path is empty if proc_pidpath fails. The
    /// name comes from bytes 64 to 96, or from 48 to 64 if that is empty. The start value is the
    /// word at 120 times one million plus the word at 128, so 10 and 250 give 10000250.
    /// </summary>
    public static SuperCodeProcessIdentity Identity(int pid)
    {
        var info = new byte[256];
        if (proc_pidinfo(pid, 3, 0, info, info.Length) < 136) throw new IOException("Cannot inspect process identity.");
        var path = new byte[4096]; var size = proc_pidpath(pid, path, path.Length);
        var executable = size > 0 ? ReadCString(path, 0, Math.Min(size, path.Length)) : "";
        var name = ReadCString(info, 64, 96); if (name.Length == 0) name = ReadCString(info, 48, 64);
        var startMicros = checked((long)BitConverter.ToUInt64(info, 120) * 1_000_000 + (long)BitConverter.ToUInt64(info, 128));
        return new(startMicros, executable, (int)BitConverter.ToUInt32(info, 100), name, ReadArguments(pid));
    }
    /// <summary>
    /// Decodes from start up to the first NUL, or up to limit if there is none. For example, "ls\0"
    /// at offset 64 yields "ls".
    /// </summary>
    private static string ReadCString(byte[] bytes, int start, int limit)
    {
        var end = Array.IndexOf(bytes, (byte)0, start, limit - start);
        return Encoding.UTF8.GetString(bytes, start, (end < 0 ? limit : end) - start);
    }
    /// <summary>
    /// Returns an empty string on any failed read or malformed layout. The first sysctl gives a
    /// buffer size, capped at 1 MiB. The buffer begins with a 32-bit argc.
    /// </summary>
    private static string ReadArguments(int pid)
    {
        var oldLength = new byte[4]; nuint size = (nuint)oldLength.Length;
        if (sysctl([1, 8], 2, oldLength, ref size, IntPtr.Zero, 0) != 0) return "";
        var argumentMemory = BitConverter.ToInt32(oldLength);
        if (argumentMemory <= 0 || argumentMemory > 1048576) return "";
        var buffer = new byte[argumentMemory]; size = (nuint)buffer.Length;
        if (sysctl([1, 49, pid], 3, buffer, ref size, IntPtr.Zero, 0) != 0 || size < 4) return "";
        var length = Math.Min((int)size, buffer.Length); var argc = BitConverter.ToInt32(buffer);
        if (argc <= 0 || argc > length) return "";
        // Skips the first NUL-terminated string after the count and any padding NULs, so index
        // lands on the first argument.
        var index = Array.IndexOf(buffer, (byte)0, 4, length - 4); if (index < 0) return "";
        while (index < length && buffer[index] == 0) index++;
        var args = new List<string>();
        for (var arg = 0; arg < argc && index < length; arg++)
        {
            var end = Array.IndexOf(buffer, (byte)0, index, length - index); if (end < 0) return "";
            args.Add(Encoding.UTF8.GetString(buffer, index, end - index)); index = end + 1;
        }
        // Arguments are joined with single spaces, so "a\0b\0" with argc 2 gives "a b". If fewer
        // than argc strings were found, the result is empty.
        return args.Count == argc ? string.Join(' ', args) : "";
    }
    public bool ReapIfExited()
    {
        // Option 1 (WNOHANG) keeps this from blocking. For a normal exit, ExitCode is bits 8 to
        // 15, so status 0x0100 gives 1. For a signal, it is the negated signal number, so status 9
        // gives -9.
        if (!_reaped && waitpid(Pid, out var status, 1) == Pid) { _reaped = true; ExitCode = (status & 0x7F) == 0 ? (status >> 8) & 0xFF : -(status & 0x7F); }
        return _reaped;
    }
    /// <summary>
    /// Reaping happens after the streams are closed and does not block, so a child still running is
    /// left unreaped.
    /// </summary>
    public void Dispose() { _stdin?.Dispose(); _stdout.Dispose(); _stderr.Dispose(); ReapIfExited(); }
}

internal readonly record struct SuperCodeProcessIdentity(long StartMicros, string Executable, int Group, string Name, string CommandLine);

/// <summary>
/// Forwards each operation to the static native implementation. Start always launches without piped
/// stdin.
/// </summary>
internal sealed class SuperCodeProcessOperations : ISuperCodeProcessOperations
{
    public ISuperCodeProcess Start(System.Diagnostics.ProcessStartInfo start) => SuperCodeNativeProcess.Start(start);
    public int GroupOf(int pid) => SuperCodeNativeProcess.GroupOf(pid);
    public bool IsAlive(int pid) => SuperCodeNativeProcess.IsAlive(pid);
    public SuperCodeProcessIdentity Identity(int pid) => SuperCodeNativeProcess.Identity(pid);
    public Task<bool> GroupHasLiveMembersAsync(int group) => SuperCodeNativeProcess.GroupHasLiveMembersAsync(group);
    public void SignalGroup(int group, long minimumStartMicros, bool force, long? leaderStartMicros) => SuperCodeNativeProcess.SignalGroup(group, minimumStartMicros, force, leaderStartMicros);
}

/// <summary>
/// Carries a failure reason in Failure, with a fixed message.
/// </summary>
public sealed class SuperCodeOwnerException(SuperCodeOwnerFailure failure) : IOException("SuperCode Owner proof is unavailable.")
{
    public SuperCodeOwnerFailure Failure { get; } = failure;
}

public sealed class SuperCodeReadyUrl
{
    /// <summary>
    /// The whole line must match exactly. The port has one to five digits without a leading zero,
    /// and the token is unreserved characters or percent escapes. NonBacktracking keeps matching
    /// time linear in the line length.
    /// </summary>
    private static readonly Regex ReadyPattern = new("\\Adsh web: (http://127\\.0\\.0\\.1:([1-9][0-9]{0,4})/\\?token=((?:[A-Za-z0-9._~+/=-]|%[0-9A-Fa-f]{2})+))\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private SuperCodeReadyUrl(Uri url) => Url = url;

    [JsonIgnore]
    public Uri Url { get; }

    public static bool TryParse(string stdoutLine, out SuperCodeReadyUrl? ready)
    {
        ready = null;
        if (stdoutLine is null || stdoutLine.Length > 8192)
            return false;

        var match = ReadyPattern.Match(stdoutLine);
        // Five digits allow values up to 99999, so the range check rejects ports such as 70000.
        if (!match.Success || !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535 || !Uri.TryCreate(match.Groups[1].Value, UriKind.Absolute, out var url))
            return false;

        // The decoded token must be non-blank and free of control characters, so an escape such as
        // %0A fails here.
        var token = Uri.UnescapeDataString(match.Groups[3].Value);
        if (string.IsNullOrWhiteSpace(token) || token.Any(char.IsControl))
            return false;
        // The stored Url still contains the token. JsonIgnore keeps it out of serialized output,
        // and ToString omits it.
        ready = new SuperCodeReadyUrl(url);
        return true;
    }

    public override string ToString() => "SuperCode ready on 127.0.0.1 (token redacted)";
}

public sealed class SuperCodeRuntimeOptions
{
    public required string InstallationDirectory { get; init; }

    public required string AccountDataDirectory { get; init; }
}

/// <summary>
/// Records only the character count of each stderr line, never its text, as timestamped
/// placeholders.
/// </summary>
internal sealed class SuperCodeStderrCapture
{
    internal const int CapacityBytes = 64 * 1024;
    /// <summary>
    /// Each queued placeholder keeps its UTF-8 size, so _bytes can be reduced exactly when it is
    /// evicted.
    /// </summary>
    private readonly Queue<(string Line, int Bytes)> _lines = new();
    private int _bytes;
    private long _lineChars;
    private long _totalChars;
    private long _lineCount;

    /// <summary>
    /// Characters other than '\n' are counted toward the current line, including '\r'. Text may
    /// arrive in fragments, because the count carries over between calls.
    /// </summary>
    internal void Append(ReadOnlySpan<char> text)
    {
        foreach (var value in text)
            if (value == '\n')
                FinishLine();
            else _lineChars++;
    }

    internal void Complete()
    {
        // Flushes a final line that lacked a newline. A trailing newline leaves nothing pending,
        // so no empty line is added. For example, "ab\ncd" gives 2 lines and 4 chars.
        if (_lineChars > 0) FinishLine();
    }

    /// <summary>
    /// The header totals cover every line seen, including placeholders already evicted from the
    /// queue.
    /// </summary>
    internal string Snapshot() => $"stderr lines={_lineCount} chars={_totalChars}\n" + string.Concat(_lines.Select(entry => entry.Line));

    private void FinishLine()
    {
        _lineCount++;
        _totalChars += _lineChars;
        var line = $"{DateTimeOffset.UtcNow:O} [stderr line omitted: chars={_lineChars}]\n";
        _lineChars = 0;
        var bytes = Encoding.UTF8.GetByteCount(line);
        while (_bytes + bytes > CapacityBytes - 128 && _lines.TryDequeue(out var removed)) _bytes -= removed.Bytes;
        _lines.Enqueue((line, bytes));
        _bytes += bytes;
    }
}
