/*
 * Outcome of a sign prompt: completed, canceled or failed.
 */
namespace GalvaRia.Interface.Trade;

public enum ConditionSignPromptResult
{
    Completed,
    Canceled,
    Failed,
}
