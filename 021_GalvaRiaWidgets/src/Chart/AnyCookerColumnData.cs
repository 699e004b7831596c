/*
 * Describes one column as a field id, a native data pointer and a count.
 */
namespace GalvaRia.Widgets.Chart;

public struct AnyCookerColumnData
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public ulong Reserved1;
    public long FieldId;
    public nint Data;
    public long Count;
}
