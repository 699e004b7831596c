/*
 * Turns an installation that passed closure verification into a single-use launch description for
 * the SuperCode host. SuperCodeManifestReader runs SuperCodeClosureVerifier, requires four fixed
 * manifest paths and wraps the result in a SuperCodePreparedInstallation. BindAccount takes that
 * object once, checks the account directory and yields a SuperCodeManifest.
 * SuperCodeLaunchContract.CreateAsync re-checks the closure on disk through that manifest. It then
 * validates the optional loopback MCP and host-control endpoints and builds a ProcessStartInfo
 * with fixed arguments and a pared-down environment. Verification failures surface as
 * SuperCodeClosureException, which carries a reason code and a localized message.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace GalvaRia.Ai.Runtime;

/// <summary>
/// Fresh launch arguments for a SuperCode terminal host.
/// </summary>
public sealed class SuperCodeLaunch
{
    internal SuperCodeLaunch(SuperCodeManifest manifest, ProcessStartInfo startInfo)
    {
        Manifest = manifest;
        StartInfo = startInfo;
    }

    internal SuperCodeManifest Manifest { get; }

    /// <summary>
    /// Kept out of JSON output; Manifest is internal, so only public members here are candidates
    /// for serialization.
    /// </summary>
    [JsonIgnore]
    public ProcessStartInfo StartInfo { get; }
}

/// <summary>Loopback MCP endpoint and paired bearer token. Redacted from diagnostic text.</summary>
public sealed class SuperCodeMcpEndpoint
{
    /// <summary>
    /// Stores the values unchecked; CreateAsync enforces the URL and token rules.
    /// </summary>
    public SuperCodeMcpEndpoint(Uri url, string token)
    {
        Url = url;
        Token = token;
    }

    /// <summary>
    /// Both URL and token are excluded from JSON, and ToString prints neither.
    /// </summary>
    [JsonIgnore]
    public Uri Url { get; }

    [JsonIgnore]
    public string Token { get; }

    public override string ToString() => "SuperCode MCP endpoint (token redacted)";
}

/// <summary>
/// Paired host-control theme endpoint.
/// Redacted from diagnostic output because the token confers command authority.
/// </summary>
public sealed class SuperCodeHostControlEndpoint
{
    public SuperCodeHostControlEndpoint(Uri url, string token, string initialTheme, string? initialJalsavanTheme = null)
    {
        Url = url;
        Token = token;
        InitialTheme = initialTheme;
        InitialJalsavanTheme = initialJalsavanTheme;
    }

    [JsonIgnore]
    public Uri Url { get; }

    [JsonIgnore]
    public string Token { get; }

    /// <summary>
    /// Unlike the URL and token, the theme values are not excluded from serialization.
    /// </summary>
    public string InitialTheme { get; }

    public string? InitialJalsavanTheme { get; }

    public override string ToString() => "SuperCode host control endpoint (token redacted)";
}

/// <summary>Builds the fixed child argument contract after current manifest verification.</summary>
public static class SuperCodeLaunchContract
{
    public static async Task<SuperCodeLaunch> CreateAsync(
        SuperCodeManifest manifest,
        SuperCodeMcpEndpoint? mcpEndpoint = null,
        CancellationToken cancellationToken = default,
        SuperCodeHostControlEndpoint? hostControlEndpoint = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The closure is checked against the disk before any endpoint rule, so a changed
        // installation fails first; the guard this check builds is not kept.
        await manifest.ValidateForLaunchAsync(cancellationToken).ConfigureAwait(false);
        if (mcpEndpoint is not null && (!mcpEndpoint.Url.IsAbsoluteUri
            || mcpEndpoint.Url.Scheme != Uri.UriSchemeHttp
            || mcpEndpoint.Url.Host != "127.0.0.1"
            || mcpEndpoint.Url.Port is < 1 or > 65535
            || mcpEndpoint.Url.AbsolutePath != "/mcp"
            || mcpEndpoint.Url.Query.Length != 0
            || mcpEndpoint.Url.UserInfo.Length != 0
            || mcpEndpoint.Url.Fragment.Length != 0
            || string.IsNullOrWhiteSpace(mcpEndpoint.Token)))
        {
            throw new ArgumentException("A valid paired host MCP endpoint and token are required.", nameof(mcpEndpoint));
        }

        // Same loopback rules with path /host-control/v1. The theme must be "light" or "dark", and
        // the optional JALSAVAN theme must pass IsSurfaceIdentifier. The token must be 1 to 512
        // characters in 0x21–0x7e, which rules out spaces, controls and non-ASCII, and it must
        // contain no comma.
        if (hostControlEndpoint is not null && (!hostControlEndpoint.Url.IsAbsoluteUri
            || hostControlEndpoint.Url.Scheme != Uri.UriSchemeHttp
            || hostControlEndpoint.Url.Host != "127.0.0.1"
            || hostControlEndpoint.Url.Port is < 1 or > 65535
            || hostControlEndpoint.Url.AbsolutePath != "/host-control/v1"
            || hostControlEndpoint.Url.Query.Length != 0
            || hostControlEndpoint.Url.UserInfo.Length != 0
            || hostControlEndpoint.Url.Fragment.Length != 0
            || hostControlEndpoint.InitialTheme is not ("light" or "dark")
            || hostControlEndpoint.InitialJalsavanTheme is { } initialJalsavanTheme && !HostControlProtocol.IsSurfaceIdentifier(initialJalsavanTheme)
            || hostControlEndpoint.Token.Length is < 1 or > 512
            || hostControlEndpoint.Token.Any(c => c is < (char)0x21 or > (char)0x7e || c == ',')))
        {
            throw new ArgumentException("A valid paired host control endpoint, token and theme are required.", nameof(hostControlEndpoint));
        }

        // Starts the CLI entry directly without a shell; standard output and error are redirected,
        // so the caller receives them as streams.
        var start = new ProcessStartInfo(manifest.CliEntry)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // The argument list is fixed and never built from input; ArgumentList passes each item as
        // its own argument without quoting.
        foreach (var argument in new[] { "--profile", "web", "--host", "127.0.0.1", "--port", "0", "--no-open" })
        {
            start.ArgumentList.Add(argument);
        }
        ConfigureEnvironment(start, manifest.AccountDataDirectory, mcpEndpoint, hostControlEndpoint);

        return new SuperCodeLaunch(manifest, start);
    }

    internal static void ConfigureEnvironment(
        ProcessStartInfo start,
        string accountDataDirectory,
        SuperCodeMcpEndpoint? mcpEndpoint,
        SuperCodeHostControlEndpoint? hostControlEndpoint = null)
    {
        // ProcessStartInfo.Environment begins as a copy of this process's variables. Keys are
        // copied to an array so entries can be removed while iterating, and only the eight names
        // listed, matched exactly, survive.
        foreach (var key in start.Environment.Keys.ToArray())
        {
            if (key is not ("HOME" or "LANG" or "TMPDIR" or "LC_ALL" or "LC_CTYPE" or "TZ"
                or "JALSAVAN_SPEECH_APP_ID" or "JALSAVAN_SPEECH_APP_KEY"))
            {
                start.Environment.Remove(key);
            }
        }
        // PATH is replaced rather than inherited, and DSH_HOME always points at the bound account
        // directory.
        start.Environment["PATH"] = "/usr/bin:/bin";
        start.Environment["SUPER_CODE_RUNTIME_CARRIER"] = "desktop";
        start.Environment["DSH_HOME"] = accountDataDirectory;
        if (mcpEndpoint is not null)
        {
            start.Environment["SUPER_CODE_GALVARIA_MCP_URL"] = mcpEndpoint.Url.AbsoluteUri;
            start.Environment["SUPER_CODE_GALVARIA_MCP_TOKEN"] = mcpEndpoint.Token;
        }
        if (hostControlEndpoint is not null)
        {
            start.Environment["SUPER_CODE_GALVARIA_HOST_CONTROL_URL"] = hostControlEndpoint.Url.AbsoluteUri;
            start.Environment["SUPER_CODE_GALVARIA_HOST_CONTROL_TOKEN"] = hostControlEndpoint.Token;
            start.Environment["SUPER_CODE_GALVARIA_INITIAL_THEME"] = hostControlEndpoint.InitialTheme;
            // When no JALSAVAN theme is given, the variable is left unset rather than empty.
            if (hostControlEndpoint.InitialJalsavanTheme is { } initialJalsavanTheme)
            {
                start.Environment["SUPER_CODE_GALVARIA_INITIAL_JALSAVAN_THEME"] = initialJalsavanTheme;
            }
        }
    }
}

/// <summary>Installation facts retained after this runtime's closure verification succeeds.</summary>
public sealed class SuperCodeManifest
{
    /// <summary>
    /// 0 until ClaimForLaunch succeeds, then 1 for the rest of this object's life.
    /// </summary>
    private int _launchClaimed;

    internal SuperCodeManifest(
        string cliEntry,
        SuperCodeClosureManifest closure,
        string installationDirectory,
        string accountDataDirectory,
        SuperCodeVerifiedClosure verifiedClosure)
    {
        VerifiedClosure = verifiedClosure;
        CliEntry = cliEntry;
        Closure = closure;
        InstallationDirectory = installationDirectory;
        AccountDataDirectory = accountDataDirectory;
    }

    internal SuperCodeVerifiedClosure VerifiedClosure { get; }
    public string CliEntry { get; }
    public string SourceSha => Closure.SourceSha;
    internal SuperCodeClosureManifest Closure { get; }
    internal string InstallationDirectory { get; }
    internal string AccountDataDirectory { get; }

    internal void ClaimForLaunch()
    {
        // Exchange makes the claim atomic: of any number of callers, even concurrent ones, only
        // the first sees 0; every later call throws.
        if (Interlocked.Exchange(ref _launchClaimed, 1) != 0)
        {
            throw new InvalidOperationException("Each SuperCode launch requires a fresh closure verification.");
        }
    }

    /// <summary>
    /// Exposes the check as a plain Task, so callers of this method never receive the guard.
    /// </summary>
    internal Task ValidateForLaunchAsync(CancellationToken cancellationToken = default)
        => CreateExecutionGuardAsync(cancellationToken);

    /// <summary>
    /// The filesystem work runs on the thread pool; a token cancelled before it starts yields a
    /// cancelled task.
    /// </summary>
    internal Task<SuperCodeExecutionGuard> CreateExecutionGuardAsync(CancellationToken cancellationToken) => Task.Run(async () =>
    {
        // The account directory is checked again because it may have changed since binding; its
        // InvalidDataException is not an IOException, so it passes through unchanged.
        SuperCodeManifestReader.RequireAccountDirectory(AccountDataDirectory);
        try
        {
            if (!await VerifiedClosure.IsCurrentAsync(InstallationDirectory, cancellationToken).ConfigureAwait(false))
            {
                throw new IOException("The verified closure changed.");
            }
            // Building the guard validates every entry once, and a mismatch there throws
            // IOException, which the catch below turns into path_unsafe, as it does for any
            // SuperCodeClosureException raised inside.
            return VerifiedClosure.CreateExecutionGuard(cancellationToken);
        }
        catch (IOException)
        {
            // The closure changed after verification; report a stable reason code instead of a bare IOException.
            throw new SuperCodeClosureException(
                "path_unsafe",
                "SuperCode 闭包在启动准备期间发生变化。");
        }
    }, cancellationToken);
}

/// <summary>
/// Typed verification failure. <see cref="ReasonCode"/> is a stable, machine-readable code
/// (file_missing, file_extra, hash_mismatch, size_mismatch, path_unsafe, platform_mismatch,
/// schema_mismatch, limits_exceeded, not_regular, manifest_invalid, ...). The message is a
/// localized hint for operators; callers map the code, not the message text.
/// </summary>
public sealed class SuperCodeClosureException : IOException
{
    public SuperCodeClosureException(string reasonCode, string message, string? relativePath = null)
        : base(message) { ReasonCode = reasonCode; RelativePath = relativePath; }

    /// <summary>Stable closure rejection code.</summary>
    public string ReasonCode { get; }

    /// <summary>Relative path of the offending entry, when one applies.</summary>
    public string? RelativePath { get; }
}

/// <summary>
/// Closure verification binds to the installation payload, never to a caller-chosen account
/// directory; the account is attached at launch via <see cref="SuperCodeManifestReader.BindAccount"/>.
/// </summary>
public sealed class SuperCodePreparedInstallation
{
    private readonly SuperCodeVerifiedClosure _closure;
    /// <summary>
    /// Single-use flag, set by the first successful Take.
    /// </summary>
    private int _claimed;

    internal SuperCodePreparedInstallation(SuperCodeVerifiedClosure closure) => _closure = closure;

    /// <summary>True when verification reused previously computed content hashes.</summary>
    public bool ContentHashReused { get; init; }

    internal SuperCodeVerifiedClosure Take(string installationDirectory)
    {
        // The path is compared as an exact string against the verified root before the claim, so a
        // wrong path does not use up the object.
        if (Path.GetFullPath(installationDirectory) != _closure.Root)
        {
            throw new InvalidOperationException("The prepared SuperCode installation does not match the launch path.");
        }
        if (Interlocked.Exchange(ref _claimed, 1) != 0)
        {
            throw new InvalidOperationException("Each SuperCode launch requires a fresh closure verification.");
        }
        return _closure;
    }
}

/// <summary>Reads and returns immutable installation facts only after closure verification succeeds.</summary>
public static class SuperCodeManifestReader
{
    public static Task<SuperCodeManifest> VerifyAsync(
        SuperCodeRuntimeOptions options,
        CancellationToken cancellationToken = default)
        => VerifyAsync(options, verificationCachePath: null, cancellationToken);

    public static async Task<SuperCodeManifest> VerifyAsync(
        SuperCodeRuntimeOptions options,
        string? verificationCachePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The account directory is checked before the costly closure verification, so bad input
        // fails early; BindAccount checks it again.
        RequireAccountDirectory(options.AccountDataDirectory);
        var prepared = await PrepareInstallationAsync(
            options.InstallationDirectory,
            verificationCachePath,
            cancellationToken).ConfigureAwait(false);
        return BindAccount(options, prepared, cancellationToken);
    }

    public static Task<SuperCodePreparedInstallation> PrepareInstallationAsync(
        string installationDirectory, CancellationToken cancellationToken = default)
        => PrepareInstallationAsync(installationDirectory, verificationCachePath: null, cancellationToken);

    public static async Task<SuperCodePreparedInstallation> PrepareInstallationAsync(
        string installationDirectory, string? verificationCachePath, CancellationToken cancellationToken = default)
    {
        var verification = await Task.Run(
            () => SuperCodeClosureVerifier.VerifyAsync(installationDirectory, verificationCachePath, cancellationToken),
            cancellationToken).ConfigureAwait(false);
        // A failure without a reason code from the verifier is reported as manifest_invalid.
        if (!verification.Success || verification.Manifest is null)
        {
            throw Failure(verification.ReasonCode ?? "manifest_invalid", verification.RelativePath);
        }
        var manifest = verification.Manifest;
        // The manifest must name exactly these relative paths; any other value, even an equivalent
        // spelling, is reported as entry_missing.
        if (manifest.Entry != "bin/supercode-host"
            || manifest.Node != "runtime/node/bin/node"
            || manifest.ProfileTemplate != "profile/web"
            || manifest.Licenses != "licenses/THIRD_PARTY_NOTICES.md")
        {
            throw Failure("entry_missing");
        }
        // On success the verifier's closure is assumed to be present and is not null-checked.
        return new SuperCodePreparedInstallation(verification.VerifiedClosure!) { ContentHashReused = verification.ContentHashReused };
    }

    public static SuperCodeManifest BindAccount(
        SuperCodeRuntimeOptions options,
        SuperCodePreparedInstallation prepared,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(prepared);
        cancellationToken.ThrowIfCancellationRequested();
        // The account check runs before Take, so an invalid account directory leaves the prepared
        // installation unclaimed.
        var accountDirectory = RequireAccountDirectory(options.AccountDataDirectory);
        var closure = prepared.Take(options.InstallationDirectory);
        // The entry path is rebuilt from the fixed relative path required above, never read from
        // the manifest; the directory is stored as given and reused later by IsCurrentAsync.
        var cliEntry = Path.Combine(Path.GetFullPath(options.InstallationDirectory), "bin", "supercode-host");
        return new SuperCodeManifest(cliEntry, closure.Manifest, options.InstallationDirectory, accountDirectory, closure);
    }

    internal static string RequireAccountDirectory(string path)
    {
        // The path must be non-blank, fully qualified, already normalized and existing; e.g.
        // /u/x/../x/acct fails because GetFullPath returns /u/x/acct.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)
            || Path.GetFullPath(path) != path || !Directory.Exists(path))
        {
            throw new InvalidDataException("SuperCode 账号目录无效。");
        }
        // Every component from the directory itself up to the filesystem root is rejected if it is
        // a link.
        for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
        {
            if (directory.LinkTarget is not null) throw new InvalidDataException("SuperCode 账号目录包含符号链接。");
        }
        return path;
    }

    private static SuperCodeClosureException Failure(string reasonCode, string? relativePath = null)
    {
        // Codes without a message of their own, including manifest_invalid, get the generic
        // message; only file_extra puts the relative path into the text, and the given code is
        // kept in the exception unchanged.
        var message = reasonCode switch
        {
            "file_missing" or "entry_missing"
                => "SuperCode 闭包缺少必需文件，请重新安装或恢复完整应用包后重试。",
            "file_extra"
                => string.IsNullOrEmpty(relativePath)
                    ? "SuperCode 闭包包含清单外文件，请移除多余文件或重新安装应用包后重试。"
                    : $"SuperCode 闭包包含清单外文件（{relativePath}），请移除该文件或重新安装应用包后重试。",
            "hash_mismatch" or "size_mismatch"
                => "SuperCode 闭包文件与清单不一致，请重新安装或恢复完整应用包后重试。",
            "executable_mismatch"
                => "SuperCode 闭包文件执行权限与清单不一致，请重新安装应用包后重试。",
            "link_rejected"
                => "SuperCode 闭包包含符号链接或硬链接，请重新安装完整应用包后重试。",
            "platform_mismatch"
                => "SuperCode 闭包平台与本机不匹配，请安装适用于当前设备的版本。",
            "schema_mismatch"
                => "SuperCode 闭包清单版本不受支持，请升级或重新安装应用包。",
            "limits_exceeded"
                => "SuperCode 闭包超出文件数量或大小限制，请重新安装完整应用包后重试。",
            "path_unsafe"
                => "SuperCode 闭包路径不安全，请将应用移至常规目录或重新安装后重试。",
            "not_regular"
                => "SuperCode 闭包包含非普通文件，请重新安装完整应用包后重试。",
            _ => "SuperCode 闭包清单缺失或无效，请重新安装完整应用包后重试。"
        };
        return new SuperCodeClosureException(reasonCode, message, relativePath);
    }
}
