/*
 * Keeps trade config files tidy. One helper renames a file that could not be parsed to a
 * ".unreadable" name, and the other deletes old files from a directory; both log exceptions
 * instead of throwing.
 */
using GalvaRia.Logging;

namespace App.ConditionalOrder;

internal static class TradeFileMaintenance
{
    public static bool QuarantineUnreadableFile(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }

            var unreadablePath = path + ".unreadable";
            // Any earlier ".unreadable" copy is removed first, because File.Move fails when the
            // target exists.
            File.Delete(unreadablePath);

            File.Move(path, unreadablePath);
            LogHelper.Trade.LogError("[TradeConfigFile] 配置无法解析，已改名留存：" + unreadablePath);
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError(ex.ToString());
            return false;
        }
    }

    public static void PurgeOldFiles(string dir, int keepDays = 90)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return;
            }

            // Uses a local-time cutoff: with the default 90, a file last written 91 days ago is
            // deleted. Only top-level files are checked, and one exception stops the remaining
            // deletions.
            var cutoff = DateTime.Now.AddDays(-keepDays);
            foreach (var file in Directory.GetFiles(dir))
            {
                var info = new FileInfo(file);
                if (info.LastWriteTime < cutoff)
                {
                    info.Delete();
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError(ex.ToString());
        }
    }
}
