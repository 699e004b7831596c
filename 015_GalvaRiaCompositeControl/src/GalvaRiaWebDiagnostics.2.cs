/*
 * Process-wide static switch, on by default, returned by ShouldEmitDiagnosticLog.
 */
namespace GalvaRia.CompositeControl;

internal static class GalvaRiaWebDiagnostics
{
    public static bool IsEnabled { get; set; } = true;

    public static bool ShouldEmitDiagnosticLog()
    {
        return IsEnabled;
    }
}
