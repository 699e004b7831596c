/*
 * Search source choice: ask the server first, or use the server only.
 */
namespace GalvaRia.Interface.Selection;

public enum KeyboardElfSearchSourceMode
{
    ServerFirst,
    ServerOnly,
}
