/*
 * Builds the launch description for SuperCode for the signed-in account. It resolves the account's
 * runtime paths and gets a manifest, either by verifying the installation or by binding an already
 * prepared one. SuperCodeLaunchContract then creates the launch, and the method adds desktop
 * environment variables to its StartInfo. The account callback is read three times so that an
 * account switch during either awaited phase is refused. An optional Host control endpoint comes
 * either ready-made or from a factory, never both.
 */
using GalvaRia.Ai.Runtime;
using GalvaRia.Business.Paths;
using GalvaRia.Util;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class SuperCodeDesktopLaunch
{
    /// <summary>
    /// Environment variable that gives the host pipe path to the launched process. It is set only
    /// when a valid hostPipe is passed.
    /// </summary>
    internal const string HostPipeVariable = "SUPER_CODE_GALVARIA_HOST_PIPE";

    /// <summary>
    /// Same as the main overload, with SuperCodeRuntimePaths.ForAccount as the path resolver.
    /// </summary>
    internal static Task<SuperCodeLaunch> CreateAsync(
        Func<string> currentAccount,
        SuperCodeMcpEndpoint mcpEndpoint,
        CancellationToken cancellationToken = default,
        SuperCodeHostControlEndpoint? hostControlEndpoint = null,
        Func<string, SuperCodeHostControlEndpoint>? prepareHostControl = null,
        SuperCodePreparedInstallation? preparedInstallation = null,
        string? verificationCachePath = null,
        string? hostPipe = null,
        string? hostBuild = null) =>
        CreateAsync(
            currentAccount,
            SuperCodeRuntimePaths.ForAccount,
            mcpEndpoint,
            cancellationToken,
            hostControlEndpoint,
            prepareHostControl,
            preparedInstallation,
            verificationCachePath,
            hostPipe,
            hostBuild);

    internal static async Task<SuperCodeLaunch> CreateAsync(
        Func<string> currentAccount,
        Func<string, SuperCodeRuntimeOptions> resolvePaths,
        SuperCodeMcpEndpoint mcpEndpoint,
        CancellationToken cancellationToken = default,
        SuperCodeHostControlEndpoint? hostControlEndpoint = null,
        Func<string, SuperCodeHostControlEndpoint>? prepareHostControl = null,
        SuperCodePreparedInstallation? preparedInstallation = null,
        string? verificationCachePath = null,
        string? hostPipe = null,
        string? hostBuild = null)
    {
        ArgumentNullException.ThrowIfNull(currentAccount);
        ArgumentNullException.ThrowIfNull(resolvePaths);
        // A null or blank account stops the launch before any path is resolved.
        var account = currentAccount()
            ?? throw new InvalidOperationException("An authenticated account is required.");
        if (string.IsNullOrWhiteSpace(account))
            throw new InvalidOperationException("An authenticated account is required.");
        var paths = resolvePaths(account);
        // Without a prepared installation, the install is verified asynchronously, optionally with
        // verificationCachePath. With one, BindAccount runs synchronously and
        // verificationCachePath is ignored.
        var manifest = preparedInstallation is null
            ? await SuperCodeManifestReader
                .VerifyAsync(paths, verificationCachePath, cancellationToken)
                .ConfigureAwait(false)
            : SuperCodeManifestReader.BindAccount(
                paths,
                preparedInstallation,
                cancellationToken);
        // The account is compared by ordinal string equality after each awaited phase. If it
        // changed from a to b, the launch is refused rather than built with a's paths.
        if (currentAccount() != account)
            throw new InvalidOperationException("The authenticated account changed during SuperCode verification.");
        cancellationToken.ThrowIfCancellationRequested();
        // The factory receives the account data directory. Passing it together with a ready
        // endpoint throws, and passing neither leaves a null endpoint for the contract.
        if (prepareHostControl is not null)
        {
            if (hostControlEndpoint is not null)
                throw new InvalidOperationException("Only one Host control provider is permitted.");
            hostControlEndpoint = prepareHostControl(paths.AccountDataDirectory);
        }
        var launch = await SuperCodeLaunchContract.CreateAsync(
            manifest,
            mcpEndpoint,
            cancellationToken,
            hostControlEndpoint).ConfigureAwait(false);
        if (currentAccount() != account)
            throw new InvalidOperationException("The authenticated account changed during SuperCode launch preparation.");
        launch.StartInfo.Environment["SUPER_CODE_GALVARIA_CONFIG_ROOT"] = AppPaths.ConfigDir;
        // The value is 0 when the galvaria-ai-test-package marker exists in the Resources folder
        // beside the base directory, and 1 otherwise.
        launch.StartInfo.Environment["SUPER_CODE_GALVARIA_PACKAGED"] =
            File.Exists(Path.Combine(
                AppContext.BaseDirectory,
                "..",
                "Resources",
                "galvaria-ai-test-package")) ? "0" : "1";
        var apmLibrary = Path.Combine(
            AppPaths.InstallDir,
            "hxperformance",
            "libhxapm.dylib");
        // APM variables are added only on macOS, when the library file exists and
        // SUPER_CODE_APM_SDK_ENABLED is anything but 0; an unset variable counts as enabled.
        // Diagnostics are forwarded only when the parent's own variable is exactly 1.
        if (OperatingSystem.IsMacOS() &&
            Environment.GetEnvironmentVariable("SUPER_CODE_APM_SDK_ENABLED") is not "0" &&
            File.Exists(apmLibrary))
        {
            launch.StartInfo.Environment["SUPER_CODE_GALVARIA_APM_LIBRARY"] = apmLibrary;
            launch.StartInfo.Environment["SUPER_CODE_GALVARIA_APM_VERSION"] =
                ApplicationHelper.GetExeVersion();
            if (hostBuild is not null)
                launch.StartInfo.Environment["SUPER_CODE_GALVARIA_APM_BUILD"] = hostBuild;
            launch.StartInfo.Environment["SUPER_CODE_GALVARIA_APM_DSH_SHA"] = manifest.SourceSha;
            if (Environment.GetEnvironmentVariable("SUPER_CODE_GALVARIA_APM_DIAGNOSTICS") is "1")
                launch.StartInfo.Environment["SUPER_CODE_GALVARIA_APM_DIAGNOSTICS"] = "1";
        }
        if (hostPipe is not null)
        {
            // On Unix, /tmp/host.sock passes this check, while a relative name such as host.sock
            // throws ArgumentException. The throw comes after verification and launch creation
            // have already run.
            if (!Path.IsPathFullyQualified(hostPipe) ||
                hostPipe.Any(char.IsControl))
                throw new ArgumentException(
                    "The host pipe must be an absolute socket path.",
                    nameof(hostPipe));
            launch.StartInfo.Environment[HostPipeVariable] = hostPipe;
        }
        return launch;
    }
}
