/*
 * Launches the platform's own tools to show a web address, a folder or a text file. Each Try
 * method first rejects blank input (and, for paths, a missing target), then picks a launcher by
 * OS: the shell or a named program on Windows, open on macOS, xdg-open on Linux. Failures,
 * including any exception from Process.Start, come back as false with a message in errorMessage,
 * so a failed launch never throws. Only the Process object is disposed after starting; the
 * launched program keeps running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace GalvaRia.Util
{
    public static class ExplorerHelper
    {
        /// <summary>
        /// 使用默认浏览器打开指定的网址。
        /// </summary>
        public static void OpenUrl(string url)
        {
            // The result and message are discarded, so callers of OpenUrl cannot learn about a
            // failure.
            TryOpenUrl(url, out _);
        }

        public static bool TryOpenUrl(string url, out string errorMessage)
        {
            // Cleared up front so every return path leaves a defined message, which stays empty on
            // success.
            errorMessage = string.Empty;
            if (string.IsNullOrWhiteSpace(url))
            {
                errorMessage = "目标地址不能为空。";
                return false;
            }

            try
            {
                // UseShellExecute lets Windows resolve the URL to the registered default browser
                // instead of treating it as an executable path.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using Process? process = Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true,
                    });
                    // A null process means the shell handed the request to a running process,
                    // which still opens the page; start failures throw instead.
                    if (process is null)
                    {
                        return true;
                    }
                    return true;
                }

                // ArgumentList passes the URL as a single argument with no shell in between, so
                // spaces or shell characters in it need no quoting.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    using Process? process = Process.Start(new ProcessStartInfo
                    {
                        FileName = "open",
                        UseShellExecute = false,
                        ArgumentList = { url },
                    });
                    // A missing launcher surfaces as an exception handled by the catch below; this
                    // check only covers a null result.
                    if (process is null)
                    {
                        errorMessage = "未能启动系统默认浏览器。";
                        return false;
                    }
                    return true;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    using Process? process = Process.Start(new ProcessStartInfo
                    {
                        FileName = "xdg-open",
                        UseShellExecute = false,
                        ArgumentList = { url },
                    });
                    if (process is null)
                    {
                        errorMessage = "未能启动系统默认浏览器。";
                        return false;
                    }
                    return true;
                }

                // Reached only when none of the three platform checks matched.
                errorMessage = "当前平台暂不支持打开目标地址。";
                return false;
            }
            catch (Exception ex)
            {
                // Any launch exception is reported through its own message instead of propagating.
                errorMessage = ex.Message;
                return false;
            }
        }

        public static bool TryOpenDirectory(string directoryPath, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                errorMessage = "目录路径不能为空。";
                return false;
            }

            // Existence is checked before launching so a wrong path gets a clear message rather
            // than a launcher error. A file path also fails here, because Directory.Exists is
            // false for files.
            if (!Directory.Exists(directoryPath))
            {
                errorMessage = "目标目录不存在。";
                return false;
            }

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using Process? explorerProcess = Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        UseShellExecute = false,
                        ArgumentList = { directoryPath },
                    });
                    // explorer.exe is tried first. The folder is handed to the shell as a second
                    // attempt only when that start yields no Process object.
                    if (explorerProcess is not null)
                    {
                        return true;
                    }

                    using Process? fallbackProcess = Process.Start(new ProcessStartInfo
                    {
                        FileName = directoryPath,
                        UseShellExecute = true,
                    });
                    if (fallbackProcess is not null)
                    {
                        return true;
                    }

                    errorMessage = "未能启动系统文件管理器。";
                    return false;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    using Process? process = Process.Start(new ProcessStartInfo
                    {
                        FileName = "open",
                        UseShellExecute = false,
                        ArgumentList = { directoryPath },
                    });
                    if (process is null)
                    {
                        errorMessage = "未能启动 macOS Finder。";
                        return false;
                    }
                    return true;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    using Process? process = Process.Start(new ProcessStartInfo
                    {
                        FileName = "xdg-open",
                        UseShellExecute = false,
                        ArgumentList = { directoryPath },
                    });
                    if (process is null)
                    {
                        errorMessage = "未能启动系统文件管理器。";
                        return false;
                    }
                    return true;
                }

                errorMessage = "当前平台暂不支持打开目录。";
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        public static bool TryOpenTextFile(string filePath, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (string.IsNullOrWhiteSpace(filePath))
            {
                errorMessage = "文件路径不能为空。";
                return false;
            }

            // A file is required here; File.Exists is false for a directory.
            if (!File.Exists(filePath))
            {
                errorMessage = "目标配置文件不存在。";
                return false;
            }

            try
            {
                // notepad.exe is started directly, bypassing whatever program is associated with
                // the file's extension.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using Process? process = Process.Start(new ProcessStartInfo
                    {
                        FileName = "notepad.exe",
                        UseShellExecute = false,
                        ArgumentList = { filePath },
                    });
                    if (process is null)
                    {
                        errorMessage = "未能启动系统记事本。";
                        return false;
                    }
                    return true;
                }

                // open -t opens the file in the default text editor rather than in the app that
                // owns the file's extension.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    using Process? process = Process.Start(new ProcessStartInfo
                    {
                        FileName = "open",
                        UseShellExecute = false,
                        ArgumentList = { "-t", filePath },
                    });
                    if (process is null)
                    {
                        errorMessage = "未能启动 macOS 文本编辑器。";
                        return false;
                    }
                    return true;
                }

                using Process? linuxProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = "xdg-open",
                    UseShellExecute = false,
                    ArgumentList = { filePath },
                });
                // The xdg-open launch above runs on Linux and on any other platform, since no OS
                // test guards it.
                if (linuxProcess is null)
                {
                    errorMessage = "未能启动系统文件打开器。";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
