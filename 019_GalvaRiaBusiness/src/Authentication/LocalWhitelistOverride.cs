/*
 * Reads a local switch once, at construction. IsEnabled becomes true only when the given directory
 * holds a file named enableWhitelist.txt, matched case-insensitively. A missing directory, an IO
 * error or an access error leaves it false, and those errors are logged; other exceptions reach
 * the caller.
 */
using GalvaRia.Logging;
using System;
using System.IO;

namespace GalvaRia.Business.Authentication
{
    public sealed class LocalWhitelistOverride
    {
        public bool IsEnabled { get; }

        public LocalWhitelistOverride(string configDirectory)
        {
            try
            {
                if (!Directory.Exists(configDirectory))
                {
                    return;
                }

                foreach (var filePath in Directory.EnumerateFiles(configDirectory))
                {
                    if (string.Equals(Path.GetFileName(filePath), "enableWhitelist.txt", StringComparison.OrdinalIgnoreCase))
                    {
                        IsEnabled = true;
                        return;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LogHelper.Quote.LogError("[LocalWhitelistOverride] 读取本地白名单开关失败，沿用账号白名单: " + ex.GetType().Name);
                return;
            }
        }
    }
}
