/*
 * Contract for a source that generates, describes and deletes Pine indicators by id, each async
 * call receiving an isCurrent callback and a cancellation token.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal interface IDshPineIndicatorSource
{
    bool IsAvailable { get; }
    /// <summary>
    /// Returns null unless an implementation overrides it.
    /// </summary>
    string? Preflight(string id, string name, string source, bool overlay) => null;
    Task<DshPineOutcome> GenerateAsync(string id, string name, string source, bool overlay, Func<bool> isCurrent, CancellationToken token);
    /// <summary>
    /// Defaults to a completed task holding null.
    /// </summary>
    Task<string?> DescribeAsync(string id, Func<bool> isCurrent, CancellationToken token) => Task.FromResult<string?>(null);
    Task<DshPineOutcome> DeleteAsync(string id, Func<bool> isCurrent, CancellationToken token);
}
