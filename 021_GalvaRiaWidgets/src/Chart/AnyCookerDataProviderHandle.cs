/*
 * Holds a native vtable pointer, a thread-safety flag and reserved fields.
 */
namespace GalvaRia.Widgets.Chart;

public struct AnyCookerDataProviderHandle
{
    public int Size;
    public int AbiVersion;
    public nint VTable;
    public int ThreadSafe;
    public int Reserved0;
    public ulong Reserved1;
    public ulong Reserved2;
}
