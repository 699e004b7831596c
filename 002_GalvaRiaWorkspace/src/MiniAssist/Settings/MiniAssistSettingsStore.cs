/*
 * Loads and saves MiniAssist settings as one JSON file per account, always passing them through
 * MiniAssistSettingsDefaults.Normalize. The path comes from an account key resolved from the
 * current user, then from the authentication service, then from an anonymous fallback. Both Load
 * and Save log and swallow every exception, so callers never see a failure.
 */
using System;
using System.IO;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Auth;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.Workspace.MiniAssist.Settings;

public sealed class MiniAssistSettingsStore
{
    private const string AnonymousAccountKey = "_anonymous";

    public MiniAssistSettings Load()
    {
        try
        {
            // The out flag feeds Normalize; when it is false, Enabled and ActiveSegment are reset
            // no matter what was read.
            var settings = JsonHelper.ReadJsonFileData<MiniAssistSettings>(GetSettingsPath(), out var hasValidFile);
            return MiniAssistSettingsDefaults.Normalize(settings ?? new MiniAssistSettings(), hasValidFile);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"MiniAssistSettingsStore.Load failed: {ex}");
            return MiniAssistSettingsDefaults.Normalize(new MiniAssistSettings(), false);
        }
    }

    public void Save(MiniAssistSettings settings)
    {
        try
        {
            // Passing true keeps a defined segment, but the caller's object is mutated before it
            // is written.
            JsonHelper.SaveJsonFile(MiniAssistSettingsDefaults.Normalize(settings, true), GetSettingsPath());
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"MiniAssistSettingsStore.Save failed: {ex}");
        }
    }

    public string GetSettingsPath()
    {
        return AppPaths.GetMiniAssistSettingsPath(ResolveAccountKey());
    }

    /// <summary>
    /// The first non-blank value wins, in this order: CurrentUser.Account, CurrentUser.UserName,
    /// then the auth service's Account and UserName; a missing service falls through to the
    /// anonymous key via ?.
    /// </summary>
    private static string ResolveAccountKey()
    {
        var account = CurrentUser.Account;
        if (!string.IsNullOrWhiteSpace(account))
        {
            return NormalizeAccountKey(account);
        }

        if (!string.IsNullOrWhiteSpace(CurrentUser.UserName))
        {
            return NormalizeAccountKey(CurrentUser.UserName);
        }

        var auth = ServiceLocator.TryGetService<IAuthenticationService>();
        if (!string.IsNullOrWhiteSpace(auth?.Account))
        {
            return NormalizeAccountKey(auth.Account);
        }

        if (!string.IsNullOrWhiteSpace(auth?.UserName))
        {
            return NormalizeAccountKey(auth.UserName);
        }

        return AnonymousAccountKey;
    }

    /// <summary>
    /// Trims the value, then swaps each invalid file-name character for '-', e.g. "corp/user"
    /// becomes "corp-user", since '/' is invalid on every platform.
    /// </summary>
    private static string NormalizeAccountKey(string value)
    {
        var normalized = value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            normalized = normalized.Replace(invalid, '-');
        }

        return string.IsNullOrWhiteSpace(normalized)
            ? AnonymousAccountKey
            : normalized;
    }
}
