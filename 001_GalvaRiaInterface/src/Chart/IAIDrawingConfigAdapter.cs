/*
 * Interface that exports a drawing configuration fragment and applies key-value changes.
 */
namespace GalvaRia.Interface.Chart;

public interface IAIDrawingConfigAdapter
{
    object BuildAIStateFragment();
    /// <summary>
    /// Returns false when the change is not applied, with the reason in the out message.
    /// </summary>
    bool TryApplyAIConfig(string key, string value, out string message);
}
