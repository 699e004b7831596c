/*
 * Result records pairing a success flag and a message, with chart insertion adding a code and a
 * market.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public sealed record WorkspaceWidgetMutationResult(bool Success, string Message);

public sealed record WorkspaceChartInsertionResult(
    bool Success,
    string Message,
    string Code,
    string Market);
