/*
 * Declares Hx data-type, version and conversion enums, and byte-packed layouts for a text-data
 * header and its items. Pack = 1 removes padding, so each struct's size is exactly the sum of its
 * field sizes.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.QuoteCore.Protocols;

internal enum HxDataType
{
    String = 1,
    Hxlong = 2,
    Double = 3,
    Int32 = 4,
    Binary = 5,
    /// <summary>
    /// This value does not follow the 1 to 5 run of the other members, so code must compare members
    /// by value rather than by position.
    /// </summary>
    Int32_Array = 241,
}

internal enum HxVersion
{
    /// <summary>
    /// No member has an explicit value, so V1_0 is 0 and UnKnow is 4.
    /// </summary>
    V1_0,
    V1_1,
    V1_2,
    V1_3,
    UnKnow,
}

internal enum HxLongConversion
{
    AsPush,
    AsResponse,
}

/// <summary>
/// The header is 30 + 2 + 2 + 2 = 36 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct UltiTextDataV1
{
    internal fixed byte SourceName[30];
    internal ushort LanguageID;
    internal ushort ItemCount;
    internal ushort ItemLength;
}

/// <summary>
/// The item header is seven ushorts (14 bytes) plus one uint (4 bytes), 18 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct UltiTextDataItemV1
{
    internal ushort total_size;
    internal ushort node_id;
    internal ushort parent_node_id;
    internal uint type;
    internal ushort name_length;
    internal ushort url_length;
    internal ushort extension_length;
    internal ushort appendix_length;
}

/// <summary>
/// Has the same field types in the same order as UltiTextDataItemV1, so it is also 18 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct InfoItem
{
    internal ushort TotalSize;
    internal ushort ID;
    internal ushort ParentID;
    internal uint InfoType;
    internal ushort NameLength;
    internal ushort UrlLength;
    internal ushort ExtraLength;
    internal ushort AppendixLength;
}
