/*
 * Hands a URL, directory or text file to the macOS "open" command, after checking that the input
 * is non-blank and, for paths, that the target exists. Each Try method returns false with a
 * message in errorMessage instead of throwing. The target goes through ArgumentList as one
 * argument, with no shell parsing. True only means the command was launched; it is not waited on,
 * and disposing the Process object does not end it.
 */
using System.Diagnostics;

namespace GalvaRia.Util;

/// <summary>
/// 系统资源管理器辅助工具类
/// </summary>
public static class ExplorerHelper
{
    /// <summary>
    /// 在默认浏览器中打开指定URL地址
    /// </summary>
    /// <param name="url">要打开的URL地址</param>
    public static void OpenUrl(string url)
    {
        // Both the result and the message are discarded, so a failed open is silent.
        _ = TryOpenUrl(url, out _);
    }

    /// <summary>
    /// 尝试在默认浏览器中打开指定URL地址。
    /// </summary>
    /// <param name="url">目标地址。</param>
    /// <param name="errorMessage">失败原因；成功时为空字符串。</param>
    /// <returns>是否已成功交给系统打开。</returns>
    public static bool TryOpenUrl(string url, out string errorMessage)
    {
        // Set first so the success path returns an empty message.
        errorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(url))
        {
            errorMessage = "目标地址不能为空。";
            return false;
        }

        try
        {
            // "open" is located through PATH because UseShellExecute is false.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { url }
            });
            // A URL that "open" later rejects still returns true, since its exit code is never
            // read.
            if (process != null)
            {
                return true;
            }

            errorMessage = "未能启动系统默认浏览器。";
            return false;
        }
        catch (Exception ex)
        {
            // Launch errors, such as a missing executable, surface here as the exception's
            // message.
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 在系统默认文件管理器中打开指定目录。
    /// </summary>
    /// <param name="directoryPath">目标目录路径。</param>
    /// <param name="errorMessage">失败原因；成功时为空字符串。</param>
    /// <returns>是否已成功交给系统打开。</returns>
    public static bool TryOpenDirectory(string directoryPath, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            errorMessage = "目录路径不能为空。";
            return false;
        }

        // Checked before launching so a missing directory gets its own message instead of whatever
        // "open" reports.
        if (!Directory.Exists(directoryPath))
        {
            errorMessage = "目标目录不存在。";
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { directoryPath }
            });
            if (process != null)
            {
                return true;
            }

            errorMessage = "未能启动 macOS Finder。";
            return false;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 在默认文本编辑器中打开文本文件，不依赖 Windows Explorer。
    /// </summary>
    public static bool TryOpenTextFile(string filePath, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            errorMessage = "文件路径不能为空。";
            return false;
        }

        // Like the directory check, this runs before launch, and a path that is a directory fails
        // it.
        if (!File.Exists(filePath))
        {
            errorMessage = "目标配置文件不存在。";
            return false;
        }

        try
        {
            // The "-t" flag makes "open" use the default text editor regardless of the file's
            // extension.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { "-t", filePath }
            });
            if (process != null)
            {
                return true;
            }

            errorMessage = "未能启动 macOS 文本编辑器。";
            return false;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }
}
