/*
 * None is the last member, so default(KeyAction) is KeyDown, not None.
 */
namespace GalvaRia.Widgets.StreamingListBase;

public enum KeyAction
{
    KeyDown,
    KeyUp,
    PageDown,
    PageUp,
    Filter,
    Subscribe,
    None
}
