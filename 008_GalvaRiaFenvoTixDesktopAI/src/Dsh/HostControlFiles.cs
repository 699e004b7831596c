/*
 * Opens and changes control files and directories under an account root through directory
 * descriptors, so each step is relative to a handle that was already checked rather than to a path
 * string. DirectoryScope walks down from the root one name at a time, opening each level without
 * following links. It checks that each level is a directory owned by the effective user and that
 * the handle's resolved path matches the expected canonical path. Most scope operations call
 * Validate before and after their system call. OpenSource separately reads one size-limited file
 * by path.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Threading;
using GalvaRia.Ai.Runtime;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;
internal static class HostControlFiles {
    /// <summary>
    /// Operation bits for flock: LockExclusive|LockNonBlocking asks for the lock without waiting,
    /// and LockUnlock releases it.
    /// </summary>
    private const int LockExclusive = 2, LockNonBlocking = 4, LockUnlock = 8;
    /// <summary>
    /// Open flags combined for the openat calls below; OpenAt adds CloseOnExec itself, while direct
    /// OpenAtNative calls include it explicitly.
    /// </summary>
    private const int NoFollow = 0x100, DirectoryFlag = 0x100000, CreateFlag = 0x200, ExclusiveFlag = 0x800, CloseOnExec = 0x1000000, NonBlock = 0x4;
    [DllImport("libc", SetLastError = true)] private static extern int mkdirat(int directory, string name, int mode);
    [DllImport("libc", SetLastError = true)] private static extern int renameat(int oldDirectory, string oldName, int newDirectory, string newName);
    [DllImport("libc", SetLastError = true)] private static extern int renameatx_np(int oldDirectory, string oldName, int newDirectory, string newName, uint flags);
    [DllImport("libc", SetLastError = true)] private static extern int fsync(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlinkat(int directory, string name, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int flock(int fd, int operation);
    /// <summary>
    /// The effective user id that every scope directory and checked file must be owned by.
    /// </summary>
    [DllImport("libc")] private static extern uint geteuid();
    /// <summary>
    /// Opens without following a final link and requires a regular file with exactly one link,
    /// without an owner check. Throws HostControlFileTooLargeException above maxBytes. The returned
    /// stream owns the handle, which is disposed on any earlier failure.
    /// </summary>
    internal static FileStream OpenSource(string path, int maxBytes) {
        var handle = UnixFileIdentity.OpenReadNoFollow(path);
        try { var stat = CheckStat(handle, null); if (stat.Size > maxBytes) throw new HostControlFileTooLargeException(); return new FileStream(handle, FileAccess.Read); }
        catch { handle.Dispose(); throw; }
    }
    private static UnixFileIdentity StatOf(SafeFileHandle handle) => UnixFileIdentity.FromHandle(handle);
    /// <summary>
    /// The link count must be exactly one by default. With allowImmutableHardLinks any nonzero
    /// count passes, but no write bit (mask 0x92, octal 222) may be set. For example, mode 0444
    /// passes with two links, while 0644 fails because 0644 &amp; 0x92 is 0x80.
    /// </summary>
    private static UnixFileIdentity CheckStat(SafeFileHandle handle, uint? uid, bool allowImmutableHardLinks = false) {
        var stat = StatOf(handle);
        if (!stat.IsRegular || stat.Links == 0 || (!allowImmutableHardLinks && stat.Links != 1) ||
            (allowImmutableHardLinks && (stat.Mode & 0x92) != 0) || (uid is { } expected && stat.Owner != expected)) throw new IOException("Unsafe host control file type, owner or link count.");
        return stat;
    }
    /// <summary>
    /// Adds a location check: the path resolved from the open handle must equal expected ordinally,
    /// so a handle now resolving anywhere else is rejected.
    /// </summary>
    private static void CheckFile(SafeFileHandle handle, string expected, uint uid, bool allowImmutableHardLinks = false) {
        CheckStat(handle, uid, allowImmutableHardLinks);
        if (!string.Equals(HandlePath(handle), expected, StringComparison.Ordinal)) throw new IOException("Host control file moved outside its directory.");
    }
    /// <summary>
    /// Both the open descriptor and whatever the path string now names must be a directory owned by
    /// uid.
    /// </summary>
    private static void CheckDirectory(SafeFileHandle handle, string expected, uint uid) {
        var stat = StatOf(handle);
        if (!stat.IsDirectory || stat.Owner != uid || !string.Equals(HandlePath(handle), expected, StringComparison.Ordinal)) throw new IOException("Unsafe host control directory.");
        CheckPathDirectory(expected, uid);
    }
    /// <summary>
    /// Stats the path string instead of a handle; Validate uses it for each component between the
    /// root and a scope's directory.
    /// </summary>
    private static void CheckPathDirectory(string path, uint uid) {
        var stat = UnixFileIdentity.FromPath(path);
        if (!stat.IsDirectory || stat.Owner != uid) throw new IOException("Host control directory is a link or has a different owner.");
    }
    private static string HandlePath(SafeFileHandle handle) => UnixFileIdentity.ResolvePath(handle);
    private static string RealPath(string path) => UnixFileIdentity.CanonicalPath(path);
    private static SafeFileHandle OpenDirectoryPath(string path) => UnixFileIdentity.OpenDirectoryNoFollow(path);
    private static SafeFileHandle OpenAt(SafeFileHandle parent, string name, int flags, int mode = 0) {
        int value = OpenAtNative(Fd(parent), name, flags | CloseOnExec, mode);
        if (value < 0) throw new IOException("Cannot open host control directory or file.");
        return new SafeFileHandle(value, true);
    }
    private static int Fd(SafeFileHandle handle) => handle.DangerousGetHandle().ToInt32();
    /// <summary>
    /// The five zero arguments fill the remaining argument registers, so mode, which openat reads
    /// as a variadic argument, is passed on the stack as Apple arm64 requires for variadic values.
    /// </summary>
    private static int OpenAtNative(int directory, string name, int flags, int mode) => OpenAtAppleArm64(directory, name, flags, 0, 0, 0, 0, 0, mode);
    /// <summary>
    /// The outermost scope owns the root handle, and child scopes from OpenChild borrow it, so a
    /// child is usable only while that scope is undisposed.
    /// </summary>
    internal sealed class DirectoryScope : IDisposable {
        private readonly SafeFileHandle _root, _directory;
        private readonly string _rootPath, _expected;
        private readonly uint _uid;
        private readonly bool _ownsRoot = true;
        /// <summary>
        /// Leaves _ownsRoot false so that disposing a child never closes the shared root.
        /// </summary>
        private DirectoryScope(DirectoryScope parent, SafeFileHandle directory, string expected) { _root = parent._root; _rootPath = parent._rootPath; _uid = parent._uid; _directory = directory; _expected = expected; _ownsRoot = false; }
        /// <summary>
        /// An empty parts list leaves _directory the same handle as _root, which Dispose accounts
        /// for.
        /// </summary>
        internal DirectoryScope(string accountRoot, bool create, params string[] parts) {
            _uid = geteuid();
            _root = OpenDirectoryPath(accountRoot);
            var handle = _root;
            try {
                CheckDirectory(_root, RealPath(accountRoot), _uid);
                _rootPath = HandlePath(_root);
                var path = _rootPath;
                foreach (var name in parts) {
                    // Each part must be one plain name; empty names, dot, dot-dot and any slash or
                    // backslash are refused before the file system is touched.
                    if (name is "" or "." or ".." || name.Contains('/', StringComparison.Ordinal) || name.Contains('\\')) throw new IOException("Unsafe directory name.");
                    // mkdirat uses mode 448 (octal 700); a failure with error 17 is tolerated so
                    // an existing level is reused.
                    if (create && mkdirat(Fd(handle), name, 448) != 0 && Marshal.GetLastPInvokeError() != 17) throw new IOException("Cannot create host control directory.");
                    var child = OpenAt(handle, name, 0x100 | DirectoryFlag);
                    // For example, root /r with parts a and b expects /r/a and then /r/a/b.
                    path = Path.Combine(path, name);
                    try { CheckDirectory(child, path, _uid); } catch { child.Dispose(); throw; }
                    // Each intermediate handle is closed once the next level is open; the root
                    // stays open for the scope.
                    if (!ReferenceEquals(handle, _root)) handle.Dispose();
                    handle = child;
                }
                _directory = handle; _expected = path;
            } catch {
                // Releases the deepest handle still open and the root; a child that failed its
                // check was already disposed at its own step.
                if (!ReferenceEquals(handle, _root)) handle.Dispose();
                _root.Dispose();
                throw;
            }
        }
        /// <summary>
        /// For root /r and _expected /r/a/b, checks the root handle, the paths /r/a and /r/a/b,
        /// then this scope's handle. When _expected is the root itself, GetRelativePath yields ".",
        /// which is skipped.
        /// </summary>
        internal void Validate() {
            CheckDirectory(_root, _rootPath, _uid);
            var path = _rootPath;
            foreach (var part in Path.GetRelativePath(_rootPath, _expected).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)) {
                if (part == ".") continue;
                path = Path.Combine(path, part);
                CheckPathDirectory(path, _uid);
            }
            CheckDirectory(_directory, _expected, _uid);
        }
        /// <summary>
        /// With exclusive, any mkdirat failure, including an existing directory, throws. Without
        /// create, a missing name yields null. The child must pass CheckDirectory and sit on the
        /// same device as this directory.
        /// </summary>
        internal DirectoryScope OpenChild(string name, bool create = false, bool exclusive = false) {
            if (name is "" or "." or ".." || name.Contains('/', StringComparison.Ordinal) || name.Contains('\\')) throw new IOException("Unsafe directory name.");
            Validate();
            if (create && mkdirat(Fd(_directory), name, 448) != 0 && (exclusive || Marshal.GetLastPInvokeError() != 17)) throw new IOException("Cannot create host control directory.");
            int value = OpenAtNative(Fd(_directory), name, NoFollow | DirectoryFlag | CloseOnExec, 0);
            if (value < 0 && !create && Marshal.GetLastPInvokeError() == 2) { Validate(); return null!; }   // POSIX ENOENT (errno 2)
            if (value < 0) throw new IOException("Cannot open host control directory.");
            var handle = new SafeFileHandle(value, true);
            try {
                var expected = Path.Combine(_expected, name);
                CheckDirectory(handle, expected, _uid);
                if (StatOf(handle).Device != StatOf(_directory).Device) throw new IOException("Host control directories cross devices.");
                Validate();
                return new DirectoryScope(this, handle, expected);
            } catch { handle.Dispose(); throw; }
        }
        internal string CanonicalPath => _expected;
        /// <summary>
        /// Renames name, a child of this directory, to "controlled-csv" inside destination, using
        /// renameatx_np flag 0x4. staged must be that child and share destination's device. Returns
        /// false when the call fails with error 17; other failures throw.
        /// </summary>
        internal bool PublishDirectoryNoReplace(string name, DirectoryScope staged, DirectoryScope destination) {
            Validate();
            staged.Validate();
            destination.Validate();
            if (staged._expected != Path.Combine(_expected, name) || StatOf(staged._directory).Device != StatOf(destination._directory).Device) throw new IOException("Invalid publication directories.");
            if (renameatx_np(Fd(_directory), name, Fd(destination._directory), "controlled-csv", 0x4) == 0) return true;
            if (Marshal.GetLastPInvokeError() == 17) return false;
            throw new IOException("Cannot publish host control directory.");
        }
        internal void FlushDirectory() {
            Validate();
            if (fsync(Fd(_directory)) != 0) throw new IOException("Cannot sync host control directory.");
        }
        /// <summary>
        /// Returns null when name does not exist. Otherwise the file must pass the owner, type,
        /// link and resolved-path checks before its stream is returned.
        /// </summary>
        internal FileStream Read(string name, bool allowImmutableHardLinks = false) {
            Validate();
            int value = OpenAtNative(Fd(_directory), name, NoFollow | NonBlock | CloseOnExec, 0);
            if (value < 0 && Marshal.GetLastPInvokeError() == 2) { Validate(); return null!; }  // POSIX ENOENT (errno 2)
            if (value < 0) throw new IOException("Cannot open host control file.");
            var handle = new SafeFileHandle(value, true);
            try { CheckFile(handle, Path.Combine(_expected, name), _uid, allowImmutableHardLinks); Validate(); return new FileStream(handle, FileAccess.Read); } catch { handle.Dispose(); throw; }
        }
        /// <summary>
        /// Re-runs the file and chain checks on a stream that is already open.
        /// </summary>
        internal void ValidateFile(FileStream file, string name, bool allowImmutableHardLinks = false) {
            CheckFile(file.SafeFileHandle, Path.Combine(_expected, name), _uid, allowImmutableHardLinks);
            Validate();
        }
        /// <summary>
        /// The exclusive create with mode 384 (octal 600) makes an existing name throw. If the
        /// checks fail, the handle is closed and the name unlinked.
        /// </summary>
        internal FileStream Create(string name) {
            Validate();
            var handle = OpenAt(_directory, name, 0x101 | CreateFlag | ExclusiveFlag, 384);
            try { CheckFile(handle, Path.Combine(_expected, name), _uid); Validate(); return new FileStream(handle, FileAccess.Write); }
            catch { handle.Dispose(); unlinkat(Fd(_directory), name, 0); throw; }
        }
        /// <summary>
        /// Opens or creates the file with 0x306 (CreateFlag, NoFollow, NonBlock and bit 0x2) and
        /// retries flock every 10 ms while the error is 35, checking cancellation and revalidating
        /// each time. Once locked, the file is checked again; disposing the result unlocks it.
        /// </summary>
        internal IDisposable Lock(string name, CancellationToken token) {
            Validate();
            var handle = OpenAt(_directory, name, 0x306, 384);
            try {
                CheckFile(handle, Path.Combine(_expected, name), _uid);
                while (flock(Fd(handle), LockExclusive | LockNonBlocking) != 0) {
                    if (Marshal.GetLastPInvokeError() != 35) throw new IOException("Cannot lock host control file.");
                    token.ThrowIfCancellationRequested();
                    Validate();
                    Thread.Sleep(10);
                }
                CheckFile(handle, Path.Combine(_expected, name), _uid);
                Validate();
                return new FileLock(handle);
            } catch { handle.Dispose(); throw; }
        }
        /// <summary>
        /// Read serves only as a check that temp exists and passes the file rules; it is closed
        /// before the rename over name.
        /// </summary>
        internal void Replace(string temp, string name) { using (Read(temp) ?? throw new IOException("Missing temporary file.")) { } Validate(); if (renameat(Fd(_directory), temp, Fd(_directory), name) != 0) throw new IOException("Cannot replace host control file."); }
        /// <summary>
        /// A missing file returns only when missingOk is set. The checked stream stays open until
        /// after the unlink.
        /// </summary>
        internal void Delete(string name, bool missingOk = false) {
            using var file = Read(name);
            if (file is null) { if (missingOk) return; throw new IOException("Missing host control file."); }
            Validate();
            if (unlinkat(Fd(_directory), name, 0) != 0) throw new IOException("Cannot delete host control file.");
        }
        /// <summary>
        /// OpenAt throws if the subdirectory is missing; it is checked before unlinkat runs with
        /// flag 0x80.
        /// </summary>
        internal void DeleteDirectory(string name) {
            Validate();
            using var child = OpenAt(_directory, name, 0x100 | DirectoryFlag);
            CheckDirectory(child, Path.Combine(_expected, name), _uid);
            Validate();
            if (unlinkat(Fd(_directory), name, 0x80) != 0) throw new IOException("Cannot delete host control directory.");
        }
        /// <summary>
        /// Skips _directory when it is the root itself, and closes the root only in the owning
        /// scope.
        /// </summary>
        public void Dispose() { if (!ReferenceEquals(_root, _directory)) _directory.Dispose(); if (_ownsRoot) _root.Dispose(); }
    }
    private sealed class FileLock(SafeFileHandle handle) : IDisposable {
        public void Dispose() { flock(Fd(handle), LockUnlock); handle.Dispose(); }
    }
    [DllImport("libc", EntryPoint = "openat", SetLastError = true)]
    private static extern int OpenAtAppleArm64(int directory, string name, int flags, long p3, long p4, long p5, long p6, long p7, int mode);
}
/// <summary>
/// Thrown by OpenSource above maxBytes; as an IOException it is also caught by IOException
/// handlers.
/// </summary>
internal sealed class HostControlFileTooLargeException : IOException;
