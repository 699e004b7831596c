namespace GalvaRia.Logging
{
    /// <summary>
    /// APMUpdate sends these names (nameof) as the business field, so only the names matter.
    /// </summary>
    internal enum UpdateEvent
    {
        UpdateCheck,
        UpdatePrompt,
        UpdateDownload,
        UpdateInstall
    }

    /// <summary>
    /// APMUpdate sends these names (nameof) as the sub-name field, so only the names matter.
    /// </summary>
    internal enum UpdateStep
    {
        CheckHasUpdate,
        CheckNoUpdate,
        CheckFailed,
        PromptShown,
        UserChoice,
        DownloadSuccess,
        DownloadFailed,
        InstallerLaunch,
        InstallResultSuccess,
        InstallResultFailed,
        DownloadStart,
        DownloadSource,
        DownloadFail,
        VerifyResult
    }
}
