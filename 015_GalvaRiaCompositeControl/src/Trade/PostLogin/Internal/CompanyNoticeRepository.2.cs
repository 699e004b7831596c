/*
 * Reads and writes the per-user XML record of shown company notices, kept as
 * broker-trade-notice.xml in that user's notification-center directory. File errors are logged
 * rather than thrown.
 */
using System;
using System.IO;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

internal static class CompanyNoticeRepository
{
    private const string CompanyNoticeFileName = "broker-trade-notice.xml";

    public static BrokerTradeNoticeInfo Load(string userAccount)
    {
        string path = GetFilePath(userAccount);
        // A missing file yields an empty record, so every served notice counts as new.
        if(!File.Exists(path))
        {
            return new BrokerTradeNoticeInfo();
        }

        try
        {
            return XmlFileHelper.DeserializeFromFile<BrokerTradeNoticeInfo>(path);
        }
        catch(Exception ex)
        {
            // A file that fails to deserialize is logged and treated as empty, and the next Save
            // writes over it.
            LogHelper.Trade.LogError($"CompanyNoticeRepository.Load failed: {ex}");
        }

        return new BrokerTradeNoticeInfo();
    }

    public static void Save(string userAccount, BrokerTradeNoticeInfo info)
    {
        // A null record is ignored, so nothing is written.
        if(info is null)
        {
            return;
        }

        string path = GetFilePath(userAccount);
        try
        {
            XmlFileHelper.SerializeToFile(path, info, true);
        }
        catch(Exception ex)
        {
            LogHelper.Trade.LogError($"CompanyNoticeRepository.Save failed: {ex}");
        }
    }

    private static string GetFilePath(string userAccount)
    {
        // Blank or whitespace accounts all map to one shared "anonymous" directory.
        string notificationCenterDirPath = AppPaths.GetNotificationCenterDir(string.IsNullOrWhiteSpace(userAccount) ? "anonymous" : userAccount);
        return Path.Combine(notificationCenterDirPath, CompanyNoticeFileName);
    }
}
