/*
 * Reads and writes the single login notice state file at the path from
 * AppPaths.GetLoginNoticeStatePath. A missing or unreadable file gives a fresh NoticeInfo, and a
 * null Save is ignored. File errors are logged rather than thrown, so callers never see an
 * exception from here.
 */
using System;
using System.IO;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

internal static class NoticeRepository
{
    private const string NoticeFileName = "login-notice-state.xml";

    public static NoticeInfo Load()
    {
        string path = GetFilePath();
        if(!File.Exists(path))
        {
            return new NoticeInfo();
        }

        try
        {
            return XmlFileHelper.DeserializeFromFile<NoticeInfo>(path);
        }
        catch(Exception ex)
        {
            LogHelper.Trade.LogError($"NoticeRepository.Load failed: {ex}");
        }

        return new NoticeInfo();
    }

    public static void Save(NoticeInfo info)
    {
        if(info is null)
        {
            return;
        }

        string path = GetFilePath();
        try
        {
            XmlFileHelper.SerializeToFile(path, info, true);
        }
        catch(Exception ex)
        {
            LogHelper.Trade.LogError($"NoticeRepository.Save failed: {ex}");
        }
    }

    private static string GetFilePath()
        => AppPaths.GetLoginNoticeStatePath();
}
