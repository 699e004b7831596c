namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Inspects the host's windows and runs one UI action on an inspected element.</summary>
internal interface IDshUiAutomationSource
{
    bool IsAvailable { get; }
    Task<DshUiInspectResult> InspectAsync(string windowTarget, string filterType, Func<bool> isCurrent,
        CancellationToken token);
    Task<DshUiActionResult> ExecuteAsync(DshUiActionRequest request, Func<bool> isCurrent, CancellationToken token);
}

/// <summary>Optional: applies a table action to the main window's quote table.</summary>
internal interface IDshQuoteTableSource
{
    Task<DshTableResult> ApplyTableActionAsync(DshTableAction action, Func<bool> isCurrent, CancellationToken token);
}
