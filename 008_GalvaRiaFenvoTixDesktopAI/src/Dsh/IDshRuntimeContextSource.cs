namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>The host's runtime context (page, security, view) with a revision per change.</summary>
internal interface IDshRuntimeContextSource
{
    bool IsAvailable { get; }
    DshRuntimeContext Read();
    Task RefreshAsync(CancellationToken token);
    /// <summary>Dispose the returned handle to stop receiving change callbacks.</summary>
    IDisposable Observe(Action changed);
}
