/*
 * Defines update triggers, package strategies and the service contract. The service reads the
 * local version, parses a strategy from raw text, checks for and downloads packages with optional
 * progress and cancellation, and reports and consumes a pending install result.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Update;

public enum UpdateTriggerType
{
    Manual,
    Auto,
}

public enum UpdatePackageStrategy
{
    Normal,
    Silent,
    Force,
    Violent,
}

public interface IUpdateService
{
    bool IsSupported { get; }

    string GetLocalVersion();

    /// <summary>
    /// The raw strategy text may be null and is mapped onto one of the four strategies.
    /// </summary>
    UpdatePackageStrategy ParseStrategy(string? rawStrategy);

    Task<ResultInfo<UpdatePackageInfo>> CheckForUpdateAsync(UpdateTriggerType trigger, CancellationToken cancellationToken = default);

    Task<ResultInfo<string>> DownloadPackageAsync(
        UpdatePackageInfo packageInfo,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    void ReportPendingInstallResult();

    UpdateInstallResult ConsumePendingInstallResult();
}
