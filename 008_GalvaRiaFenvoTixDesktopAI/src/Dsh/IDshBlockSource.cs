namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Catalog of quote blocks and sorted pages of a block's securities.</summary>
internal interface IDshBlockSource
{
    bool IsAvailable { get; }
    Task<IReadOnlyList<DshBlock>> GetBlocksAsync(CancellationToken token);
    Task<DshSortedBlockPage> SortAsync(int block, int field, int order, int offset, int count, CancellationToken token);
}
