/*
 * Works out once per instance which distribution channel the app was shipped through, and where
 * that answer came from. The first read of either property runs ResolveChannel through a Lazy. It
 * tries manifest files in a fixed order and takes the first one whose channel value parses;
 * failing that, it falls back to the sandbox environment variable. Both properties share that one
 * snapshot, so the channel and the manifest path always agree, and later changes to files or the
 * environment are not seen.
 */
using System.Text.Json.Serialization;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Business.Update;

/// <summary>
/// 产品分发渠道服务
/// </summary>
public sealed class DistributionChannelService : IDistributionChannelService
{
    private const string ManifestFileName = "distribution-channel.json";
    private const string ChannelDevelopment = "development";
    private const string ChannelDeveloperId = "developer-id";
    private const string ChannelMacAppStore = "mac-app-store";
    private const string AppSandboxContainerId = "APP_SANDBOX_CONTAINER_ID";

    private readonly Lazy<DistributionChannelSnapshot> _snapshot;

    /// <summary>
    /// 创建分发渠道服务
    /// </summary>
    public DistributionChannelService()
        : this(AppPaths.InstallDir, Environment.GetEnvironmentVariable)
    {
    }

    internal DistributionChannelService(
        string baseDirectory,
        Func<string, string?> environmentReader)
    {
        // Deferring resolution keeps the constructor free of file and environment access. With the
        // default Lazy mode, the factory runs at most once even when the first reads happen
        // concurrently.
        _snapshot = new Lazy<DistributionChannelSnapshot>(() =>
            ResolveChannel(baseDirectory, environmentReader));
    }

    /// <inheritdoc />
    public DistributionChannel CurrentChannel => _snapshot.Value.Channel;

    /// <inheritdoc />
    public string? ManifestPath => _snapshot.Value.ManifestPath;

    private static DistributionChannelSnapshot ResolveChannel(
        string baseDirectory,
        Func<string, string?> environmentReader)
    {
        // Candidates are tried in order; a missing, unreadable or unrecognised manifest just moves
        // on to the next one.
        foreach (var manifestPath in GetCandidateManifestPaths(baseDirectory))
        {
            if (TryReadManifest(manifestPath, out var channel))
            {
                LogHelper.Quote.LogInfo($"DistributionChannel manifest={manifestPath} channel={channel}");
                return new DistributionChannelSnapshot(channel, manifestPath);
            }
        }

        // With no usable manifest, a non-blank sandbox container id means MacAppStore and the
        // manifest path stays null. Development can only come from a manifest.
        if (!string.IsNullOrWhiteSpace(environmentReader(AppSandboxContainerId)))
        {
            return new DistributionChannelSnapshot(DistributionChannel.MacAppStore, null);
        }

        return new DistributionChannelSnapshot(DistributionChannel.DeveloperId, null);
    }

    private static IEnumerable<string> GetCandidateManifestPaths(string baseDirectory)
    {
        // Example: base /a/b yields /a/b/distribution-channel.json, then
        // /a/Resources/distribution-channel.json. A filesystem root has no parent, so only the
        // first path is produced.
        var fullBaseDirectory = Path.GetFullPath(baseDirectory);
        yield return Path.Combine(fullBaseDirectory, ManifestFileName);

        // manifest 也可能位于上一级目录的 Resources 子目录中。
        var currentDirectory = new DirectoryInfo(fullBaseDirectory);
        var parentDirectory = currentDirectory.Parent;
        if (parentDirectory != null)
        {
            yield return Path.Combine(parentDirectory.FullName, "Resources", ManifestFileName);
        }
    }

    private static bool TryReadManifest(string manifestPath, out DistributionChannel channel)
    {
        channel = DistributionChannel.Development;
        // A missing file returns false without logging; only read or parse exceptions are warned
        // about.
        if (!File.Exists(manifestPath))
        {
            return false;
        }

        try
        {
            var text = File.ReadAllText(manifestPath);
            var manifest = JsonHelper.DeserializeObjectByString<DistributionChannelManifest>(text);
            return TryParseChannel(manifest?.Channel, out channel);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"DistributionChannel manifest read failed. path={manifestPath} err={ex.Message}");
            return false;
        }
    }

    private static bool TryParseChannel(string? rawChannel, out DistributionChannel channel)
    {
        channel = DistributionChannel.Development;
        // Trimming and lower-casing map " Mac-App-Store " to MacAppStore. Null becomes empty and,
        // like any unknown value, returns false so the caller tries the next candidate.
        var value = rawChannel?.Trim().ToLowerInvariant() ?? string.Empty;
        switch (value)
        {
            case ChannelDevelopment:
                channel = DistributionChannel.Development;
                return true;
            case ChannelDeveloperId:
                channel = DistributionChannel.DeveloperId;
                return true;
            case ChannelMacAppStore:
                channel = DistributionChannel.MacAppStore;
                return true;
            default:
                return false;
        }
    }

    private sealed class DistributionChannelManifest
    {
        [JsonPropertyName("channel")]
        public string? Channel { get; set; }
    }

    private sealed record DistributionChannelSnapshot(
        DistributionChannel Channel,
        string? ManifestPath);
}
