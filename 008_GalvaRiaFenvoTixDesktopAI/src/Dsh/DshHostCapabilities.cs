/*
 * Describes what a Dsh host offers as a JSON-serializable record: a fixed contract version of 1,
 * the host version, the names of supported requests, subscriptions and notifications, and a
 * realtime delivery mode. The internal constructor validates every input and keeps read-only
 * copies of the lists, so an instance never holds more than 128 requests, 32 subscriptions or 64
 * notifications. GetHostVersion reads a version string from assembly metadata.
 */
using System.Reflection;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;
using System.Text.Json.Serialization;
sealed record DshHostCapabilities
{
    internal const int MaxRequests = 128;
    internal const int MaxSubscriptions = 32;
    internal const int MaxNotifications = 64;

    private readonly string _hostVersion;
    private readonly IReadOnlyList<string> _requests;
    private readonly IReadOnlyList<string> _subscriptions;
    private readonly IReadOnlyList<string> _notifications;
    private readonly string _realtimeDelivery;
    [JsonPropertyName("version")]
    public int Version => 1;

    [JsonPropertyName("hostVersion")]
    public string HostVersion => _hostVersion;

    [JsonPropertyName("requests")]
        public IReadOnlyList<string> Requests => _requests;

    [JsonPropertyName("subscriptions")]
        public IReadOnlyList<string> Subscriptions => _subscriptions;

    [JsonPropertyName("notifications")]
        public IReadOnlyList<string> Notifications => _notifications;

    [JsonPropertyName("realtimeDelivery")]
        public string RealtimeDelivery => _realtimeDelivery;

    
    internal DshHostCapabilities(string hostVersion, IReadOnlyList<string> requests,
        IReadOnlyList<string> subscriptions, IReadOnlyList<string> notifications,
        string realtimeDelivery)
    {
        // The host version must be non-blank and at most MaxRequests (128) characters; the same
        // 128 limit also caps the length of each list item in ValidateList.
        if (string.IsNullOrWhiteSpace(hostVersion) || hostVersion.Length > MaxRequests)
            throw new ArgumentException("Invalid Dsh host version.", nameof(hostVersion));
        // Only these two exact, case-sensitive strings pass; anything else, including null,
        // throws.
        if (realtimeDelivery is not ("generation-sequence-v1" or "none"))
            throw new ArgumentException("Invalid Dsh realtime delivery contract.",
                nameof(realtimeDelivery));
        _hostVersion = hostVersion;
        _requests = ValidateList(requests, MaxRequests);
        _subscriptions = ValidateList(subscriptions, MaxSubscriptions);
        _notifications = ValidateList(notifications, MaxNotifications);
        _realtimeDelivery = realtimeDelivery;
    }
    /// <summary>
    /// Rejects a list that exceeds its maximum count or holds any blank or over-128-character name,
    /// then returns a read-only wrapper over a fresh array, so later changes to the caller's list
    /// do not reach the record.
    /// </summary>
    private static IReadOnlyList<string> ValidateList(IReadOnlyList<string> items, int maximum)
    {
        if (items.Count > maximum || items.Any(item =>
                string.IsNullOrWhiteSpace(item) || item.Length > MaxRequests))
            throw new ArgumentException("Invalid Dsh capability registration.", nameof(items));
        return Array.AsReadOnly(items.ToArray());
    }
    internal static string GetHostVersion()
    {
        Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(DshHostSession).Assembly;
        ResolveHostAssembly(ref assembly);
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0.0";
    }

    private static void ResolveHostAssembly(ref Assembly assembly)
    {
        assembly = typeof(DshHostSession).Assembly;
    }
}
