namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Searches and opens the pages and components the host can show.</summary>
internal interface IDshInformationSource
{
    bool IsAvailable { get; }
    IReadOnlyList<DshInformationItem> Search(IReadOnlyList<string> keywords, string type, int limit);
    Task<DshInformationOpenResult> OpenAsync(DshInformationItem item, Func<bool> isCurrent, CancellationToken token);
}

internal enum DshInformationOpenResult
{
    Opened,
    NotFound,
    Ambiguous,
    Unavailable,
    Failed
}
