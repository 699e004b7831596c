/*
 * Remembers the last mode and width pair; TryRecord returns true only when a pair differs exactly
 * from the previous one, dropping repeats.
 */
namespace GalvaRia.Product.Shell.Copilot;

internal sealed class CopilotLayoutChangeGate
{
    private (string Mode, double WidthDip)? _last;

    internal bool TryRecord(string mode, double widthDip)
    {
        var current = (mode, widthDip);
        if (_last is var previous && previous.HasValue && previous.Value == current)
        {
            return false;
        }

        _last = current;
        return true;
    }
}
