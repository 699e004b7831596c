/*
 * Decides whether a query-string request can go out as one piece or must be cut into several
 * chunks, each within MaxChunkBytes. Split parses and measures the request, then returns it whole,
 * rejects it, or splits one comma-separated field into byte-bounded groups. Each group becomes a
 * full query with the other fields copied. SplitResult carries the chunk strings, their byte
 * lengths, counts, keys and reason text, built by its constructor or by the CreateSingle and
 * CreateRejected shortcuts.
 */
namespace App.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using global::App.Interop;
using global::App.Strings;
using GalvaRia.QuoteCore.Metadata;
using GalvaRia.QuoteCore.Protocols;

internal static class RequestSplitter
{
    /// <summary>
    /// Byte ceiling for one sent query, measured with TextEncodings.Encoding.
    /// </summary>
    internal const int MaxChunkBytes = 24576;
    internal const int MaxChunkCount = 8;
    internal static SplitResult Split(string requestString)
    {
        IDictionary<string, string> dictionary = QueryStringCodec.ParseQuery(requestString);
        string primaryKey = GetValueOrEmpty(dictionary, StringDecoder.GetString40());
        string secondaryKey = GetValueOrEmpty(dictionary, StringDecoder.GetString80());
        // With no primary key nothing is split. CreateSingle receives the oversize test as its
        // packed argument, which it stores as IsRejected.
        if (string.IsNullOrWhiteSpace(primaryKey))
        {
            var byteCount = GetByteCount(requestString);
            return SplitResult.CreateSingle(requestString, byteCount, primaryKey, secondaryKey, byteCount > MaxChunkBytes, StringDecoder.GetString321());
        }
        // Sets this field to the widest positive int text before measuring, so totalBytes and the
        // later remainder size include it at that length. Each chunk query removes the field
        // again.
        dictionary[StringDecoder.GetString302()] = int.MaxValue.ToString();
        int totalBytes = GetByteCount(QueryStringCodec.BuildQuery(dictionary));
        // These counts come from CommaCounter and are only copied into the result.
        int requestType = CommaCounter.CountItems(GetValueOrEmpty(dictionary, StringDecoder.GetString72()));
        int requestNumber = CommaCounter.CountItems(GetValueOrEmpty(dictionary, StringDecoder.GetString77()));
        // 196608 is MaxChunkCount × MaxChunkBytes (8 × 24576). Larger requests are rejected at
        // once with an estimated chunk count.
        if (totalBytes > 196608)
        {
            return SplitResult.CreateRejected(totalBytes, requestType, requestNumber, GetChunkCount(totalBytes), primaryKey, secondaryKey, StringDecoder.GetString322());
        }
        if (totalBytes <= MaxChunkBytes)
        {
            return SplitResult.CreateSingle(requestString, totalBytes, primaryKey, secondaryKey, packed: false, string.Empty);
        }
        if (!dictionary.TryGetValue(StringDecoder.GetString72(), out string? value) || string.IsNullOrWhiteSpace(value))
        {
            return SplitResult.CreateSingle(requestString, totalBytes, primaryKey, secondaryKey, packed: true, StringDecoder.GetString323());
        }
        // Values holding parentheses or semicolons are not split at commas and are returned whole.
        if (value.IndexOf('(') >= 0 || value.IndexOf(')') >= 0 || value.IndexOf(';') >= 0)
        {
            return SplitResult.CreateSingle(requestString, totalBytes, primaryKey, secondaryKey, packed: true, StringDecoder.GetString324());
        }
        string[] array = value.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (array.Length <= 1)
        {
            return SplitResult.CreateSingle(requestString, totalBytes, primaryKey, secondaryKey, packed: true, StringDecoder.GetString325());
        }
        // Emptying the split field measures every other byte a chunk must repeat. The rest of
        // MaxChunkBytes is the room left for each group's items.
        dictionary[StringDecoder.GetString72()] = string.Empty;
        int remainderBytes = GetByteCount(QueryStringCodec.BuildQuery(dictionary));
        int maximumSendingPartBytes = MaxChunkBytes - remainderBytes;
        if (maximumSendingPartBytes <= 0)
        {
            return SplitResult.CreateSingle(requestString, totalBytes, primaryKey, secondaryKey, packed: true, StringDecoder.GetString326());
        }
        List<List<string>> itemGroups = new List<List<string>>();
        List<string> currentGroup = new List<string>();
        int currentGroupBytes = 0;
        // Greedy packing with one byte counted per separator. Example: room 100, parts of 60, 30
        // and 20 bytes: 60 starts a group, 60+1+30=91 fits, 91+1+20=112 does not, so 20 starts a
        // second group. One part that is larger than the room on its own stops the split.
        foreach (string part in array)
        {
            int partBytes = GetByteCount(part);
            if (partBytes > maximumSendingPartBytes)
            {
                return SplitResult.CreateSingle(requestString, totalBytes, primaryKey, secondaryKey, packed: true, StringDecoder.GetString327());
            }
            int separatorBytes = ((currentGroup.Count != 0) ? 1 : 0);
            if (currentGroup.Count > 0 && currentGroupBytes + separatorBytes + partBytes > maximumSendingPartBytes)
            {
                itemGroups.Add(currentGroup);
                currentGroup = new List<string>();
                currentGroupBytes = 0;
                separatorBytes = 0;
            }
            currentGroup.Add(part);
            currentGroupBytes += separatorBytes + partBytes;
        }
        if (currentGroup.Count > 0)
        {
            itemGroups.Add(currentGroup);
        }
        // If every part fit in one group, splitting gains nothing, so the original request is
        // returned whole.
        if (itemGroups.Count <= 1)
        {
            return SplitResult.CreateSingle(requestString, totalBytes, primaryKey, secondaryKey, packed: true, StringDecoder.GetString328());
        }
        if (itemGroups.Count > MaxChunkCount)
        {
            return SplitResult.CreateRejected(totalBytes, array.Length, requestNumber, itemGroups.Count, primaryKey, secondaryKey, StringDecoder.GetString329());
        }
        List<string> chunkQueries = new List<string>(itemGroups.Count);
        List<int> chunkLengths = new List<int>(itemGroups.Count);
        foreach (List<string> item in itemGroups)
        {
            // Copies the working dictionary, which has the split field emptied and the size field
            // set. It then fills in this group's items and removes the size field.
            Dictionary<string, string> chunkDictionary = new Dictionary<string, string>(dictionary, StringComparer.Ordinal)
            {
                [StringDecoder.GetString72()] = string.Join(StringDecoder.GetString69(), item)
            };
            chunkDictionary.Remove(StringDecoder.GetString302());
            string chunkQuery = QueryStringCodec.BuildQuery(chunkDictionary);
            chunkQueries.Add(chunkQuery);
            chunkLengths.Add(GetByteCount(chunkQuery));
        }
        // The ninth and tenth arguments set IsRejected and IsSplit to true. FieldCount holds the
        // number of split items.
        return new SplitResult(chunkQueries, chunkLengths, totalBytes, array.Length, requestNumber, itemGroups.Count, primaryKey, secondaryKey, true, true, false, string.Empty, string.Empty);
    }

