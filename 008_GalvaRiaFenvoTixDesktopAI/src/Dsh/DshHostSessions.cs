/*
 * Builds DshHostSession objects: the constructor keeps shared request APIs, an optional cookie
 * getter and a required feed, and Create joins them with per-call user, identity check, realtime
 * feed and desktop sources.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Thin FenvoTix factory, uses-only composition. It owns no login/subscription policy and
/// creates no ViewModel, View or TabItem.
/// </summary>
internal sealed class DshHostSessions
{
    private readonly IReadOnlyList<IDshHostRequestApi> _apis;
    private readonly Func<CancellationToken, Task<string?>>? _getCookie;

    public DshHostSessions(
        IDshRealtimeFeed feed,
        IReadOnlyList<IDshHostRequestApi> apis,
        Func<CancellationToken, Task<string?>>? getCookie)
    {
        _apis = apis;
        _getCookie = getCookie;
        // Only feed is null-checked; apis and getCookie are stored as given.
        Feed = feed ?? throw new ArgumentNullException(nameof(feed));
    }

    internal IDshRealtimeFeed Feed { get; }

    /// <summary>
    /// The navigation port is looked up through a delegate, so lookup is deferred to the session;
    /// the with-expression overrides CloudWarnAnalysis and LocalChat on the sources built from
    /// pendingDrawings.
    /// </summary>
    internal DshHostSession Create(
        string? userId,
        Func<bool>? isIdentityCurrent,
        IDshRealtimeFeed? realtime,
        DshPendingDrawings? pendingDrawings,
        DshCloudWarnAnalysis? cloudWarnAnalysis,
        DshLocalChatContexts? localChat)
        => new(
            userId,
            isIdentityCurrent,
            _getCookie,
            realtime,
            () => GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<GalvaRia.Interface.Capabilities.Ports.IWorkspaceReferenceNavigationPort>(),
            _apis,
            DshDesktopSources.CreateDesktopSources(pendingDrawings) with
            {
                CloudWarnAnalysis = cloudWarnAnalysis,
                LocalChat = localChat,
            });
}
