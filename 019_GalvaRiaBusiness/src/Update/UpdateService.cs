/*
 * Checks a remote endpoint for a newer app package, downloads it with disk-space and MD5 checks,
 * and tracks install state through two JSON files in the update downloads folder.
 * CheckForUpdateAsync compares the remote package version with the running assembly version and
 * returns the package info. DownloadPackageAsync tries each address in turn, writes and verifies
 * the file, and records a pending-install entry. SetPendingInstallOnExit and DiscardPendingInstall
 * rewrite or delete that entry, and ConsumePendingInstallResult reads, reports and deletes an
 * install result file.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Interface.Update;
using GalvaRia.Util;

namespace GalvaRia.Business.Update;

public sealed class UpdateService : IUpdateService
{
    /// <summary>
    /// Sent as the app code in the update check URL and stored as ProductCode in the
    /// pending-install record.
    /// </summary>
    private const string AppCode = "qht-mac";
    private const string SystemBit = "64";
    /// <summary>
    /// Passed as the timeout for the check request only; package downloads use their own client
    /// with a ten-minute timeout.
    /// </summary>
    private const int CheckTimeoutMs = 8000;
    /// <summary>
    /// 写文件时额外保留的空间，避免 IO 进行一半时空间和可用空间继续波动，
    /// 把 dmg 写到只剩数据块装配需要量后由于文件占用原空间无法落盘。
    /// </summary>
    private const long DownloadDiskSafetyBufferBytes = 100L * 1024 * 1024;
    private readonly IAuthenticationService _authenticationService;
    private readonly IUpdatePolicy _updatePolicy;

    /// <summary>
    /// Both dependencies are required, and a null argument throws ArgumentNullException.
    /// </summary>
    public UpdateService(IAuthenticationService authenticationService, IUpdatePolicy updatePolicy)
    {
        _authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
        _updatePolicy = updatePolicy ?? throw new ArgumentNullException(nameof(updatePolicy));
    }

    /// <summary>
    /// CheckForUpdateAsync and DownloadPackageAsync return status -1 with the policy's message when
    /// this is false; the pending-install methods do not check it.
    /// </summary>
    public bool IsSupported => _updatePolicy.SupportsSelfUpdate;

    public string GetLocalVersion()
    {
        return Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
               ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
               ?? "0.0.0.0";
    }

    public UpdatePackageStrategy ParseStrategy(string? rawStrategy)
    {
        // The text is trimmed and lower-cased before matching, so " Force " gives Force, while
        // null, empty or unknown text gives Normal.
        var normalized = rawStrategy?.Trim().ToLowerInvariant();
        return normalized switch
        {
            "silent" => UpdatePackageStrategy.Silent,
            "force" => UpdatePackageStrategy.Force,
            "violent" => UpdatePackageStrategy.Violent,
            _ => UpdatePackageStrategy.Normal
        };
    }

    /// <summary>
    /// Status codes: -1 when unsupported, -2 for an empty or non-zero response, 1 when there is no
    /// newer version, 0 when an update is found (with the package info), and -3 on any exception.
    /// </summary>
    public async Task<ResultInfo<Model.Models.UpdatePackageInfo?>> CheckForUpdateAsync(
        UpdateTriggerType trigger,
        CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
        {
            return new ResultInfo<Model.Models.UpdatePackageInfo?>(-1, _updatePolicy.UnsupportedMessage);
        }

        try
        {
            var localVersion = GetLocalVersion();
            var triggerType = trigger == UpdateTriggerType.Manual ? "manual" : "auto";
            // The endpoint template receives, in order, the local version, the app code, "manual"
            // or "auto", and the system bit value.
            var url = string.Format(
                HttpEndpoints.Resolve(UrlType.UrlAutoRenewal),
                localVersion,
                AppCode,
                triggerType,
                SystemBit);

            var userId = GetCurrentUserId();
            var userCookie = BuildUpdateUserCookie(userId);

            // Only whether a user id exists is logged, not the id itself.
            LogHelper.Quote.LogInfo("UpdateService.Check platform=osx local_version=" + localVersion +
                                 " app_code=" + AppCode +
                                 " trigger=" + triggerType +
                                 " has_userid=" + (!string.IsNullOrEmpty(userId)));

            var response = await HttpHelper.GetStringAsync(
                url,
                contentType: "application/x-www-form-urlencoded",
                timeout: CheckTimeoutMs,
                cookie: userCookie);
            var payload = JsonHelper.DeserializeObjectByString<UpdatePackageResponse>(response);

            // A response that fails to deserialize or carries a non-zero status_code counts as a
            // failed check with status -2.
            if (payload == null || payload.status_code != 0)
            {
                LogHelper.Quote.LogWarn("UpdateService.Check failed. status=" + payload?.status_code + " msg=" + (payload?.status_msg ?? string.Empty));
                APMUpdate.CheckFailed(-2, triggerType, payload?.status_msg ?? "响应为空");
                return new ResultInfo<Model.Models.UpdatePackageInfo?>(-2, "升级查询失败：" + (payload?.status_msg ?? "响应为空"));
            }

            var packageInfo = payload.data;
            // An empty data block or a blank package version is treated as no update, giving
            // status 1.
            if (packageInfo == null || string.IsNullOrWhiteSpace(packageInfo.package_version))
            {
                APMUpdate.CheckNoUpdate(localVersion, triggerType);
                return new ResultInfo<Model.Models.UpdatePackageInfo?>(1, "已是最新版本");
            }

            // An update is reported only when the remote version is strictly greater, and
            // unparsable versions also report already-latest.
            if (!IsRemoteNewer(packageInfo.package_version, localVersion))
            {
                LogHelper.Quote.LogInfo("UpdateService.Check no newer version. remote=" + packageInfo.package_version + " local=" + localVersion);
                APMUpdate.CheckNoUpdate(localVersion, triggerType);
                return new ResultInfo<Model.Models.UpdatePackageInfo?>(1, "已是最新版本");
            }

            LogHelper.Quote.LogInfo("UpdateService.Check found update. remote=" + packageInfo.package_version + " strategy=" + packageInfo.package_strategy);
            APMUpdate.CheckHasUpdate(
                from: localVersion,
                to: packageInfo.package_version,
                strategy: packageInfo.package_strategy ?? string.Empty,
                pkgType: packageInfo.package_type ?? string.Empty,
                trigger: triggerType);
            return new ResultInfo<Model.Models.UpdatePackageInfo?>(0, "ok", packageInfo);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"UpdateService.Check exception: {ex}");
            APMUpdate.CheckFailed(
                -3,
                trigger == UpdateTriggerType.Manual ? "manual" : "auto",
                ex.Message);
            return new ResultInfo<Model.Models.UpdatePackageInfo?>(-3, "升级查询异常：" + ex.Message);
        }
    }

    /// <summary>
    /// Status codes: -1 when unsupported, -2 when there are no addresses or the file name escapes
    /// the downloads folder, 0 with the saved file path on success, and -3 when every address
    /// fails.
    /// </summary>
    public async Task<ResultInfo<string?>> DownloadPackageAsync(
        Model.Models.UpdatePackageInfo packageInfo,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
        {
            return new ResultInfo<string?>(-1, _updatePolicy.UnsupportedMessage);
        }

        var fileInfo = packageInfo.file_info;
        if (fileInfo?.file_address == null || fileInfo.file_address.Count == 0)
        {
            return new ResultInfo<string?>(-2, "升级包缺少下载地址");
        }

        // Without a file name, the package version plus ".dmg" is used, for example "2.1.0.5.dmg".
        var fileName = string.IsNullOrWhiteSpace(fileInfo.file_name)
            ? packageInfo.package_version + ".dmg"
            : fileInfo.file_name;
        var targetPath = Path.Combine(AppPaths.UpdateDownloadsDir, fileName);
        // Rejects names such as "../x.dmg" or an absolute path, which Path.Combine would place
        // outside the downloads folder.
        if (!IsPathInsideDirectory(targetPath, AppPaths.UpdateDownloadsDir))
        {
            LogHelper.Quote.LogWarn("UpdateService.Download invalid file name. name=" + fileName);
            return new ResultInfo<string?>(-2, "升级包文件名无效");
        }
        var toVersion = packageInfo.package_version ?? string.Empty;
        Exception? lastException = null;

        var downloadWatch = Stopwatch.StartNew();
        // Every address writes to the same target path, so a later attempt overwrites the file
        // left by a failed or mismatching one; blank addresses are skipped.
        foreach (var address in fileInfo.file_address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                continue;
            }

            try
            {
                await DownloadToFileAsync(address, targetPath, progress, cancellationToken);
                // Verification runs only when a checksum is supplied, and a mismatch moves on to
                // the next address with the mismatch kept as the last error.
                if (!string.IsNullOrWhiteSpace(fileInfo.checksum)
                    && !await VerifyMd5Async(targetPath, fileInfo.checksum, cancellationToken))
                {
                    LogHelper.Quote.LogWarn("UpdateService.Download checksum mismatch. address=" + address);
                    lastException = new InvalidOperationException("MD5 校验不一致");
                    continue;
                }

                LogHelper.Quote.LogInfo("UpdateService.Download ok. path=" + targetPath + " address=" + address);
                try
                {
                    // A new record with a fresh operation id replaces any earlier one, and
                    // InstallOnExit and IsPreparedApplication are not set here.
                    SavePendingInstall(new UpdatePendingInstall
                    {
                        ProductCode = AppCode,
                        Version = toVersion,
                        ArtifactPath = targetPath,
                        Checksum = fileInfo.checksum ?? string.Empty,
                        ChecksumAlgorithm = "MD5",
                        OperationId = Guid.NewGuid().ToString("N"),
                        Package = packageInfo
                    });
                }
                catch (Exception ex)
                {
                    // Failing to record the pending install is logged, but the download still
                    // returns status 0.
                    LogHelper.Quote.LogWarn("UpdateService.Download pending install not recorded: " + ex.Message);
                }
                var downloadSize = TryGetFileSize(targetPath);
                APMUpdate.DownloadSuccess(toVersion, downloadWatch.ElapsedMilliseconds, downloadSize);
                return new ResultInfo<string?>(0, "ok", targetPath);
            }
            catch (Exception ex)
            {
                // Disk-space errors are replaced by one common message. Other errors, cancellation
                // included, are kept as they are, and the loop tries the next address.
                lastException = NormalizeDownloadException(ex);
                LogHelper.Quote.LogWarn("UpdateService.Download failed, try next. address=" + address + " err=" + lastException.Message);
            }
        }

        // After cancellation the failure is still returned with status -3, but it is not reported
        // to telemetry.
        if (!cancellationToken.IsCancellationRequested)
        {
            APMUpdate.DownloadFailed(-3, toVersion, lastException?.Message ?? "无可用下载源");
        }
        return new ResultInfo<string?>(-3, "升级包下载失败：" + (lastException?.Message ?? "无可用下载源"));
    }

    /// <summary>
    /// The last package downloaded and verified, kept in the update downloads folder until it is
    /// installed or discarded; null when there is none or it cannot be read.
    /// </summary>
    public UpdatePendingInstall? GetPendingInstall()
    {
        return JsonHelper.TryReadJsonFileData<UpdatePendingInstall>(PendingInstallPath, out var install) ? install : null;
    }

    /// <summary>
    /// Returns status -1 when no readable record exists, -2 when rewriting the record fails, and 0
    /// otherwise.
    /// </summary>
    public ResultInfo SetPendingInstallOnExit(bool installOnExit)
    {
        var install = GetPendingInstall();
        if (install is null)
        {
            return new ResultInfo(-1, "没有待安装的升级包");
        }

        try
        {
            // Every field is copied by hand into a new record, so a property added to
            // UpdatePendingInstall must also be copied here or this rewrite loses it.
            SavePendingInstall(new UpdatePendingInstall
            {
                ProductCode = install.ProductCode,
                Version = install.Version,
                ArtifactPath = install.ArtifactPath,
                Checksum = install.Checksum,
                ChecksumAlgorithm = install.ChecksumAlgorithm,
                OperationId = install.OperationId,
                Package = install.Package,
                IsPreparedApplication = install.IsPreparedApplication,
                InstallOnExit = installOnExit
            });
            return new ResultInfo(0, "ok");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("UpdateService.SetPendingInstallOnExit failed: " + ex.Message);
            return new ResultInfo(-2, "记录退出时安装失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Deletes only the JSON record and leaves the downloaded package file in place. File.Delete
    /// does not throw for a missing file, so discarding twice is harmless; other errors are logged.
    /// </summary>
    public void DiscardPendingInstall()
    {
        try
        {
            File.Delete(PendingInstallPath);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("UpdateService.DiscardPendingInstall failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Shared by GetPendingInstall, SavePendingInstall and DiscardPendingInstall.
    /// </summary>
    private static string PendingInstallPath => Path.Combine(AppPaths.UpdateDownloadsDir, "pending-install.json");

    private static void SavePendingInstall(UpdatePendingInstall install)
    {
        JsonHelper.SaveJsonFile(install, PendingInstallPath);
    }

    /// <summary>
    /// Behaves like ConsumePendingInstallResult with the result dropped: telemetry is still sent
    /// and the result file is still deleted.
    /// </summary>
    public void ReportPendingInstallResult()
    {
        ConsumePendingInstallResult();
    }

    /// <summary>
    /// Returns null when no result file exists, when the file deserializes to nothing, or when any
    /// step throws; in the last case the file may be left in place.
    /// </summary>
    public UpdateInstallResult? ConsumePendingInstallResult()
    {
        try
        {
            var resultPath = Path.Combine(AppPaths.UpdateDownloadsDir, "update-result.json");
            if (!File.Exists(resultPath))
            {
                return null;
            }

            var json = File.ReadAllText(resultPath);
            var data = JsonHelper.DeserializeObjectByString<InstallResultFile>(json);
            UpdateInstallResult? result = null;
            if (data != null)
            {
                result = new UpdateInstallResult
                {
                    Success = data.success,
                    Version = data.version,
                    Status = data.status,
                    Message = data.message,
                    Time = data.time,
                    FailedStep = data.failed_step,
                    StepElapsedMs = data.step_elapsed_ms,
                    TotalElapsedMs = data.total_elapsed_ms,
                    LogPath = data.log_path,
                    RecoveryUrl = data.recovery_url
                };
                // The from version is GetLocalVersion at the time of reading, not a value stored
                // in the file.
                APMUpdate.InstallResult(
                    success: data.success,
                    from: GetLocalVersion(),
                    to: data.version ?? string.Empty,
                    message: data.message ?? string.Empty,
                    status: data.status ?? string.Empty,
                    failedStep: data.failed_step ?? string.Empty,
                    stepElapsedMs: data.step_elapsed_ms ?? string.Empty,
                    totalElapsedMs: data.total_elapsed_ms ?? string.Empty,
                    resultTime: data.time ?? string.Empty,
                    recoveryUrlProvided: !string.IsNullOrWhiteSpace(data.recovery_url),
                    logPathProvided: !string.IsNullOrWhiteSpace(data.log_path));
                LogHelper.Quote.LogInfo($"UpdateService.ConsumePendingInstallResult success={data.success} status={data.status} failedStep={data.failed_step} version={data.version} msg={data.message} logPath={data.log_path}");
            }

            // The file is deleted after reading, so each result is reported once; a file that
            // deserializes to null is deleted as well.
            File.Delete(resultPath);
            return result;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("UpdateService.ConsumePendingInstallResult failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Property names match the result file's snake_case JSON keys, and elapsed times are kept as
    /// strings and passed on unchanged.
    /// </summary>
    private sealed class InstallResultFile
    {
        public bool success { get; set; }
        public string? version { get; set; }
        public string? status { get; set; }
        public string? message { get; set; }
        public string? time { get; set; }
        public string? failed_step { get; set; }
        public string? step_elapsed_ms { get; set; }
        public string? total_elapsed_ms { get; set; }
        public string? log_path { get; set; }
        public string? recovery_url { get; set; }
    }

    private string GetCurrentUserId()
    {
        // The id is trimmed, and null becomes an empty string, which BuildUpdateUserCookie turns
        // into no cookie.
        return _authenticationService.UserId?.Trim() ?? string.Empty;
    }

    private static string? BuildUpdateUserCookie(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return null;
        }

        return "userid=" + userId;
    }

    /// <summary>
    /// Compares with System.Version, so the parts are numeric: "1.2.10" beats "1.2.9". If either
    /// string fails to parse, the result is false.
    /// </summary>
    private static bool IsRemoteNewer(string remoteVersion, string localVersion)
    {
        if (!Version.TryParse(remoteVersion, out var remote) || remote == null)
        {
            return false;
        }
        if (!Version.TryParse(localVersion, out var local) || local == null)
        {
            return false;
        }
        return remote > local;
    }

    /// <summary>
    /// Streams the response into targetPath, truncating any existing file, and reports progress and
    /// speed about every 400 ms plus once at the end.
    /// </summary>
    private static async Task DownloadToFileAsync(
        string address,
        string targetPath,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var client = HttpCaptureDiagnostics.CreateClient("升级包下载", TimeSpan.FromMinutes(10));
        // ResponseHeadersRead returns once the headers arrive, so Content-Length can be checked
        // for disk space before the body is read.
        using var response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A non-success HTTP status throws, and the caller treats that as a failed address.
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength;
        // The disk check runs only when the length is known and positive; otherwise the download
        // goes ahead without it.
        if (total.HasValue && total.Value > 0)
        {
            EnsureEnoughDiskSpaceForDownload(targetPath, total.Value);
        }
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var destination = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[81920];
        long readTotal = 0;
        // 速度测量：维持一个“最近窗口”的采样点，每 ~400ms 与上次采样点比较并折算为 bytes/s。
        // 这样既反映瞬时速率（用户能感知快慢），又不会因单次抖动而闪烁。
        var stopwatch = Stopwatch.StartNew();
        long windowStartMs = 0;
        long windowStartBytes = 0;
        long lastReportedSpeed = 0;

        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            readTotal += read;

            var now = stopwatch.ElapsedMilliseconds;
            // 窗口至少 400ms 才刷新一次速度，避免小文件下 1s 一个点的“走苍灰阶梯”。
            if (now - windowStartMs >= 400)
            {
                var deltaBytes = readTotal - windowStartBytes;
                // Example: 2,000,000 bytes over a 500 ms window gives 2,000,000 × 1000 / 500 =
                // 4,000,000 bytes/s, and Math.Max guards against a zero-length window.
                lastReportedSpeed = (long)(deltaBytes * 1000.0 / Math.Max(1, now - windowStartMs));
                windowStartMs = now;
                windowStartBytes = readTotal;
                // A fraction from 0 to 1 of the known length, which stays 0 throughout when the
                // length is unknown.
                var pct = total.HasValue && total.Value > 0 ? (double)readTotal / total.Value : 0.0;
                progress?.Report(new UpdateDownloadProgress(pct, lastReportedSpeed));
            }
        }

        // Always ends at 1.0, and a download shorter than one window reports only this final
        // value, with speed 0.
        progress?.Report(new UpdateDownloadProgress(1.0, lastReportedSpeed));
    }

    /// <summary>
    /// Returns true only for a path strictly below the directory. The trailing separator stops
    /// "/a/dl2/x" from matching "/a/dl", and the length test rejects the directory itself. The
    /// comparison is ordinal, so case must match.
    /// </summary>
    private static bool IsPathInsideDirectory(string path, string directory)
    {
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
        if (!Path.EndsInDirectorySeparator(baseDir))
        {
            baseDir += Path.DirectorySeparatorChar;
        }

        var fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(baseDir, StringComparison.Ordinal)
               && fullPath.Length > baseDir.Length;
    }

    /// <summary>
    /// Returns 0 when the size cannot be read, including when the file does not exist.
    /// </summary>
    private static long TryGetFileSize(string filePath)
    {
        try
        {
            return new FileInfo(filePath).Length;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Example: 500 MB free, a 50 MB existing file and a 480 MB package give 550 MB available
    /// against 580 MB needed (the package plus the 100 MB buffer), so 30 MB is missing and the
    /// result is false. The existing file counts as free space because FileMode.Create truncates
    /// it, and a zero or negative size always passes.
    /// </summary>
    internal static bool HasEnoughDiskSpaceForDownload(
        long availableBytes,
        long existingFileBytes,
        long requiredPackageBytes,
        out long missingBytes)
    {
        if (requiredPackageBytes <= 0)
        {
            missingBytes = 0;
            return true;
        }

        var reclaimableBytes = Math.Max(0L, existingFileBytes);
        var currentAvailableBytes = SaturatingAdd(Math.Max(0L, availableBytes), reclaimableBytes);
        var requiredAvailableBytes = SaturatingAdd(requiredPackageBytes, DownloadDiskSafetyBufferBytes);
        // Negative differences are clamped to zero, so missingBytes is never negative.
        missingBytes = Math.Max(0L, requiredAvailableBytes - currentAvailableBytes);
        return missingBytes == 0;
    }

    private static void EnsureEnoughDiskSpaceForDownload(string targetPath, long requiredPackageBytes)
    {
        var fullPath = Path.GetFullPath(targetPath);
        var driveRoot = Path.GetPathRoot(fullPath);
        // With no root there is no drive to query, so the check is skipped rather than failing.
        if (string.IsNullOrWhiteSpace(driveRoot))
        {
            return;
        }

        var availableBytes = new DriveInfo(driveRoot).AvailableFreeSpace;
        var existingFileBytes = TryGetFileSize(fullPath);
        if (!HasEnoughDiskSpaceForDownload(
                availableBytes,
                existingFileBytes,
                requiredPackageBytes,
                out var missingBytes))
        {
            // The message contains the same disk-space phrase that IsDiskSpaceException looks for,
            // so the caller replaces it with the generic disk-space error and these size details
            // are not returned.
            throw new IOException($"磁盘空间不足，升级包大小 {FormatFileSize(requiredPackageBytes)}，当前可用 {FormatFileSize(availableBytes)}，还需 {FormatFileSize(missingBytes)}");
        }
    }

    /// <summary>
    /// Caps the sum at long.MaxValue instead of wrapping around, and both callers pass a
    /// non-negative right operand.
    /// </summary>
    private static long SaturatingAdd(long left, long right)
    {
        if (left >= long.MaxValue - right)
        {
            return long.MaxValue;
        }

        return left + right;
    }

    /// <summary>
    /// Formats binary megabytes with one decimal, so 1,572,864 bytes gives "1.5MB" and negative
    /// values print as "0.0MB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        var mb = Math.Max(0L, bytes) / 1024.0 / 1024.0;
        return $"{mb:0.0}MB";
    }

    private static Exception NormalizeDownloadException(Exception ex)
    {
        if (IsDiskSpaceException(ex))
        {
            return new IOException("磁盘空间不足，无法完成升级包下载", ex);
        }

        return ex;
    }

    /// <summary>
    /// Matches only an IOException whose message contains the local disk-space phrase, "No space
    /// left" or "disk full", with the last two compared case-insensitively.
    /// </summary>
    private static bool IsDiskSpaceException(Exception ex)
    {
        var message = ex.Message;
        return ex is IOException &&
               (message.Contains("磁盘空间不足", StringComparison.Ordinal) ||
                message.Contains("No space left", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("disk full", StringComparison.OrdinalIgnoreCase));
    }

    private static async Task<bool> VerifyMd5Async(string filePath, string expectedChecksum, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hashBytes = await MD5.HashDataAsync(stream, cancellationToken);
        var actual = Convert.ToHexString(hashBytes);
        // Convert.ToHexString yields upper-case hex, so the comparison ignores case and trims the
        // expected value.
        return string.Equals(actual, expectedChecksum.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
