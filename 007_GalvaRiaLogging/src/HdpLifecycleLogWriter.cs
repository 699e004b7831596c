/*
 * Appends single-line JSON lifecycle records to logs/hdp/client-lifecycle.jsonl under a state
 * directory. Writers in different processes are serialised by a named mutex derived from the
 * SHA-256 of the file's full path. TryAppend checks the level and the line, takes the mutex for up
 * to 100 ms, rotates the file through .1 to .4 when the next line would pass 4 MB, and appends
 * with owner-only permissions on non-Windows systems. Any failure returns false instead of
 * throwing.
 */
using System.Security.Cryptography;
using System.Text;
using Serilog.Events;

namespace GalvaRia.Logging;

public sealed class HdpLifecycleLogWriter
{
    private const long MaxBytes = 4L * 1024 * 1024;
    private readonly string _file;
    private readonly string _mutexName;

    internal HdpLifecycleLogWriter(string stateDirectory)
    {
        _file = Path.Combine(stateDirectory, "logs", "hdp", "client-lifecycle.jsonl");
        // Hashing the full path gives each log file its own mutex name, and every process that
        // uses the same path gets the same name.
        _mutexName = "GalvaRia-HdpAudit-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(_file))));
    }

    public bool TryAppend(string redactedJson, LogEventLevel level = LogEventLevel.Information)
    {
        try
        {
            // A level that the HdpLifecycle logger filters out counts as success, and nothing is
            // written.
            if (!LogHelper.HdpLifecycle.IsEnabled(level)) return true;
            // Rejects lines over 4096 chars or containing CR or LF, so each record stays on one
            // JSONL line.
            if (redactedJson.Length > 4096 || redactedJson.IndexOfAny(new[] { '\r', '\n' }) >= 0) return false;
            byte[] bytes = Encoding.UTF8.GetBytes(redactedJson + "\n");
            using var mutex = new Mutex(false, _mutexName);
            bool owned;
            try { owned = mutex.WaitOne(TimeSpan.FromMilliseconds(100)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) return false;
            try
            {
                string dir = Path.GetDirectoryName(_file)!;
                // Returns false when the log directory is a reparse point; CheckFile applies the
                // same test, plus a directory test, to the file and each rotation target.
                if (Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return false;
                Directory.CreateDirectory(dir);
                CheckFile(_file);
                // Example: a file 100 bytes under 4 MB and a 200-byte line trigger rotation. .4 is
                // deleted, then .3 moves to .4, .2 to .3, .1 to .2, and the current file to .1, so
                // a new file is created below.
                if (File.Exists(_file) && new FileInfo(_file).Length + bytes.Length > MaxBytes)
                {
                    for (int i = 1; i <= 4; i++) CheckFile(_file + "." + i);
                    File.Delete(_file + ".4");
                    for (int i = 3; i >= 1; i--)
                        if (File.Exists(_file + "." + i)) File.Move(_file + "." + i, _file + "." + (i + 1));
                    File.Move(_file, _file + ".1");
                }
                var options = new FileStreamOptions { Mode = FileMode.Append, Access = FileAccess.Write, Share = FileShare.Read };
                // Owner read/write applies when the file is created.
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using var fs = new FileStream(_file, options);
                // Also resets the mode on a file that already existed.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(_file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                fs.Write(bytes);
                return true;
            }
            finally { mutex.ReleaseMutex(); }
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Throws IOException when the path is a reparse point or a directory; a missing file or
    /// directory passes the check.
    /// </summary>
    private static void CheckFile(string file)
    {
        try
        {
            if (((File.GetAttributes(file) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0))
                throw new IOException();
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
}
