/*
 * Captures a file's stat metadata as a comparable value and supplies the native calls behind it.
 * These open a path without following its final link, stat by descriptor or by path, and resolve
 * real paths. The libc calls and proc_pidfdinfo from libSystem.dylib tie it to macOS, and Decode
 * reads a fixed byte layout of the stat structure. As a record struct, its equality covers every
 * field, including modification and change times. A replaced, rewritten, relinked or
 * re-permissioned file therefore compares unequal to an earlier snapshot.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GalvaRia.Ai.Runtime;

public readonly partial record struct UnixFileIdentity(
    ulong Device, ulong Inode, uint Mode, uint Owner, ulong Links, long Size)
{
    /// <summary>
    /// Set only by Decode; as init properties they still take part in record equality.
    /// </summary>
    internal long ModifiedSeconds { get; init; }
    internal long ModifiedNanoseconds { get; init; }
    internal long ChangedSeconds { get; init; }
    internal long ChangedNanoseconds { get; init; }

    /// <summary>
    /// The type tests mask out the file-type bits of Mode and compare them with the standard POSIX
    /// type values.
    /// </summary>
    public bool IsRegular => (Mode & 0xF000) == 0x8000;
    public bool IsDirectory => (Mode & 0xF000) == 0x4000;
    public bool IsSymbolicLink => (Mode & 0xF000) == 0xA000;
    public bool IsExecutable => (Mode & 0x49) != 0;

    [DllImport("libc", EntryPoint = "fstat", SetLastError = true)]
    private static extern unsafe int FStat(int fd, byte* stat);

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int OpenRaw(string path, int flags);

    [DllImport("libc", EntryPoint = "lstat", SetLastError = true)]
    private static extern unsafe int LStat(string path, byte* stat);

    [DllImport("libSystem.dylib", EntryPoint = "proc_pidfdinfo", SetLastError = true)]
    private static extern int ProcPidFdInfo(int pid, int fd, int flavor, nint buffer, int size);
    private const int ProcPidFdVnodePathInfo = 2, ProcVnodePathOffset = 176, ProcVnodeInfoSize = 1200;

    [DllImport("libc", EntryPoint = "realpath", SetLastError = true)]
    private static extern nint RealPathNative(string path, nint resolved);

    [DllImport("libc", EntryPoint = "free")]
    private static extern void Free(nint pointer);

    // Defeats the final symbolic link without relying on a racy path check.
    public static SafeFileHandle OpenReadNoFollow(string path)
        => OpenNoFollow(path, 0x1000104);

    /// <summary>
    /// Opens a directory with the same no-follow treatment as OpenReadNoFollow, using its own flag
    /// set.
    /// </summary>
    public static SafeFileHandle OpenDirectoryNoFollow(string path)
        => OpenNoFollow(path, 0x1100100);

    private static SafeFileHandle OpenNoFollow(string path, int flags)
    {
        // open returns -1 on failure, so any negative descriptor is an error; the returned handle
        // owns the descriptor and closes it.
        var descriptor = OpenRaw(path, flags);
        if (descriptor < 0)
            throw new IOException("Cannot open file without following links.");
        return new SafeFileHandle(descriptor, ownsHandle: true);
    }

    public static unsafe UnixFileIdentity FromHandle(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        // The 256-byte buffer is sized to take the stat structure; fstat fills it through a
        // pointer pinned to the stack buffer.
        Span<byte> buffer = stackalloc byte[256];
        fixed (byte* pointer = &buffer[0])
        {
            var result = FStat(handle.DangerousGetHandle().ToInt32(), pointer);
            if (result != 0) throw new IOException("Cannot stat file descriptor.");
        }

        return Decode(buffer);
    }

    public static unsafe UnixFileIdentity FromPath(string path)
    {
        Span<byte> buffer = stackalloc byte[256];
        fixed (byte* pointer = &buffer[0])
        {
            // lstat describes a symbolic link itself rather than its target, so IsSymbolicLink can
            // only be true for identities taken here.
            if (LStat(path, pointer) != 0)
                throw new IOException("Cannot stat file path.");
        }

        return Decode(buffer);
    }

    /// <summary>
    /// Resolves the path the kernel recorded for the descriptor through realpath, so any links
    /// along that path are expanded.
    /// </summary>
    public static string ResolvePath(SafeFileHandle handle) => CanonicalPath(DescriptorPath(handle));

    internal static bool ResolvesTo(SafeFileHandle handle, string canonicalPath)
    {
        var path = DescriptorPath(handle);
        // The direct comparison skips realpath when the recorded path already matches. Otherwise
        // the recorded path is canonicalized, which throws if it no longer resolves.
        return string.Equals(path, canonicalPath, StringComparison.Ordinal) ||
            string.Equals(CanonicalPath(path), canonicalPath, StringComparison.Ordinal);
    }

    /// <summary>
    /// The path the kernel records for the descriptor, read with proc_pidfdinfo
    /// (PROC_PIDFDVNODEPATHINFO); the path field starts at byte 176 of the 1200-byte answer.
    /// </summary>
    private static string DescriptorPath(SafeFileHandle handle)
    {
        var buffer = Marshal.AllocHGlobal(ProcVnodeInfoSize);
        try
        {
            // proc_pidfdinfo returns the number of bytes written, so a negative or short result is
            // treated as failure. The path is a NUL-terminated UTF-8 string, and an empty one is
            // rejected.
            if (ProcPidFdInfo(Environment.ProcessId, handle.DangerousGetHandle().ToInt32(),
                    ProcPidFdVnodePathInfo, buffer, ProcVnodeInfoSize) < ProcVnodeInfoSize)
                throw new IOException("Cannot resolve file descriptor path.");
            return Marshal.PtrToStringUTF8(buffer + ProcVnodePathOffset) is { Length: > 0 } path
                ? path
                : throw new IOException("Cannot resolve file descriptor path.");
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public static string CanonicalPath(string path)
    {
        // With a null buffer realpath allocates the result, which must be released with libc free,
        // hence the finally. A null return means resolution failed, for example on a missing
        // component.
        var result = RealPathNative(path, nint.Zero);
        if (result == nint.Zero)
            throw new IOException("Cannot resolve file path.");
        try { return Marshal.PtrToStringUTF8(result)!; }
        finally { Free(result); }
    }

    private static UnixFileIdentity Decode(ReadOnlySpan<byte> data)
    {
        // Reads the device as 32 bits at offset 0 and the mode and link count as 16 bits at 4 and
        // 6. The inode is read at 8, the owner at 16, and modification seconds and nanoseconds at
        // 48 and 56. Change time comes from 64 and 72 and size from 96, each widened into the
        // record's fields and read in the machine's byte order.
        return new(
            BitConverter.ToUInt32(data[0..]), BitConverter.ToUInt64(data[8..]),
            BitConverter.ToUInt16(data[4..]), BitConverter.ToUInt32(data[16..]),
            BitConverter.ToUInt16(data[6..]), BitConverter.ToInt64(data[96..]))
        {
            ModifiedSeconds = BitConverter.ToInt64(data[48..]),
            ModifiedNanoseconds = BitConverter.ToInt64(data[56..]),
            ChangedSeconds = BitConverter.ToInt64(data[64..]),
            ChangedNanoseconds = BitConverter.ToInt64(data[72..])
        };
    }
}
