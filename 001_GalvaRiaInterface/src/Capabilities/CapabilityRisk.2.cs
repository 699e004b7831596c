/*
 * Four capability risk categories, declared from read-only through sensitive operation.
 */
namespace GalvaRia.Interface.Capabilities;

public enum CapabilityRisk
{
    ReadOnly,
    UiMutation,
    PreferenceMutation,
    SensitiveOperation
}
