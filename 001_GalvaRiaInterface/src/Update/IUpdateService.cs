/*
 * Covers the update steps from the local version and strategy parsing, through check and download,
 * to the pending install and its result. Check and download run asynchronously and accept a
 * CancellationToken. Download reports UpdateDownloadProgress through an optional IProgress and
 * returns a string result. GetPendingInstall may return null.
 */
using GalvaRia.Interface.Update;
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Update;

public interface IUpdateService
{
    bool IsSupported { get; }

    string GetLocalVersion();

    UpdatePackageStrategy ParseStrategy(string rawStrategy);

    Task<ResultInfo<UpdatePackageInfo>> CheckForUpdateAsync(UpdateTriggerType trigger, CancellationToken cancellationToken = default);

    Task<ResultInfo<string>> DownloadPackageAsync(
        UpdatePackageInfo packageInfo,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    UpdatePendingInstall? GetPendingInstall();

    ResultInfo SetPendingInstallOnExit(bool installOnExit);

    void DiscardPendingInstall();

    void ReportPendingInstallResult();

    UpdateInstallResult? ConsumePendingInstallResult();

    /// <summary>
    /// The address the last package download used, for telemetry; null when none is known.
    /// </summary>
    string? PackageDownloadUriForTelemetry => null;
}
