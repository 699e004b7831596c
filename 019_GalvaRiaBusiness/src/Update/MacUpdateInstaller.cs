/*
 * Hands macOS updates off to a helper app. It turns an install request, the product configuration
 * and this process's id into a flat list of command-line flags, then passes that list to
 * TryLaunchInstallerAppAsync together with a wait limit. LaunchAsync serves normal installs and
 * returns a ResultInfo code: 0 launched, -2 bad operation id, -5 helper did not take over, -4
 * exception. Every outcome except -2 is reported to APMUpdate. StartStartupMonitorAsync reuses the
 * same launch path in a resume-startup mode. Pending install results are read back through the
 * update service located at call time.
 */
using System.Diagnostics;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util.Paths;

namespace GalvaRia.Business.Update;

/// <summary>
/// macOS 自动安装器。
/// </summary>
public sealed partial class MacUpdateInstaller : IUpdateInstaller
{
    /// <summary>
    /// The 10-second wait is used for host readiness and by RunLauncherCommandAsync; installs that
    /// relaunch afterwards get the 5-minute PrepareTimeout instead.
    /// </summary>
    private static readonly TimeSpan HostReadyTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PrepareTimeout = TimeSpan.FromMinutes(5);
    private const string HelperRelativePath = "Contents/Helpers/GalvaRiaUpdater.app";
    private readonly IUpdateProductConfiguration _configuration;

