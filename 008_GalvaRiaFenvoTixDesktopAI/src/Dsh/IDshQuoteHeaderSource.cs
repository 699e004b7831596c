namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Reads and rewrites the quotation board's column header.</summary>
internal interface IDshQuoteHeaderSource
{
    Task<DshHeaderSnapshot?> ReadAsync(Func<bool> isCurrent, CancellationToken token);
    /// <summary>Writes only if the header still matches expected; false otherwise.</summary>
    Task<bool> SaveAsync(DshHeaderSnapshot expected, IReadOnlyList<int> fieldIds, Func<bool> isCurrent,
        CancellationToken token);
}
