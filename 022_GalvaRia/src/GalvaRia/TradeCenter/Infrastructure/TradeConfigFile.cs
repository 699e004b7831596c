/*
 * Keeps trade configuration files recoverable and bounded. An unparsable file is renamed aside
 * with a .unreadable suffix, and files older than a retention window are deleted. Both methods log
 * and swallow every exception.
 */
using GalvaRia.Logging;

namespace GalvaRia.TradeCenter.Infrastructure
{
    /// <summary>
    /// 交易配置文件的安全处理：损坏隔离、过期清理。
    /// </summary>
    internal static class TradeConfigFile
    {
        /// <summary>
        /// 配置无法解析时，改名为 .unreadable 留存，避免坏掉的那一版直接丢失。
        /// </summary>
        public static bool QuarantineUnreadable(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    return false;
                }
                var backupPath = filePath + ".unreadable";
                // An earlier quarantined copy is removed first because File.Move fails when the
                // target already exists. File.Delete does nothing when that file is missing, so
                // only the newest bad version is kept.
                File.Delete(backupPath);
                File.Move(filePath, backupPath);
                LogHelper.Trade.LogError("[TradeConfigFile] 配置无法解析，已改名留存：" + backupPath);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// 清理目录中超过保留天数的历史文件。
        /// </summary>
        public static void ClearHistoryFiles(string directory, int retentionDays = 90)
        {
            try
            {
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                {
                    return;
                }
                var cutoff = DateTime.Now.AddDays(-retentionDays);
                // Only files directly in the directory are checked, not those in subdirectories.
                // An exception on one file ends the loop, and the remaining files stay.
                foreach (var file in Directory.GetFiles(directory))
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
}
