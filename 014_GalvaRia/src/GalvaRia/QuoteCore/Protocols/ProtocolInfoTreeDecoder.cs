/*
 * Decodes a V1 info tree payload into a flat list of items in payload order. After a 4-byte
 * prefix, a PackedBlockHeader gives the node count. That many PackedMarketRecord headers follow,
 * each trailed by its Name, Url, Extension and Appendix bytes. Any truncation stops decoding and
 * returns the items read so far.
 */
using System.Collections.Generic;
using App.Core;
using App.Interop;

namespace GalvaRia.QuoteCore.Protocols;

public static class ProtocolInfoTreeDecoder
{
    /// <summary>
    /// Parses the raw binary payload of a V1 info tree command body.
    /// </summary>
    public static unsafe List<ProtocolInfoTreeItem> DecodeV1(byte[] payload)
    {
        var result = new List<ProtocolInfoTreeItem>();

        // A payload of four bytes or fewer holds nothing after the prefix and gives an empty list.
        if (payload is null || payload.Length <= 4)
            return result;

        fixed (byte* p = payload)
        {
            byte* end = p + payload.Length;

            // skip the 4-byte prefix
            PackedBlockHeader* fixedLen = (PackedBlockHeader*)(p + 4);
            if (end - (byte*)fixedLen < sizeof(PackedBlockHeader))
                return result;

            ushort nodeCount = fixedLen->Length;

            // the node records start right after the header
            PackedMarketRecord* infoPtr = (PackedMarketRecord*)(fixedLen + 1);

            for (int i = 0; i < nodeCount; i++)
            {
                if (end - (byte*)infoPtr < sizeof(PackedMarketRecord))
                    break;

                long nameLength = infoPtr->Reserved2;
                long urlLength = infoPtr->Reserved3;
                long extLength = infoPtr->Version;
                long appendixLength = infoPtr->Reserved4;
                // The four lengths are summed as long and checked against the bytes left after
                // this record header, so none of the four string reads can run past the end of the
                // payload.
                if (nameLength < 0 || urlLength < 0 || extLength < 0 || appendixLength < 0 ||
                    nameLength + urlLength + extLength + appendixLength > end - (byte*)(infoPtr + 1))
                    break;

                // the four string payloads are concatenated immediately
                // after each record header, in order: Name, Url, Extension, Appendix
                byte* namePtr = (byte*)(infoPtr + 1);
                byte* urlPtr = namePtr + infoPtr->Reserved2;
                byte* extPtr = urlPtr + infoPtr->Reserved3;
                byte* appendixPtr = extPtr + infoPtr->Version;

                var item = new ProtocolInfoTreeItem
                {
                    NodeId = infoPtr->Reserved1,
                    ParentNodeId = infoPtr->Status,
                    Type = infoPtr->Sequence,
                    Name = BufferHelper.ReadString(namePtr, TextEncodings.Encoding, (int)infoPtr->Reserved2),
                    Url = BufferHelper.ReadString(urlPtr, TextEncodings.Encoding, (int)infoPtr->Reserved3),
                    Extension = BufferHelper.ReadString(extPtr, TextEncodings.Encoding, (int)infoPtr->Version),
                    Appendix = BufferHelper.ReadString(appendixPtr, TextEncodings.Encoding, (int)infoPtr->Reserved4),
                };

                // After adding, the pointer moves past the appendix bytes, because the next record
                // follows with no padding.
                result.Add(item);

                // move to the next header
                infoPtr = (PackedMarketRecord*)(appendixPtr + infoPtr->Reserved4);
            }
        }

        return result;
    }
}

/// <summary>
/// One decoded node. NodeId comes from Reserved1, ParentNodeId from Status and Type from Sequence,
/// so items can be linked to one another by id.
/// </summary>
public sealed class ProtocolInfoTreeItem
{
    public ushort NodeId { get; set; }
    public ushort ParentNodeId { get; set; }
    public uint Type { get; set; }
    public string Name { get; set; }
    public string Url { get; set; }
    public string Extension { get; set; }
    public string Appendix { get; set; }
}
