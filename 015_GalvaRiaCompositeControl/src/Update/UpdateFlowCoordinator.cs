using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Update
{
    /// <summary>
    /// 升级流程调度中枢。<br />
    /// - 启动后台检查 / 升级中心手动检查共用同一检查任务，避免重复请求。<br />
    /// - 按触发方式、<see cref="UpdatePackageStrategy"/> 与用户偏好分派为：模态弹窗 / 静默下载 / 可用通知 三种交互。<br />
    /// - 下载在通知条上以进度与「取消」表达。
    /// </summary>
    public sealed class UpdateFlowCoordinator : IUpdateFlowCoordinator
    {
        private const string SkipStateFileName = "skip-version.json";

        private static readonly TimeSpan TradingQuietDayStart = new(9, 0, 0);
        private static readonly TimeSpan TradingQuietDayEnd = new(15, 30, 0);
        private static readonly TimeSpan TradingQuietNightStart = new(20, 30, 0);
        private static readonly TimeSpan TradingQuietNightEnd = new(2, 30, 0);

        private readonly IUpdateService _updateService;
        private readonly IUpdateInstaller _installer;
        private readonly IUpdatePolicy? _updatePolicy;
        private readonly bool _showInWindowNotifications;
        private readonly UpdateNotificationBranding? _notificationBranding;
        private readonly Func<Window?> _ownerProvider;
        private readonly Func<DateTime> _nowProvider;
        private readonly Lock _stateGate = new();
        private readonly CancellationTokenSource _lifetime = new();
        private readonly CancellationToken _lifetimeToken;

        private UpdateFlowSnapshot _snapshot = new(UpdateFlowState.Idle);
        private Task<ResultInfo<UpdatePackageInfo>>? _availabilityTask;
        private UpdatePackageInfo? _availableInfo;
        private bool _isRunning;
        private bool _disposed;
        private bool _exitHooked;
        private bool _installerLaunched;
        private bool _installOnExit;
        private Task<ResultInfo>? _restartLaunchTask;
        private UpdateNotificationOverlay? _notification;
        private CancellationTokenSource? _downloadCts;
        private UpdatePackageInfo? _pendingInfo;
        private string? _pendingArtifactPath;
        private string? _pendingOperationId;
        private bool _hasAvailableUpdate;
        private string? _availableVersion;
        private int _availabilityCheckVersion;

        // null when the host has no classic desktop lifetime (设计器/测试).
        private IClassicDesktopStyleApplicationLifetime? _desktopLifetime;

        // Read under the same gate that SetState writes under.
        public UpdateFlowSnapshot Snapshot { get { lock (_stateGate) return _snapshot; } }
        public event EventHandler? StateChanged;

        private void SetState(UpdateFlowState state, string? version = null, string? message = null)
        {
            void Notify() { if (!_disposed) StateChanged?.Invoke(this, EventArgs.Empty); }
            lock (_stateGate)
            {
                if (_disposed)
                {
                    return;
                }

                var snapshot = new UpdateFlowSnapshot(state, version, message);
                if (_snapshot == snapshot)
                {
                    return;
                }

                _snapshot = snapshot;
            }

            if (Dispatcher.UIThread.CheckAccess())
            {
                Notify();
            }
            else
            {
                Dispatcher.UIThread.Post(Notify);
            }
        }

        public Task InstallPendingAsync()
        {
            return Dispatcher.UIThread.CheckAccess()
                ? RestartNowAsync()
                : Dispatcher.UIThread.InvokeAsync(RestartNowAsync);
        }

        public UpdateFlowCoordinator(IUpdateService updateService, IUpdateInstaller installer)
            : this(updateService, installer, null, () => DateTime.Now, ResolveOwner)
        {
        }

        public UpdateFlowCoordinator(
            IUpdateService updateService,
            IUpdateInstaller installer,
            IUpdatePolicy updatePolicy,
            bool showInWindowNotifications = true,
            UpdateNotificationBranding? notificationBranding = null)
            : this(updateService, installer, updatePolicy, () => DateTime.Now, ResolveOwner, showInWindowNotifications, notificationBranding)
        {
        }

        internal UpdateFlowCoordinator(IUpdateService updateService, IUpdateInstaller installer, Func<DateTime> nowProvider)
            : this(updateService, installer, null, nowProvider, ResolveOwner)
        {
        }

        internal UpdateFlowCoordinator(IUpdateService updateService, IUpdateInstaller installer, Func<DateTime> nowProvider, Func<Window?> ownerProvider)
            : this(updateService, installer, null, nowProvider, ownerProvider)
        {
        }

        private UpdateFlowCoordinator(
            IUpdateService updateService,
            IUpdateInstaller installer,
            IUpdatePolicy? updatePolicy,
            Func<DateTime> nowProvider,
            Func<Window?> ownerProvider,
            bool showInWindowNotifications = true,
            UpdateNotificationBranding? notificationBranding = null)
        {
            _updateService = updateService;
            _installer = installer;
            _updatePolicy = updatePolicy;
            _showInWindowNotifications = showInWindowNotifications;
            _notificationBranding = notificationBranding;
            _lifetimeToken = _lifetime.Token;
            _nowProvider = nowProvider;
            _ownerProvider = ownerProvider;
        }

        public bool IsSupported => _updateService.IsSupported;

        public bool HasAvailableUpdate { get { lock (_stateGate) return _hasAvailableUpdate; } }

        public string? AvailableVersion { get { lock (_stateGate) return _availableVersion; } }

        public event EventHandler? AvailabilityChanged;

        public Task<ResultInfo<UpdatePackageInfo>> CheckAvailabilityAsync(UpdateTriggerType trigger)
        {
            lock (_stateGate)
            {
                if (_disposed)
                {
                    return Task.FromResult(new ResultInfo<UpdatePackageInfo>(-1, "升级流程已结束", null));
                }

                if (_availabilityTask is { IsCompleted: false } activeTask)
                {
                    return activeTask;
                }

                if (_snapshot.State is UpdateFlowState.Downloading or UpdateFlowState.Ready or UpdateFlowState.Installing)
                {
                    var pending = _availableInfo;
                    return Task.FromResult(pending is null
                        ? new ResultInfo<UpdatePackageInfo>(1, "更新处理中", null)
                        : new ResultInfo<UpdatePackageInfo>(0, "更新处理中", pending));
                }

                return (_availabilityTask = CheckAvailabilityCoreAsync(trigger));
            }
        }

        private async Task<ResultInfo<UpdatePackageInfo>> CheckAvailabilityCoreAsync(UpdateTriggerType trigger)
        {
            var checkVersion = Interlocked.Increment(ref _availabilityCheckVersion);
            SetState(UpdateFlowState.Checking);

            var result = await _updateService.CheckForUpdateAsync(trigger, _lifetimeToken).ConfigureAwait(true);
            var info = result.Data;

            if (IsVersionSkipped(info?.package_version))
            {
                LogHelper.Quote.LogInfo(
                    $"UpdateFlowCoordinator hide skipped version {info?.package_version} for trigger={trigger}");
                result = new ResultInfo<UpdatePackageInfo>(1, "已跳过此版本", null);
                info = null;
            }

            if (checkVersion == Volatile.Read(ref _availabilityCheckVersion))
            {
                SetAvailability(info);
                SetState(
                    result.IsError
                        ? UpdateFlowState.Failed
                        : info is null ? UpdateFlowState.Idle : UpdateFlowState.Available,
                    info?.package_version,
                    result.IsError ? result.ErrorMsg : null);
            }

            return result;
        }

        public void CheckAndPromptInBackground(UpdateTriggerType trigger)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                _ = RunGuardedAsync(trigger);
                return;
            }

            Dispatcher.UIThread.Post(() => _ = RunGuardedAsync(trigger));
        }

        public Task CheckAndPromptAsync(UpdateTriggerType trigger)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                return RunGuardedAsync(trigger);
            }

            var tcs = new TaskCompletionSource();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await RunGuardedAsync(trigger).ConfigureAwait(true);
                    tcs.TrySetResult();
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            return tcs.Task;
        }

        private async Task RunGuardedAsync(UpdateTriggerType trigger)
        {
            if (_isRunning || _disposed)
            {
                return;
            }

            _isRunning = true;
            try
            {
                await RunAsync(trigger).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"UpdateFlowCoordinator run failed: {ex}");
                SetState(UpdateFlowState.Failed, AvailableVersion, ex.Message);
            }
            finally
            {
                _isRunning = false;
            }
        }

        private async Task RunAsync(UpdateTriggerType trigger)
        {
            var pendingResultPrompted = await TryShowPendingInstallResultAsync().ConfigureAwait(true);

            var check = await CheckAvailabilityAsync(trigger).ConfigureAwait(true);
            var info = check.Data;

            // 启动 / 后台触发不提示用户；升级中心触发才把结果（含「已是最新」）告知用户，避免误导。
            var showResult = !pendingResultPrompted && trigger == UpdateTriggerType.Manual;

            if (check.IsError)
            {
                LogHelper.Quote.LogWarn($"UpdateFlowCoordinator check failed. trigger={trigger} code={check.ErrorNo} msg={check.ErrorMsg}");
                if (showResult)
                {
                    await ShowInfoAsync("检查更新失败：" + (check.ErrorMsg ?? "网络异常，请稍后重试")).ConfigureAwait(true);
                }
                return;
            }

            if (info is null)
            {
                var noUpdateReason = string.IsNullOrWhiteSpace(check.ErrorMsg) ? "当前已是最新版本" : check.ErrorMsg;
                LogHelper.Quote.LogInfo($"UpdateFlowCoordinator no update. trigger={trigger} code={check.ErrorNo} reason={noUpdateReason}");
                if (showResult)
                {
                    await ShowInfoAsync(noUpdateReason).ConfigureAwait(true);
                }
                return;
            }

            if (info.file_info is null || string.IsNullOrEmpty(info.file_info.file_address?.FirstOrDefault()))
            {
                if (showResult)
                {
                    await ShowInfoAsync("更新已就绪：" + (info.package_version ?? string.Empty)).ConfigureAwait(true);
                }
                return;
            }

            var policy = _updatePolicy ?? new UpdatePolicy();
            var decision = policy.Evaluate(info, trigger);
            LogHelper.Quote.LogInfo(
                $"UpdateFlowCoordinator decision. trigger={trigger} strategy={decision.Strategy} required={decision.IsRequired} configured={decision.WasConfigured}");

            await DispatchAsync(trigger, info, decision.Strategy).ConfigureAwait(true);
        }

        private void SetAvailability(UpdatePackageInfo? info)
        {
            void Notify() { if (!_disposed) AvailabilityChanged?.Invoke(this, EventArgs.Empty); }
            lock (_stateGate)
            {
                _availableInfo = info;
                var hasUpdate = !string.IsNullOrWhiteSpace(info?.package_version);
                var version = hasUpdate ? info!.package_version : null;
                if (_hasAvailableUpdate == hasUpdate && _availableVersion == version)
                {
                    return;
                }

                _hasAvailableUpdate = hasUpdate;
                _availableVersion = version;
            }

            if (Dispatcher.UIThread.CheckAccess())
            {
                Notify();
            }
            else
            {
                Dispatcher.UIThread.Post(Notify);
            }
        }

        private async Task DispatchAsync(UpdateTriggerType trigger, UpdatePackageInfo info, UpdatePackageStrategy strategy)
        {
            var owner = _ownerProvider();
            if (owner is null)
            {
                LogHelper.Quote.LogWarn("UpdateFlowCoordinator: no owner window, skip.");
                return;
            }

            var isCoordinatedStrategy = strategy is UpdatePackageStrategy.Silent;
            if (trigger == UpdateTriggerType.Manual || isCoordinatedStrategy)
            {
                LogHelper.Quote.LogInfo($"UpdateFlowCoordinator dispatch=modal trigger={trigger} strategy={strategy} version={info.package_version}");
                APMUpdate.PromptShown(info.package_version ?? string.Empty, strategy.ToString(), "modal");
                await ShowModalAsync(owner, info, strategy).ConfigureAwait(true);
                return;
            }

            var preferences = UpdatePreferencesStore.Load();
            if (preferences.AutoBackgroundDownload)
            {
                LogHelper.Quote.LogInfo(
                    "UpdateFlowCoordinator dispatch=silent-download version=" + info.package_version);
                APMUpdate.PromptShown(info.package_version ?? string.Empty, strategy.ToString(), "silent");
                await StartDownloadAndStageAsync(owner, info).ConfigureAwait(true);
                return;
            }

            if (preferences.TradingHoursQuiet && IsWithinTradingQuietWindow(_nowProvider()))
            {
                LogHelper.Quote.LogInfo(
                    "UpdateFlowCoordinator suppress available notification in trading quiet window version="
                        + info.package_version);
                return;
            }

            LogHelper.Quote.LogInfo(
                "UpdateFlowCoordinator dispatch=available-notification version=" + info.package_version);
            APMUpdate.PromptShown(info.package_version ?? string.Empty, strategy.ToString(), "notification");
            await ShowAvailableNotificationAsync(owner, info, strategy).ConfigureAwait(true);
        }

        private async Task ShowAvailableNotificationAsync(Window owner, UpdatePackageInfo info, UpdatePackageStrategy strategy)
        {
            var notif = EnsureNotification(owner);
            if (notif is null)
            {
                return;
            }

            await notif.ShowAvailableAsync(
                info.package_version ?? string.Empty,
                () => SafeFireAndForget(async () =>
                {
                    await notif.DismissAsync("view").ConfigureAwait(true);
                    await ShowModalAsync(owner, info, strategy).ConfigureAwait(true);
                }),
                () => SafeFireAndForget(() => notif.DismissAsync("user-close"))).ConfigureAwait(true);
        }

        private async Task<bool> TryShowPendingInstallResultAsync()
        {
            var result = await _installer.ConsumePendingInstallResultAsync().ConfigureAwait(true);
            if (result is null)
            {
                return false;
            }

            LogHelper.Quote.LogInfo(
                $"UpdateFlowCoordinator install result. success={result.Success} status={result.Status} version={result.Version} msg={result.Message}");

            var owner = _ownerProvider();
            if (owner is null)
            {
                return !result.Success || !IsRollbackRecoveryFailed(result);
            }

            var notif = EnsureNotification(owner);
            if (notif is null)
            {
                return !result.Success || !IsRollbackRecoveryFailed(result);
            }

            var (title, detail) = BuildInstallResultText(result);
            Action? primary = result.Success
                ? () => SafeFireAndForget(async () =>
                {
                    LogHelper.Quote.LogInfo("UpdateFlowCoordinator user re-check after upgrade success.");
                    await notif.DismissAsync("install-result-recheck").ConfigureAwait(true);
                    await CheckAndPromptAsync(UpdateTriggerType.Manual).ConfigureAwait(true);
                })
                : null;

            Action? alt = result.Success
                ? null
                : () => SafeFireAndForget(() => notif.DismissAsync("install-result-close"));

            var recoveryUrlToOpen = string.IsNullOrWhiteSpace(result.RecoveryUrl)
                ? null
                : result.RecoveryUrl!.Trim();
            Action? site = IsRollbackRecoveryFailed(result)
                ? () => SafeFireAndForget(async () =>
                {
                    OpenCompanySite(recoveryUrlToOpen);
                    await notif.DismissAsync("install-result-go-site").ConfigureAwait(true);
                })
                : null;

            await notif.ShowResultAsync(title, detail, primary, site, alt).ConfigureAwait(true);

            // 严重失败（如回滚失败）在「前往官网」面板上等待用户处置，不再被启动检查连带切换掉。
            return !result.Success || !IsRollbackRecoveryFailed(result);
        }

        private static bool IsRollbackRecoveryFailed(UpdateInstallResult result)
        {
            return string.Equals(result.Status?.Trim(), "failed_rollback_failed", StringComparison.OrdinalIgnoreCase);
        }

        private static (string Title, string Detail) BuildInstallResultText(UpdateInstallResult result)
        {
            var versionText = string.IsNullOrWhiteSpace(result.Version) ? "新版本" : FormatVersion(result.Version);
            if (result.Success)
            {
                return ("升级成功", "已更新至 " + versionText);
            }

            var detail = string.IsNullOrWhiteSpace(result.Message)
                ? "请重新检查更新，或前往官网下载完整安装包。"
                : result.Message.Trim();
            var status = result.Status?.Trim() ?? string.Empty;

            if (detail.Contains("磁盘空间不足", StringComparison.Ordinal))
            {
                return ("磁盘空间不足，无法完成更新", detail);
            }

            if (string.Equals(status, "failed_rollback_failed", StringComparison.OrdinalIgnoreCase))
            {
                return ("升级失败，请重新下载安装", "本地安装可能未恢复完整，请重新下载安装完整包。");
            }

            if (string.Equals(status, "failed_rollback_ok", StringComparison.OrdinalIgnoreCase))
            {
                return ("升级失败，已恢复原版本", detail);
            }

            if (status.StartsWith("failed_stage", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "failed_swap_old", StringComparison.OrdinalIgnoreCase))
            {
                return ("升级失败，当前版本未被修改", detail);
            }

            return ("升级失败", detail);
        }

        private async Task ShowModalAsync(Window owner, UpdatePackageInfo info, UpdatePackageStrategy strategy)
        {
            var currentVersion = _updateService.GetLocalVersion();
            var dialog = new UpdateAvailableDialog(info, strategy, currentVersion);
            await dialog.ShowModalDialogAsync(owner).ConfigureAwait(true);
            var outcome = dialog.Outcome;

            LogHelper.Quote.LogInfo($"UpdateFlowCoordinator modal closed outcome={outcome}");
            APMUpdate.UserChoice(info.package_version ?? string.Empty, outcome.ToString());

            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

            switch (outcome)
            {
                case UpdateDialogOutcome.Skipped:
                    PersistSkippedVersion(info.package_version);
                    SetAvailability(null);
                    SetState(UpdateFlowState.Idle);
                    break;

                case UpdateDialogOutcome.UpgradeRequested:
                    // 立即下载：后台下载 + 通知条进度。
                    await StartDownloadAndStageAsync(owner, info).ConfigureAwait(true);
                    break;

                case UpdateDialogOutcome.DownloadAndInstallOnExit:
                    // 退出时安装：下载成功后落标记并由 App 退出钩子接力安装器。
                    await StartDownloadAndStageAsync(owner, info).ConfigureAwait(true);
                    if (outcome == UpdateDialogOutcome.DownloadAndInstallOnExit && _pendingInfo is not null)
                    {
                        var markResult = await Task.Run(() => _updateService.SetPendingInstallOnExit(true), _lifetimeToken).ConfigureAwait(true);
                        _installOnExit = !markResult.IsError;
                        if (markResult.IsError)
                        {
                            SetState(UpdateFlowState.Failed, info.package_version, markResult.ErrorMsg);
                        }
                    }
                    break;
            }
        }

        private async Task StartDownloadAndStageAsync(Window owner, UpdatePackageInfo info)
        {
            var notif = EnsureNotification(owner);

            _downloadCts?.Cancel();
            _downloadCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken);
            var ct = _downloadCts.Token;

            SetState(UpdateFlowState.Downloading, info.package_version);
            APMUpdate.DownloadStart(info.package_version ?? string.Empty);
            APMUpdate.DownloadSource(_updateService.PackageDownloadUriForTelemetry ?? info.file_info?.file_address?.FirstOrDefault() ?? "none");

            if (notif is not null)
            {
                await notif.ShowDownloadingAsync(
                    info.package_version ?? string.Empty,
                    () =>
                    {
                        _downloadCts?.Cancel();
                        SafeFireAndForget(() => notif.DismissAsync("cancel"));
                    })
                    .ConfigureAwait(true);
            }

            var downloadResult = await DownloadWithProgressAsync(notif!, info, ct).ConfigureAwait(true);
            if (downloadResult.IsError || string.IsNullOrEmpty(downloadResult.Data))
            {
                var reason = ct.IsCancellationRequested ? "cancelled" : "error";
                APMUpdate.DownloadFail(info.package_version ?? string.Empty, reason);
                if (ct.IsCancellationRequested)
                {
                    if (notif is not null)
                    {
                        await notif.DismissAsync("download-cancelled").ConfigureAwait(true);
                    }
                    SetState(UpdateFlowState.Available, info.package_version);
                    return;
                }

                var failMsg = FormatDownloadFailure(downloadResult.ErrorMsg);
                SetState(UpdateFlowState.Failed, info.package_version, failMsg);
                if (notif is not null)
                {
                    await notif.ShowFailedAsync(
                        failMsg,
                        BuildSiteAction(info, notif),
                        () => SafeFireAndForget(() => notif.DismissAsync("fail-close"))).ConfigureAwait(true);
                }
                return;
            }

            var artifactPath = downloadResult.Data;
            LogHelper.Quote.LogInfo($"UpdateFlowCoordinator artifact ready: {artifactPath}");

            SetState(UpdateFlowState.Verifying, info.package_version);
            APMUpdate.VerifyResult(info.package_version ?? string.Empty, "ok");

            StagePendingInstall(info, artifactPath);
            await ShowReadyNotificationAsync(owner, info).ConfigureAwait(true);
        }

        private async Task ShowReadyNotificationAsync(Window owner, UpdatePackageInfo info)
        {
            var notif = EnsureNotification(owner);
            if (notif is null)
            {
                return;
            }

            await notif.ShowReadyAsync(
                info.package_version ?? string.Empty,
                () => SafeFireAndForget(RestartNowAsync),
                () => SafeFireAndForget(() => notif.DismissAsync("ready-close")))
                .ConfigureAwait(true);
        }

        private async Task<ResultInfo<string>> DownloadWithProgressAsync(
            UpdateNotificationOverlay notif,
            UpdatePackageInfo info,
            CancellationToken token)
        {
            IProgress<UpdateDownloadProgress>? progress = notif is null
                ? null
                : new Progress<UpdateDownloadProgress>(p => notif.UpdateProgress(p.Fraction, FormatSpeed(p.BytesPerSecond)));

            var result = await _updateService.DownloadPackageAsync(info, progress, token).ConfigureAwait(true);
            if (result.IsError || string.IsNullOrEmpty(result.Data))
            {
                LogHelper.Quote.LogWarn($"UpdateFlowCoordinator download failed or cancelled. msg={result.ErrorMsg}");
            }

            return result;
        }

        private static string FormatDownloadFailure(string? errorMessage)
        {
            if (!string.IsNullOrWhiteSpace(errorMessage) && errorMessage.Contains("磁盘空间不足", StringComparison.Ordinal))
            {
                return errorMessage;
            }

            return "下载失败，请前往官网下载";
        }

        internal void StagePendingInstall(UpdatePackageInfo info, string artifactPath, string? operationId = null)
        {
            _pendingInfo = info;
            _pendingArtifactPath = artifactPath;
            _pendingOperationId = operationId;
            _installOnExit = false;
            SetAvailability(info);
            SetState(UpdateFlowState.Ready, info.package_version);
        }

        internal void UseNotificationOwnerForTest(Window owner)
        {
            EnsureNotification(owner);
        }

        internal async Task RestartNowAsync()
        {
            if (_disposed || _installerLaunched || _restartLaunchTask is not null || _pendingInfo is null ||
                string.IsNullOrEmpty(_pendingArtifactPath))
            {
                return;
            }

            var info = _pendingInfo!;
            SetState(UpdateFlowState.Installing, info.package_version);

            var launchTask = VerifyAndLaunchPendingAsync(relaunch: true);
            _restartLaunchTask = launchTask;
            ResultInfo result;
            try
            {
                result = await launchTask.ConfigureAwait(true);
            }
            finally
            {
                _restartLaunchTask = null;
            }

            if (!result.IsError)
            {
                _installerLaunched = true;
                RequestShutdown();
                return;
            }

            SetState(UpdateFlowState.Failed, info.package_version, result.ErrorMsg);
            LogHelper.Quote.LogWarn(
                $"UpdateFlowCoordinator restart launch failed. code={result.ErrorNo} msg={result.ErrorMsg}");
            if (_notification is not null)
            {
                var notif = _notification;
                await notif.ShowFailedAsync(
                    "升级启动失败，请稍后重试或前往官网下载",
                    BuildSiteAction(info, notif),
                    () => SafeFireAndForget(() => notif.DismissAsync("launch-fail-close")))
                    .ConfigureAwait(true);
            }
        }

        private Task<ResultInfo> VerifyAndLaunchPendingAsync(bool relaunch)
        {
            UpdatePendingInstall install;
            try
            {
                install = _installer.PreparePendingInstall(
                    _pendingInfo,
                    _pendingArtifactPath!,
                    _pendingOperationId);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"UpdateFlowCoordinator prepare pending failed: {ex}");
                return Task.FromResult(new ResultInfo(-500, "校验失败：" + ex.Message));
            }

            return _installer.VerifyAndLaunchAsync(install, relaunch);
        }

        private void EnsureExitHookRegistered()
        {
            if (_exitHooked)
            {
                return;
            }

            _exitHooked = true;
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                _desktopLifetime = lifetime;
                lifetime.Exit += OnDesktopExit;
            }
        }

        private void OnDesktopExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
        {
            LaunchPendingOnExit();
        }

        internal void LaunchPendingOnExit()
        {
            try
            {
                if (_restartLaunchTask is not null)
                {
                    return;
                }

                if (!_installOnExit || _installerLaunched || _pendingInfo is null || string.IsNullOrEmpty(_pendingArtifactPath))
                {
                    return;
                }

                _installerLaunched = true;
                var launchTask = VerifyAndLaunchPendingAsync(relaunch: false);
                var result = launchTask.GetAwaiter().GetResult();
                if (result.IsError)
                {
                    LogHelper.Quote.LogWarn(
                        $"UpdateFlowCoordinator exit launch failed. code={result.ErrorNo} msg={result.ErrorMsg}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"UpdateFlowCoordinator exit launch exception: {ex}");
            }
        }

        private UpdateNotificationOverlay? EnsureNotification(Window owner)
        {
            if (_disposed || !_showInWindowNotifications)
            {
                return null;
            }

            if (_notification is not null && !_notification.IsOwnedBy(owner))
            {
                _notification.Dispose();
                _notification = null;
            }

            _notification ??= new UpdateNotificationOverlay(owner, _notificationBranding);

            return _notification;
        }

        private Action BuildSiteAction(UpdatePackageInfo info, UpdateNotificationOverlay notif)
        {
            return () =>
            {
                OpenCompanySite(ResolveRecoveryUrl(info));
                SafeFireAndForget(() => notif.DismissAsync("go-site"));
            };
        }

        private static string? ResolveRecoveryUrl(UpdatePackageInfo? info)
        {
            if (!string.IsNullOrWhiteSpace(info?.company_site_url))
            {
                return info.company_site_url.Trim();
            }

            return null;
        }

        private static void OpenCompanySite(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                LogHelper.Quote.LogWarn("UpdateFlowCoordinator skip unsupported site url: " + url);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn("UpdateFlowCoordinator open site failed: " + ex.Message);
            }
        }

        private static void RequestShutdown()
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
        }

        private static Window? ResolveOwner()
        {
            return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
                ? lifetime.MainWindow
                : null;
        }

        private async Task ShowInfoAsync(string message)
        {
            var owner = _ownerProvider();
            if (owner is null)
            {
                return;
            }

            var win = new GalvaRiaModalDialogWindow("检查更新", null, 320, 130)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            var text = new FxTextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
            text.HorizontalAlignment = HorizontalAlignment.Stretch;
            TextBlockExtension.SetForegroundKey(text, "Brush.TextPrimary");
            TextBlockExtension.SetFontSizeKey(text, FontKeys.Small);
            var panel = new FxBorder { Child = text };
            panel.SetPaddingMetrics(
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm);
            win.ConfigureStandardDialogContent(
                panel,
                GalvaRiaModalDialogFooterConfig.CreatePrimaryOnly(
                    "知道了",
                    buttonMinWidth: 84));
            await win.ShowModalDialogAsync(owner).ConfigureAwait(true);
        }

        private sealed class UpdateSkipState
        {
            public string? SkippedVersion { get; set; }
        }

        private static string SkipStatePath => Path.Combine(AppPaths.UpdateConfigDir, SkipStateFileName);

        private bool IsVersionSkipped(string? version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return false;
            }

            var state = JsonHelper.ReadJsonFileData<UpdateSkipState>(SkipStatePath, out var fileExists);
            return fileExists && state is not null &&
                   string.Equals(state.SkippedVersion?.Trim(), version.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private void PersistSkippedVersion(string? version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return;
            }

            try
            {
                JsonHelper.SaveJsonFile(new UpdateSkipState { SkippedVersion = version.Trim() }, SkipStatePath);
                LogHelper.Quote.LogInfo("UpdateFlowCoordinator persisted skipped version " + version);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn("UpdateFlowCoordinator persist skip failed: " + ex.Message);
            }
        }

        private static void SafeFireAndForget(Func<Task> action)
        {
            _ = RunSafeAsync(action);
        }

        private static async Task RunSafeAsync(Func<Task> action)
        {
            try
            {
                await action().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn("UpdateFlowCoordinator callback failed: " + ex.Message);
            }
        }

        private static void SafeFireAndForget(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn("UpdateFlowCoordinator action failed: " + ex.Message);
            }
        }

        private static string FormatSpeed(long bytesPerSecond)
        {
            if (bytesPerSecond <= 0)
            {
                return string.Empty;
            }

            double mb = bytesPerSecond / 1024.0 / 1024.0;
            if (mb >= 1.0)
            {
                return $"{mb:0.0} MB/s";
            }

            double kb = bytesPerSecond / 1024.0;
            return $"{kb:0} KB/s";
        }

        private static string FormatVersion(string version)
        {
            var trimmed = (version ?? string.Empty).Trim();
            return trimmed.StartsWith('v') || trimmed.StartsWith('V') ? trimmed : "v" + trimmed;
        }

        internal static bool IsWithinTradingQuietWindow(DateTime now)
        {
            var time = now.TimeOfDay;
            var isWeekday = now.DayOfWeek is >= DayOfWeek.Monday and <= DayOfWeek.Friday;
            var isSundayNight = now.DayOfWeek == DayOfWeek.Sunday && time >= TradingQuietNightStart;
            if (!isWeekday && !isSundayNight)
            {
                return false;
            }

            return (time >= TradingQuietDayStart && time <= TradingQuietDayEnd) ||
                   time >= TradingQuietNightStart ||
                   (isWeekday && time <= TradingQuietNightEnd);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_desktopLifetime is not null)
            {
                _desktopLifetime.Exit -= OnDesktopExit;
            }

            _lifetime.Cancel();
            _downloadCts?.Cancel();
            void CloseNotification()
            {
                _notification?.Dispose();
                _notification = null;
            }

            if (Dispatcher.UIThread.CheckAccess())
            {
                CloseNotification();
            }
            else
            {
                Dispatcher.UIThread.Post(CloseNotification);
            }

            StateChanged = null;
            AvailabilityChanged = null;

            if (_availabilityTask is { IsCompleted: false } activeTask)
            {
                _ = activeTask.ContinueWith(
                    static (_, state) => ((CancellationTokenSource)state!).Dispose(),
                    _lifetime,
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            else
            {
                _lifetime.Dispose();
            }
        }
    }
}