    /// <summary>
    /// 创建 macOS 安装器。
    /// </summary>
    public MacUpdateInstaller(IUpdateProductConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <summary>
    /// The result file the install helper left for this launch, read and removed by the
    /// registered update service; null when there is none.
    /// </summary>
    public Task<UpdateInstallResult?> ConsumePendingInstallResultAsync() =>
        Task.Run(() => GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<IUpdateService>()?.ConsumePendingInstallResult());

    /// <summary>
    /// 以 --resume-startup 模式拉起安装助手，进行启动监护。
    /// </summary>
    public static async Task<bool> StartStartupMonitorAsync(
        string applicationPath,
        string updateDirectory,
        string version,
        string operationId,
        string logPath)
    {
        // Each flag and its value go in as separate list entries. The current process id is passed
        // as --pid, and the result file is update-result.json inside the given update directory.
        var scriptArgs = new List<string>();
        scriptArgs.Add("--resume-startup");
        scriptArgs.Add("--target");
        scriptArgs.Add(applicationPath);
        scriptArgs.Add("--pid");
        scriptArgs.Add(Environment.ProcessId.ToString());
        scriptArgs.Add("--version");
        scriptArgs.Add(version);
        scriptArgs.Add("--operation-id");
        scriptArgs.Add(operationId);
        scriptArgs.Add("--result");
        scriptArgs.Add(Path.Combine(updateDirectory, "update-result.json"));
        scriptArgs.Add("--log");
        scriptArgs.Add(logPath);
        AddInstanceRootArgument(scriptArgs);

        var accepted = await TryLaunchInstallerAppAsync(
                applicationPath,
                scriptArgs,
                logPath,
                Environment.ProcessId,
                Path.GetFileNameWithoutExtension(applicationPath),
                HostReadyTimeout)
            .ConfigureAwait(false);
        // Any non-null host counts as acceptance; the host value itself is discarded.
        return accepted != null;
    }

    /// <inheritdoc />
    public async Task<ResultInfo> LaunchAsync(UpdateInstallRequest request)
    {
        try
        {
            var installDir = AppPaths.InstallDir;
            // install/release -> parent of release is install; parent of install is .app.
            var contentsDir = Path.GetFullPath(Path.Combine(installDir, "..", ".."));
            var updateDir = AppPaths.GetUpdateDownloadsDir(_configuration.StorageKey);
            var resultPath = Path.Combine(updateDir, "update-result.json");
            var logPath = Path.Combine(AppPaths.LogDir, "updater.log");
            var scriptArgs = new List<string>();
            // A prepared application and a disk image differ only in the flag placed before
            // ArtifactPath; the rest of the list is the same.
            scriptArgs.Add(request.IsPreparedApplication ? "--prepared-app" : "--dmg");
            scriptArgs.Add(request.ArtifactPath);
            scriptArgs.Add("--checksum");
            scriptArgs.Add(request.Checksum);
            scriptArgs.Add("--target");
            scriptArgs.Add(contentsDir);
            scriptArgs.Add("--pid");
            scriptArgs.Add(Environment.ProcessId.ToString());
            scriptArgs.Add("--version");
            scriptArgs.Add(request.Version);
            if (!string.IsNullOrWhiteSpace(_configuration.BundleIdentifier))
            {
                scriptArgs.Add("--expected-bundle-id");
                scriptArgs.Add(_configuration.BundleIdentifier);
            }
            // Each marker contributes four entries, key flag then value flag, so two markers add
            // eight arguments in enumeration order.
            foreach (var marker in _configuration.RequiredPackageMarkers)
            {
                scriptArgs.Add("--required-marker");
                scriptArgs.Add(marker.Key);
                scriptArgs.Add("--required-marker-value");
                scriptArgs.Add(marker.Value);
            }
            if (_configuration.RequireStartupConfirmation)
            {
                // Startup confirmation needs an operation id in the 32-hex-digit "N" Guid form.
                // Anything else returns -2 before the helper is started, and this early exit is
                // not reported to APMUpdate.
                if (!Guid.TryParseExact(request.OperationId, "N", out _))
                {
                    return new ResultInfo(-2, "安装操作标识无效");
                }

                scriptArgs.Add("--require-startup-confirmation");
                scriptArgs.Add("true");
            }

            // Validator flags are added only when both the executable and the script are
            // configured; either one alone is dropped silently.
            if (_configuration.PackageValidatorExecutable is { } validatorExecutable &&
                _configuration.PackageValidatorScript is { } validatorScript)
            {
                scriptArgs.Add("--validator-executable");
                scriptArgs.Add(validatorExecutable);
                scriptArgs.Add("--validator-script");
                scriptArgs.Add(validatorScript);
            }
            // Without startup confirmation, a blank operation id is simply omitted rather than
            // rejected.
            if (!string.IsNullOrWhiteSpace(request.OperationId))
            {
                scriptArgs.Add("--operation-id");
                scriptArgs.Add(request.OperationId);
            }
            scriptArgs.Add("--result");
            scriptArgs.Add(resultPath);
            scriptArgs.Add("--log");
            scriptArgs.Add(logPath);
            scriptArgs.Add("--relaunch");
            // Relaunch is always sent explicitly as true or false, and it also picks the wait
            // limit passed below.
            scriptArgs.Add(request.RelaunchAfterInstall ? "true" : "false");
            scriptArgs.Add("--brand-name");
            scriptArgs.Add(_configuration.ProductName);
            if (!string.IsNullOrWhiteSpace(request.RecoveryUrl))
            {
                scriptArgs.Add("--recovery-url");
                scriptArgs.Add(request.RecoveryUrl);
            }
            AddInstanceRootArgument(scriptArgs);
            var targetAppPath = Path.GetFullPath(Path.Combine(installDir, "..", ".."));
            var launchedHost = await TryLaunchInstallerAppAsync(
                    targetAppPath,
                    scriptArgs,
                    logPath,
                    Environment.ProcessId,
                    _configuration.ProductName,
                    request.RelaunchAfterInstall ? PrepareTimeout : HostReadyTimeout)
                .ConfigureAwait(false);
            // A null host is reported as -5, with a message pointing the user to the full
            // installer package.
            if (launchedHost == null)
            {
                APMUpdate.InstallerLaunch(-5, request.Version, request.RelaunchAfterInstall, "安装助手未接管");
                return new ResultInfo(-5, "安装助手未能接管，请前往官网下载完整安装包");
            }

            LogHelper.Quote.LogInfo($"MacUpdateInstaller: installer started. mode=app {launchedHost} target={contentsDir} relaunch={request.RelaunchAfterInstall}");
            APMUpdate.InstallerLaunch(0, request.Version, request.RelaunchAfterInstall, "");
            return new ResultInfo(0, "ok");
        }
        catch (Exception ex)
        {
            // Any exception while building arguments or launching becomes -4 with the exception
            // message, so callers get a ResultInfo instead of a throw.
            LogHelper.Quote.LogError($"MacUpdateInstaller exception: {ex}");
            APMUpdate.InstallerLaunch(-4, request.Version, request.RelaunchAfterInstall, ex.Message);
            return new ResultInfo(-4, "拉起安装脚本异常：" + ex.Message);
        }
    }

    private static void AddInstanceRootArgument(List<string> args)
    {
        var root = InstancePaths.Root;
        // When Root is null no flag is added at all, rather than an empty value.
        if (root is null)
        {
            return;
        }

        args.Add("--instance-root");
        args.Add(root);
    }

    private static async Task<bool> RunLauncherCommandAsync(
        string executable,
        IReadOnlyList<string> arguments)
    {
        // With UseShellExecute false, ArgumentList passes each entry as its own argument without
        // shell quoting; output is not captured.
        var startInfo = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = false,
            RedirectStandardError = false,
            UseShellExecute = false
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        using var process = Process.Start(startInfo);
        // Process.Start can return null, which is treated as failure.
        if (process == null)
        {
            return false;
        }
        // Success needs the process to exit with code 0 within HostReadyTimeout. On timeout, a
        // still-running process is killed and false is returned.
        using var finished = new CancellationTokenSource(HostReadyTimeout);
        try
        {
            await process.WaitForExitAsync(finished.Token).ConfigureAwait(false);
            return process.ExitCode == 0;
        }
        catch (OperationCanceledException)
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            return false;
        }
    }
}
