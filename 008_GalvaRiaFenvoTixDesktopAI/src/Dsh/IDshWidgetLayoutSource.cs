namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Reads and edits the component layout of workspace pages. Every call is checked against
/// isCurrent so a superseded request changes nothing.
/// </summary>
internal interface IDshWidgetLayoutSource
{
    bool IsAvailable { get; }
    /// <summary>A null page name means the page that is shown now.</summary>
    Task<IReadOnlyList<DshComponentNode>?> ListComponentsAsync(string? pageName, Func<bool> isCurrent,
        CancellationToken token);
    Task<DshLayoutOutcome> InsertAsync(string name, string pageName, string position, string targetId,
        Func<bool> isCurrent, CancellationToken token);
    Task<DshLayoutOutcome> MoveAsync(string sourceId, string targetId, string pageName, string position,
        Func<bool> isCurrent, CancellationToken token);
    Task<DshLayoutOutcome> RemoveAsync(string componentId, string pageName, Func<bool> isCurrent,
        CancellationToken token);
}

/// <summary>Optional: reads one component's configuration and data.</summary>
internal interface IDshComponentDataSource
{
    Task<DshComponentDataResult> ReadComponentDataAsync(string? id, string? name, string? module,
        bool includeConfig, bool includeData, Func<bool> isCurrent, CancellationToken token);
}

/// <summary>Optional: stacks two components as tabs, prepared first and then executed.</summary>
internal interface IDshComponentTabStackSource
{
    Task<DshComponentTabStackPlan?> PrepareStackAsync(string sourceId, string targetId, Func<bool> isCurrent,
        CancellationToken token);
    Task<DshLayoutOutcome> StackAsync(DshComponentTabStackPlan plan, Func<bool> isCurrent,
        CancellationToken token);
}

/// <summary>Optional: lists and closes floating component windows.</summary>
internal interface IDshFloatingComponentSource
{
    Task<IReadOnlyList<DshComponentNode>> ListFloatingAsync(Func<bool> isCurrent, CancellationToken token);
    Task<DshFloatingClosePlan?> PrepareFloatingCloseAsync(string id, Func<bool> isCurrent, CancellationToken token);
    Task<DshLayoutOutcome> CloseFloatingAsync(DshFloatingClosePlan plan, Func<bool> isCurrent,
        CancellationToken token);
}