    private static int GetByteCount(string value)
    {
        // Null counts as an empty string, giving 0 bytes.
        return TextEncodings.Encoding.GetByteCount(value ?? string.Empty);
    }

    private static string GetValueOrEmpty(IDictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var value))
        {
            return string.Empty;
        }
        return value;
    }

    /// <summary>
    /// Ceiling division. Example: 30000 bytes gives 30000/24576 = 1 with a remainder, so 2; 49152
    /// gives exactly 2.
    /// </summary>
    private static int GetChunkCount(int byteCount)
    {
        var chunkCount = byteCount / MaxChunkBytes;
        if (byteCount % MaxChunkBytes != 0)
        {
            return chunkCount + 1;
        }
        return chunkCount;
    }
}

internal sealed class SplitResult
{
    private readonly IReadOnlyList<string> _chunks;
    private readonly IReadOnlyList<int> _chunkLengths;
    private readonly int _totalBytes;
    private readonly int _fieldCount;
    private readonly int _rowCount;
    private readonly int _chunkCount;
    private readonly string _primaryKey;
    private readonly string _secondaryKey;
    private readonly bool _isRejected;
    private readonly bool _isSplit;
    private readonly bool _overflowed;
    private readonly string _note;
    private readonly string _rejectReason;
    internal IReadOnlyList<string> Chunks => _chunks;
    internal IReadOnlyList<int> ChunkLengths => _chunkLengths;
    internal int TotalBytes => _totalBytes;
    internal int FieldCount => _fieldCount;
    internal int RowCount => _rowCount;
    internal int ChunkCount => _chunkCount;
    internal string PrimaryKey => _primaryKey;
    internal string SecondaryKey => _secondaryKey;
    internal bool IsRejected => _isRejected;
    internal bool IsSplit => _isSplit;
    internal bool Overflowed => _overflowed;
    internal string Note => _note;

    internal string RejectReason => _rejectReason;

    internal SplitResult(IReadOnlyList<string> chunks, IReadOnlyList<int> chunkLengths, int totalBytes, int fieldCount, int rowCount, int chunkCount, string primaryKey, string secondaryKey, bool isRejected, bool isSplit, bool overflowed, string note, string rejectReason)
    {
        _chunks = chunks;
        _chunkLengths = chunkLengths;
        _totalBytes = totalBytes;
        _fieldCount = fieldCount;
        _rowCount = rowCount;
        _chunkCount = chunkCount;
        _primaryKey = primaryKey;
        _secondaryKey = secondaryKey;
        _isRejected = isRejected;
        _isSplit = isSplit;
        _overflowed = overflowed;
        _note = note;
        _rejectReason = rejectReason;
    }

    /// <summary>
    /// Wraps one unsplit request. The packed argument is stored as IsRejected, reason as
    /// RejectReason, and the field and row counts are 0.
    /// </summary>
    internal static SplitResult CreateSingle(string chunk, int byteCount, string primaryKey, string secondaryKey, bool packed, string reason)
    {
        return new SplitResult(new string[1] { chunk }, new int[1] { byteCount }, byteCount, 0, 0, 1, primaryKey, secondaryKey, packed, false, false, string.Empty, reason);
    }

    /// <summary>
    /// No chunks. IsRejected and Overflowed are true, and the reason is stored as Note, not
    /// RejectReason.
    /// </summary>
    internal static SplitResult CreateRejected(int totalBytes, int fieldCount, int rowCount, int chunkCount, string primaryKey, string secondaryKey, string reason)
    {
        return new SplitResult(Array.Empty<string>(), Array.Empty<int>(), totalBytes, fieldCount, rowCount, chunkCount, primaryKey, secondaryKey, true, false, true, reason, string.Empty);
    }
}
