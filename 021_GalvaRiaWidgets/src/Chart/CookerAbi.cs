/*
 * Describes one cooker output in a sequential layout for native interop, with integer fields and a
 * fixed name buffer read as UTF-8.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.Widgets.Chart;

[StructLayout(LayoutKind.Sequential)]
public struct AnyCookerOutputInfo
{
    public const int NameBufferSize = 64;

    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public int OutputIndex;
    public long FieldId;
    public long ValueCount;
    public long ValueBegin;
    public int Flags;

    /// <summary>
    /// Stored inline as 64 single bytes, not as a pointer to a string.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = NameBufferSize, ArraySubType = UnmanagedType.U1)]
    internal byte[] NameBytes;

    public readonly string Name => CookerParser.DecodeUtf8FixedString(NameBytes);
}
