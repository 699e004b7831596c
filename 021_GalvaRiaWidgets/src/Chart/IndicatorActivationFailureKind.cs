/*
 * Reasons indicator activation fails; Unavailable is default.
 */
namespace GalvaRia.Widgets.Chart;

internal enum IndicatorActivationFailureKind
{
    Unavailable,
    FormulaParseFailed,
    SourceDecryptionFailed,
    EngineUnavailable
}
