/*
 * Writes a per-user passport preview file and deletes every user's copy, all under one lock so
 * writes and cleanup cannot interleave. After EndSession, later writes throw, so no file is left
 * behind after the final cleanup. Each path is checked for reparse points before it is written or
 * deleted.
 */
using System.Text;
using GalvaRia.Logging;

namespace GalvaRia.Business.Authentication;

public static class PassportPreviewFiles
{
    private const string FileName = "passport-preview.txt";
    private static readonly Lock Gate = new();
    /// <summary>
    /// Set only by EndSession and never cleared.
    /// </summary>
    private static bool _exiting;

    public static void Write(string path, string passport)
    {
        using var _ = Gate.EnterScope();
        if (_exiting) throw new InvalidOperationException("客户端正在退出，无法生成通行证预览。");
        if (Path.GetFileName(path) != FileName || !IsSafe(path))
            throw new IOException("通行证预览路径无效。");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var options = new FileStreamOptions
        { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.Read };
        // New files start as owner read/write on Unix. The mode is set again after opening because
        // an existing file that gets truncated keeps its old permissions.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode =
            UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var stream = new FileStream(path, options);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // Written as UTF-8 with no byte order mark.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(passport);
    }

    public static void RemoveAll(string usersRoot)
    {
        using var _ = Gate.EnterScope();
        RemoveAllCore(usersRoot);
    }

    public static void EndSession(string usersRoot)
    {
        using var _ = Gate.EnterScope();
        _exiting = true;
        RemoveAllCore(usersRoot);
    }

    /// <summary>
    /// The caller holds Gate. Only auth/passport-preview.txt under each direct subfolder is
    /// touched, and failures are logged by exception type, not thrown.
    /// </summary>
    private static void RemoveAllCore(string usersRoot)
    {
        try
        {
            if (!Directory.Exists(usersRoot) || !IsSafe(usersRoot)) return;
            foreach (var user in Directory.EnumerateDirectories(usersRoot))
            {
                var path = Path.Combine(user, "auth", FileName);
                if (!IsSafe(path)) continue;
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException)
                { LogHelper.Quote.LogWarn("Passport preview cleanup failed: " + exception.GetType().Name); }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        { LogHelper.Quote.LogWarn("Passport preview scan failed: " + exception.GetType().Name); }
    }

    private static bool IsSafe(string path)
    {
        // Walks from the full path up to the root. A reparse point at any level, or an I/O or
        // access error, fails the check, while missing levels pass, so a file not yet created is
        // allowed.
        for (var current = Path.GetFullPath(path); current is not null;
             current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    return false;
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (IOException)
            { return false; }
            catch (UnauthorizedAccessException)
            { return false; }
        }
        return true;
    }
}
