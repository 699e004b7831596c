/*
 * Builds this desktop product's update settings and decides whether the app may update itself.
 * Load reads an optional JSON file from a Resources folder beside the install directory and never
 * throws: a missing or failing read, or a null result, gives an empty configuration whose
 * BundleIdentifier is null. CreateProductConfiguration combines that identifier with fixed
 * bundle-relative package paths. The policy reads the current channel, an environment variable and
 * a constructor flag again on each property access.
 */
using System.Text.Json.Serialization;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.Util;

#nullable enable

namespace GalvaRia.FenvoTix.Desktop.AI;

internal sealed class AiUpdateReleaseConfiguration
{
    internal const string ProductCode = "AnyBuddy";

    [JsonPropertyName("bundleIdentifier")]
    public string? BundleIdentifier { get; init; }

    internal static AiUpdateReleaseConfiguration Load(string installDirectory)
    {
        try
        {
            // The path climbs one level from installDirectory, so '/X/Contents/MacOS' resolves to
            // '/X/Contents/Resources/distribution-channel.json'.
            var path = Path.GetFullPath(Path.Combine(
                installDirectory,
                "..",
                "Resources",
                "distribution-channel.json"));
            // A successful read that yields null still falls back to a fresh empty instance.
            return JsonHelper.TryReadJsonFileData<AiUpdateReleaseConfiguration>(path, out var config)
                   ? config ?? new()
                   : new();
        }
        catch (Exception exception)
        {
            // Only the exception's type name is logged, and the caller gets the empty
            // configuration.
            LogHelper.Quote.LogWarn($"[Update] Release configuration unavailable: {exception.GetType().Name}");
            return new();
        }
    }

    /// <summary>
    /// All paths are relative to the bundle root; BundleIdentifier is the only value taken from the
    /// loaded file.
    /// </summary>
    internal UpdateProductConfiguration CreateProductConfiguration(string displayName) => new(
        ProductCode,
        displayName,
        "ai")
    {
        BundleIdentifier = BundleIdentifier,
        RequireStartupConfirmation = true,
        PackageValidatorExecutable = "Contents/MacOS/ai/super-code/runtime/node/bin/node",
        PackageValidatorScript = "Contents/Resources/updater/verify-dsh-package.mjs",
        DeltaTool = "Contents/Helpers/GalvaRiaBinaryDelta",
        DeltaPublicKey = "Contents/Resources/updater/delta-public-key.pem",
        RequiredPackageMarkers = new Dictionary<string, string>
        {
            ["Contents/Resources/galvaria-ai-runtime"] = "dsh"
        }
    };
}

internal sealed class AiProductUpdatePolicy : IUpdatePolicy
{
    private readonly IDistributionChannelService _channelService;
    private readonly bool _isPackagedApplication;

    public AiProductUpdatePolicy(IDistributionChannelService channelService, bool isPackagedApplication)
    {
        _channelService = channelService;
        _isPackagedApplication = isPackagedApplication;
    }

    public DistributionChannel Channel => _channelService.CurrentChannel;

    /// <summary>
    /// True on that channel, or on any channel when the environment variable holds a non-blank
    /// value.
    /// </summary>
    public bool IsAppStoreManaged => Channel == DistributionChannel.MacAppStore ||
                                    !string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID"));

    public bool SupportsSelfUpdate => _isPackagedApplication && !IsAppStoreManaged;

    /// <summary>
    /// The message does not check SupportsSelfUpdate, so callers decide when to show it.
    /// </summary>
    public string UnsupportedMessage =>
        IsAppStoreManaged
            ? "当前版本由 App Store 管理更新"
            : "当前运行目录不是应用安装包，无法覆盖安装";

    public string SettingsStatusText => UnsupportedMessage;
}
