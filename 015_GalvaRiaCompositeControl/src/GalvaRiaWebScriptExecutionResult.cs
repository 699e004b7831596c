using System.Collections.Concurrent;
using System.Text.Json;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Outcome of a web script execution.
/// </summary>
/// <param name="Status">The execution status.</param>
/// <param name="Reason">The reason reported with the status.</param>
public readonly record struct GalvaRiaWebScriptExecutionResult(GalvaRiaWebScriptExecutionStatus Status, string Reason)
{
    /// <summary>
    /// Only Delivered counts; every other status is false, whatever the Reason.
    /// </summary>
    public bool IsDelivered => Status == GalvaRiaWebScriptExecutionStatus.Delivered;
}
