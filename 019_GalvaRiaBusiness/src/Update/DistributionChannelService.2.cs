/*
 * Works out which distribution channel the running build belongs to and keeps that answer for the
 * life of the instance. The first read of CurrentChannel or ManifestPath runs ResolveChannel once
 * through a Lazy. ResolveChannel walks the candidate manifest paths, reads each one with
 * TryReadManifest, and maps the JSON "channel" text with TryParseChannel. If no candidate gives a
 * known channel, the result falls back on the operating system and the sandbox environment
 * variable, and ManifestPath stays null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.Util;
using System.Runtime.InteropServices;

namespace GalvaRia.Business.Update
{
    public sealed class DistributionChannelService : IDistributionChannelService
    {
        private const string ManifestFileName = "distribution-channel.json";
        private const string ChannelDevelopment = "development";
        private const string ChannelDeveloperId = "developer-id";
        private const string ChannelMacAppStore = "mac-app-store";
        private const string AppSandboxContainerId = "APP_SANDBOX_CONTAINER_ID";
        /// <summary>
        /// Holds the channel and the manifest path that produced it in one snapshot, so the two
        /// properties always agree; the default Lazy runs the resolver at most once, even with
        /// concurrent readers.
        /// </summary>
        private readonly Lazy<DistributionChannelSnapshot> _snapshot;

        public DistributionChannelService()
            : this(AppContext.BaseDirectory, RuntimeInformation.IsOSPlatform(OSPlatform.OSX), Environment.GetEnvironmentVariable)
        {
        }

        /// <summary>
        /// Takes the base directory, the macOS flag and the environment lookup as inputs, so
        /// resolution can run without touching the real process environment; nothing is read until
        /// a property is first accessed.
        /// </summary>
        internal DistributionChannelService(
            string baseDirectory,
            bool isMacOS,
            Func<string, string?> environmentReader)
        {
            _snapshot = new Lazy<DistributionChannelSnapshot>(() => ResolveChannel(baseDirectory, isMacOS, environmentReader));
        }

        public DistributionChannel CurrentChannel => _snapshot.Value.Channel;

        public string? ManifestPath => _snapshot.Value.ManifestPath;

        private static DistributionChannelSnapshot ResolveChannel(
            string? baseDirectory,
            bool isMacOS,
            Func<string, string?> environmentReader)
        {
            // Candidates are tried in order and the first manifest with a recognised channel wins,
            // so a file next to the binaries shadows the one under Resources.
            foreach (var candidatePath in GetCandidateManifestPaths(baseDirectory))
            {
                if (TryReadManifest(candidatePath, out var channel))
                {
                    LogHelper.Quote.LogInfo($"DistributionChannel manifest={candidatePath} channel={channel}");
                    return new DistributionChannelSnapshot(channel, candidatePath);
                }
            }

            // Fallback order: macOS with a non-blank sandbox container variable gives MacAppStore,
            // any other macOS run gives DeveloperId, and every other platform gives Development.
            if (isMacOS && !string.IsNullOrWhiteSpace(environmentReader(AppSandboxContainerId)))
            {
                return new DistributionChannelSnapshot(DistributionChannel.MacAppStore, null);
            }

            if (isMacOS)
            {
                return new DistributionChannelSnapshot(DistributionChannel.DeveloperId, null);
            }

            return new DistributionChannelSnapshot(DistributionChannel.Development, null);
        }

        private static IEnumerable<string> GetCandidateManifestPaths(string? baseDirectory)
        {
            var fullBaseDirectory = Path.GetFullPath(baseDirectory);

            // Example: with a base of App.app/Contents/MacOS the candidates are
            // App.app/Contents/MacOS/distribution-channel.json and then
            // App.app/Contents/Resources/distribution-channel.json.
            yield return Path.Combine(fullBaseDirectory, ManifestFileName);

            var contentsDirectory = new DirectoryInfo(fullBaseDirectory).Parent;
            // A root directory has no parent, and then only the first candidate is produced.
            if (contentsDirectory != null)
            {
                yield return Path.Combine(contentsDirectory.FullName, "Resources", ManifestFileName);
            }
        }

        private static bool TryReadManifest(string manifestPath, out DistributionChannel channel)
        {
            // The out value is set before any return, so callers see Development whenever the
            // result is false.
            channel = DistributionChannel.Development;
            if (!File.Exists(manifestPath))
            {
                return false;
            }

            try
            {
                var manifest = JsonHelper.DeserializeObjectByString<DistributionChannelManifest>(File.ReadAllText(manifestPath));
                // A parsed file whose channel is missing or unrecognised returns false, which lets
                // the caller move on to the next candidate instead of stopping here.
                return TryParseChannel(manifest?.Channel, out channel);
            }
            catch (Exception ex)
            {
                // Read and JSON errors are logged and treated like an absent file rather than
                // thrown to the caller.
                LogHelper.Quote.LogWarn($"DistributionChannel manifest read failed. path={manifestPath} err={ex.Message}");
                return false;
            }
        }

        private static bool TryParseChannel(string? rawChannel, out DistributionChannel channel)
        {
            channel = DistributionChannel.Development;
            // Trimming and lowercasing make " Mac-App-Store " match "mac-app-store"; a null value
            // becomes the empty string and falls to the default branch.
            var normalized = rawChannel?.Trim().ToLowerInvariant() ?? string.Empty;
            switch (normalized)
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

        private sealed record DistributionChannelSnapshot(DistributionChannel Channel, string? ManifestPath);

        /// <summary>
        /// Shape of the manifest JSON: a single "channel" string property.
        /// </summary>
        private sealed class DistributionChannelManifest
        {
            [JsonPropertyName("channel")]
            public string? Channel { get; set; }
        }
    }
}
