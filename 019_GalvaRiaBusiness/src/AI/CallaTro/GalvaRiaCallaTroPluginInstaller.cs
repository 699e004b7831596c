using System.Text.Json;
using GalvaRia.Business.AI.Capabilities;
using GalvaRia.Interface.AI.CallaTro.Models;
using GalvaRia.Util;
using GalvaRia.Logging;

namespace GalvaRia.Business.AI.CallaTro;

/// <summary>
/// Installs and keeps the GalvaRia-CallaTro client-plugin manifest synchronised.
/// </summary>
/// <param name="callaTroApi">The CallaTro API instance.</param>
/// <param name="runtimeSettingsManager">The CallaTro runtime settings manager.</param>
public sealed class GalvaRiaCallaTroPluginInstaller(
    CallaTroApi callaTroApi,
    CallaTroRuntimeSettingsManager runtimeSettingsManager) : IDisposable
{
    private const string PluginId = "galvaria";
    private readonly CallaTroApi _callaTroApi = callaTroApi ?? throw new ArgumentNullException(nameof(callaTroApi));
    private readonly CallaTroRuntimeSettingsManager _runtimeSettingsManager =
        runtimeSettingsManager ?? throw new ArgumentNullException(nameof(runtimeSettingsManager));
    private readonly SemaphoreSlim _installGate = new(1, 1);
    private string? _installedBaseUrl;

    /// <summary>
    /// Writes and installs the GalvaRia client-plugin manifest when it is absent or stale.
    /// </summary>
    /// <param name="callaTroBaseUrl">The managed CallaTro base URL used for installation fingerprinting.</param>
    /// <param name="cancellationToken">The operation cancellation token.</param>
    /// <returns>A task representing the operation.</returns>
    public async Task EnsureInstalledAsync(string callaTroBaseUrl, CancellationToken cancellationToken = default)
    {
        // One install at a time, so two callers cannot both write the manifest and call
        // InstallPluginAsync for the same URL.
        await _installGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The cache is per URL and ignores case; any other base URL, or the first call,
            // triggers a full reinstall.
            if (string.Equals(_installedBaseUrl, callaTroBaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The directory comes from the current runtime settings, not from the URL, so a
            // data-dir change alone does not trigger a reinstall here.
            var pluginDirectory = BuildPluginDirectory(_runtimeSettingsManager.GetCurrent());
            Directory.CreateDirectory(pluginDirectory);
            JsonHelper.SaveJsonFileAllType(BuildPluginManifest(), Path.Combine(pluginDirectory, "plugin.json"));
            // The manifest file must exist on disk before CallaTro is asked to install the
            // directory.
            await _callaTroApi.InstallPluginAsync(pluginDirectory, cancellationToken).ConfigureAwait(false);
            // Set only after a successful install, so a throwing install is retried on the next
            // call.
            _installedBaseUrl = callaTroBaseUrl;
            LogHelper.Quote.LogInfo("[GalvaRiaCallaTroPluginInstaller] GalvaRia CallaTro plugin installed into CallaTro.");
        }
        finally
        {
            _installGate.Release();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _installGate.Dispose();
    }

    /// <summary>
    /// Builds the GalvaRia client-plugin manifest directory path.
    /// </summary>
    /// <param name="runtimeSettings">The current runtime settings.</param>
    internal static string BuildPluginDirectory(CallaTroRuntimeSettings runtimeSettings)
    {
        return Path.Combine(
            CallaTroRuntimePaths.ResolveDataDir(runtimeSettings),
            "plugins",
            PluginId);
    }

    /// <summary>
    /// Builds the CallaTro client-plugin manifest for GalvaRia.
    /// </summary>
    internal static object BuildPluginManifest()
    {
        // Expose host tools GalvaRia actually implements.
        var capabilities = CapabilityCatalog.GetManifestCapabilities();
        // One tool entry per catalog capability; the host tool name equals the tool name.
        var tools = new List<object>(capabilities.Count);
        foreach (var (CapabilityName, ClientMetadataName) in capabilities)
        {
            var name = CapabilityName;
            var meta = ClientMetadataName;
            tools.Add(new
            {
                name,
                host_tool = name,
                metadata = meta,
            });
        }

        // The field names here form the manifest schema CallaTro reads, so renaming an anonymous
        // member changes the JSON key.
        return new
        {
            id = PluginId,
            author = "GalvaRia",
            version = "0.2.0",
            description =
                "Expose GalvaRia host tool/resource capabilities to CallaTro through the client-host bridge; no standalone MCP gateway.",
            commands = Array.Empty<object>(),
            tools,
            permissions = new[]
            {
                "network:localhost",
                "galvaria:read",
                "galvaria:host-local-ui"
            },
            llm_instructions = new[]
            {
                "When running inside CallaTro, use GalvaRia capabilities through its client-host bridge rather than a standalone MCP server.",
                "Never execute live trading actions directly; use proposal or GalvaRia-native confirmation flows."
            }
        };
    }
}
