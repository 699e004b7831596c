/*
 * Subclasses Avalonia's ToggleButton without adding any members of its own.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace GalvaRia.UI;

public class CuteToggleButton : ToggleButton
{
}
