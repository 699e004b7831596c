/*
 * Loads and saves the per-user record of shown company notices as an XML file in that user's
 * notification-center directory. Load returns an empty record when the file is missing or cannot
 * be deserialized. Save logs failures instead of throwing them.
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
        string filePath = GetFilePath(userAccount);
        if (!File.Exists(filePath))
        {
            return new BrokerTradeNoticeInfo();
        }

        try
        {
            return XmlFileHelper.DeserializeFromFile<BrokerTradeNoticeInfo>(filePath);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"CompanyNoticeRepository.Load failed: {ex}");
        }

        return new BrokerTradeNoticeInfo();
    }

    public static void Save(string userAccount, BrokerTradeNoticeInfo info)
    {
        // A null record is ignored, which leaves any existing file untouched.
        if (info == null)
        {
            return;
        }

        string filePath = GetFilePath(userAccount);
        try
        {
            XmlFileHelper.SerializeToFile(filePath, info);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"CompanyNoticeRepository.Save failed: {ex}");
        }
    }

    private static string GetFilePath(string userAccount)
    {
        // A blank account maps to the "anonymous" folder, so all sessions without an account share
        // one file.
        string root = AppPaths.GetNotificationCenterDir(string.IsNullOrWhiteSpace(userAccount) ? "anonymous" : userAccount);
        return Path.Combine(root, CompanyNoticeFileName);
    }
}
