/*
 * Appends single-line JSON records to a size-capped JSONL file, rotating it into at most four
 * numbered backups. A named mutex derived from the file's full path serialises writers across
 * processes. Every failure, including contention, oversized input, a symbolic link or junction in
 * the path, or an I/O error, is reported as false instead of thrown.
 */
using System.Security.Cryptography;
using System.Text;
using Serilog.Events;

namespace GalvaRia.Logging
{
    public sealed class HdpLifecycleLogWriter
    {
        private const long MaxBytes = 4 * 1024 * 1024;
        private readonly string _file;
        private readonly string _mutexName;

        internal HdpLifecycleLogWriter(string stateDirectory)
        {
            _file = Path.Combine(stateDirectory, "logs", "hdp", "client-lifecycle.jsonl");
            // Hashing the full path gives every process that targets the same file the same mutex
            // name, whatever characters the path contains.
            _mutexName = "GalvaRia-HdpAudit-" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(_file))));
        }
        public bool TryAppend(string redactedJson, LogEventLevel level = LogEventLevel.Information)
        {
            try {
                // A level filtered out by the lifecycle logger counts as success, because nothing
                // needed writing.
                if (!LogHelper.HdpLifecycle.IsEnabled(level)) return true;
                // Embedded CR or LF would split one record across lines and break the
                // one-object-per-line format.
                if (redactedJson.Length > 4096 || redactedJson.IndexOfAny(['\r', '\n']) >= 0) return false;
                var bytes = Encoding.UTF8.GetBytes(redactedJson + "\n");
                using var mutex = new Mutex(false, _mutexName);
                bool held;
                try { held = mutex.WaitOne(TimeSpan.FromMilliseconds(100)); }
                catch (AbandonedMutexException) { held = true; }
                if (!held) return false;
                try {
                    var dir = Path.GetDirectoryName(_file)!;
                    if (Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return false;
                    Directory.CreateDirectory(dir);
                    CheckFile(_file);
                    // For example, a 4,194,000-byte file plus a 400-byte record exceeds 4,194,304,
                    // so the file rotates: .4 is deleted, .3 to .1 shift up one, and the live file
                    // becomes .1.
                    if (File.Exists(_file) && new FileInfo(_file).Length + bytes.Length > MaxBytes) {
                        for (int i = 1; i <= 4; i++) { CheckFile(_file + "." + i); }
                        File.Delete(_file + ".4");
                        for (int i = 3; i >= 1; i--) if (File.Exists(_file + "." + i)) File.Move(_file + "." + i, _file + "." + (i + 1));
                        File.Move(_file, _file + ".1");
                    }
                    var options = new FileStreamOptions
                    {
                        Mode = FileMode.Append, Access = FileAccess.Write, Share = FileShare.Read
                    };
                    // Outside Windows, a new file is created owner read/write only; the next line applies
                    // the same mode to an existing file.
                    if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                    using var stream = new FileStream(_file, options);
                    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    stream.Write(bytes);
                    return true;
                } finally { mutex.ReleaseMutex(); }
            } catch (Exception) { return false; }
        }
        /// <summary>
        /// Throws IOException when the path is a reparse point or a directory; TryAppend's outer
        /// catch turns that into false, while a missing file passes.
        /// </summary>
        private static void CheckFile(string file)
        {
            try { if ((File.GetAttributes(file) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0) throw new IOException(); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }
}
