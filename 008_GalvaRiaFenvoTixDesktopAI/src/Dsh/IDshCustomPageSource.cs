namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Lists, creates, renames and deletes the user's own workspace pages.</summary>
internal interface IDshCustomPageSource
{
    bool IsAvailable { get; }
    Task<IReadOnlyList<DshCustomPage>?> ListAsync(Func<bool> isCurrent, CancellationToken token);
    Task<DshCustomPageOutcome> CreateAsync(string name, Func<bool> isCurrent, CancellationToken token);
    Task<DshCustomPageOutcome> RenameAsync(string id, string name, Func<bool> isCurrent, CancellationToken token);
    Task<DshCustomPageOutcome> DeleteAsync(string id, Func<bool> isCurrent, CancellationToken token);
}

/// <summary>Names and activates the user's own pages for layout and information requests.</summary>
internal interface IDshCustomPageNavigator
{
    IReadOnlyList<string> PageNames();
    Task<DshCustomPageOutcome> ActivateAsync(string key, Func<bool> isCurrent, CancellationToken token);
}
