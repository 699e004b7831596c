/*
 * Wraps a received V3 response pack. The ResponseData reader built from that pack supplies the
 * command, headers, body format, offsets and bytes, and when no reader is set the properties fall
 * back to empty or default values. The body can be read as text, as a payload unpacked according
 * to the report flag, or as quote files cached per option set. ReadPushRoute chooses a route from
 * the command and headers. FromBinaryPack clears all caches so that a reused instance doesn't
 * return data from an earlier pack.
 */
using System.Runtime.CompilerServices;
using App.Core;
using App.Interop;
using GalvaRia.QuoteCore.Metadata;

namespace GalvaRia.QuoteCore.Protocols;

/// <summary>
///     数据交换协议V3数据回包成功报文
/// </summary>
public abstract class ProtocolDataResponseV3 : DataResponse
{
    private IReadOnlyList<QuoteDecodedFile> _hqFilesForTable;
    private IReadOnlyList<QuoteDecodedFile> _hqFilesSnapshot;
    private QuoteDecodeOptions _hqFilesForTableOptions;
    private QuoteDecodeOptions _hqFilesSnapshotOptions;
    private byte[] _decompressedPayload;
    private ResponseData _v3Reader;

    /// <summary>
    ///     读取推送路由信息
    /// </summary>
    /// <returns></returns>
    public ProtocolPushRoute ReadPushRoute()
    {
        // For this command, the route comes from two headers. A missing or empty key header falls
        // back to a decoded default, and a missing value becomes empty.
        if (Command == ProtocolResources.StringDecoder.GetString388())
        {
            Headers.TryGetValue(ProtocolResources.StringDecoder.GetString389(), out var routeKey);
            Headers.TryGetValue(ProtocolResources.StringDecoder.GetString194(), out var routeValue);
            return ProtocolPushRoute.FromMarket(Command, string.IsNullOrEmpty(routeKey) ? ProtocolResources.StringDecoder.GetString390() : routeKey, routeValue ?? string.Empty, null);
        }
        // Two other commands both route under the first of them, keyed by a header; without that
        // header the route is built from a null key.
        if (Command == ProtocolResources.StringDecoder.GetString391() || Command == ProtocolResources.StringDecoder.GetString392())
        {
            if (!Headers.TryGetValue(ProtocolResources.StringDecoder.GetString80(), out var key))
                return ProtocolPushRoute.FromKey(null);
            return ProtocolPushRoute.FromMarket(ProtocolResources.StringDecoder.GetString391(), key, ProtocolResources.StringDecoder.GetString98(), null);
        }
        // Any other command carries the body values decoded from field id 5.
        return ProtocolPushRoute.FromMarket(Command, null, ProtocolResources.StringDecoder.GetString98(),
            ReadDecodedValues());
    }

    /// <summary>
    /// The iterator is lazy: decoding happens on the first enumeration, not when ReadPushRoute
    /// returns. For every decoded file, it yields the column whose field id is 5, row by row, and
    /// skips rows too short to hold that column.
    /// </summary>
    private IEnumerable<QuoteDecodedValue> ReadDecodedValues()
    {
        IReadOnlyList<QuoteDecodedFile> files;
        try
        {
            files = DecodeHqFiles(new QuoteDecodeOptions(IsPushResponse, false, true));
        }
        catch
        {
            yield break;
        }
        foreach (var file in files)
        {
            for (var fieldIndex = 0; fieldIndex < file.FieldIds.Count; fieldIndex++)
            {
                if (file.FieldIds[fieldIndex] != 5)
                    continue;
                foreach (var row in file.Rows)
                {
                    if (fieldIndex >= row.Values.Length)
                        continue;
                    yield return row.Values[fieldIndex];
                }
            }
        }
    }

    /// <inheritdoc />
    public override void Reset()
    {
        base.Reset();
        _hqFilesForTable = _hqFilesSnapshot = null;
    }

    internal ResponseData State
    {
        get => _v3Reader;
        private set => _v3Reader = value;
    }

    /// <summary>
    /// Returns 0 when there is no reader or the reader isn't a PackData.
    /// </summary>
    public int Size => (_v3Reader as PackData)?.Jt.FullBytes.Length ?? 0;
    internal Dictionary<string, string> Headers => _v3Reader?.jN ?? [];
    internal string Command => _v3Reader?.jn ?? string.Empty;

    protected string V3Method => Command;

    protected IReadOnlyDictionary<string, string> V3ResponseInfo => Headers;

    internal QuoteFieldKind BodyFormat => _v3Reader?.jO ?? QuoteFieldKind.Unknown;

    internal IReadOnlyList<int> BodyOffsets => _v3Reader != null ? _v3Reader.jp : Array.Empty<int>();

    internal byte[] BodyBytes => (_v3Reader as PackData)?.JS.FullBytes ?? Array.Empty<byte>();

    internal int BodyStart => _v3Reader?.jo ?? 0;

    internal int BodyLength => _v3Reader?.jP ?? 0;

    /// <summary>
    ///     判断是否V3行情文件
    /// </summary>
    protected bool IsV3HqFile => BodyFormat is QuoteFieldKind.Unknown;

    protected bool IsV3String => BodyFormat is QuoteFieldKind.Low;

    protected bool IsV3Json => BodyFormat is QuoteFieldKind.Bid;

    internal unsafe byte[] DecompressedBytes
    {
        get
        {
            // A successful result is cached; a null result is not cached, so the checks run again
            // on the next call.
            if (_decompressedPayload != null)
                return _decompressedPayload;
            if (_v3Reader == null)
                return null;
            var body = (_v3Reader as PackData).JS.FullBytes;
            var start = _v3Reader.jo;
            fixed (byte* bodyPointer = body)
            {
                // The Extended layout reads two 4-byte ints at start and copies the totalLength -
                // 4 bytes that follow the 8-byte header. For example, start 10 and totalLength 20
                // copy 16 bytes from offset 18, which needs a body of at least 34 bytes. The long
                // casts keep these bound checks from overflowing int.
                if (_v3Reader.jm is ReportFlag.Extended)
                {
                    if (body == null || start < 0 || (long)start + 8 > body.Length)
                        return null;
                    var totalLength = *(int*)(bodyPointer + start);
                    var compressedLength = *(int*)(bodyPointer + start + 4);
                    if (totalLength < 4 || (long)start + 8 + totalLength - 4 > body.Length)
                        return null;
                    _decompressedPayload = BitDecoder.Slice((_v3Reader as PackData).JS.FullBytes, _v3Reader.jo + 8, totalLength - 4);
                }
                else if (_v3Reader.jm is ReportFlag.Flagged)
                {
                    if (body == null || start < 0 || (long)start + 4 > body.Length)
                        return null;
                    var totalLength = *(int*)(bodyPointer + start);
                    if (_v3Reader.jP < 4 || (long)start + _v3Reader.jP > body.Length)
                        return null;
                    _decompressedPayload =
                        GalvaRia.QuoteCore.Snappy.Snappy.PublicSnappyDecompressor.Decompress((_v3Reader as PackData).JS.FullBytes, _v3Reader.jo + 4,
                            _v3Reader.jP - 4);
                }
            }
            return _decompressedPayload;
        }
    }

    private int _instanceId = -1;

    /// <inheritdoc />
    public override int InstanceID
    {
        get
        {
            // The reader's id takes precedence; the setter only changes the value used when no
            // reader exists, which is -1 by default.
            if (_v3Reader != null)
                return _v3Reader.jL;
            return _instanceId;
        }
        set => _instanceId = value;
    }

    /// <inheritdoc />
    public override bool IsPushResponse =>
        _v3Reader?.jN != null &&
        _v3Reader.jN.TryGetValue(ProtocolResources.StringDecoder.GetString51(), out var requestType) &&
        ProtocolRequestTypeCatalog.RequestTypeV3Dictionary.TryGetValue(new RequestTypeV3(requestType), out var info) &&
        info.IsSubscription;

    /// <inheritdoc />
    public override bool IsBad => _v3Reader == null || _v3Reader.jM == 0;

    /// <inheritdoc />
    public ProtocolDataResponseV3()
    {
    }

    /// <inheritdoc />
    protected ProtocolDataResponseV3(PackReceivedEventArgs packReceivedEventArgs)
    {
        _v3Reader = new ResponseData(packReceivedEventArgs.ReceivedPack);
    }

    public string AsString()
    {
        if (IsBad)
            return ProtocolResources.StringDecoder.GetString386();
        // Prefers the unpacked payload and otherwise decodes the raw body from jo for jP bytes, in
        // both cases with the shared text encoding.
        return DecompressedBytes != null
            ? TextEncodings.Encoding.GetString(DecompressedBytes)
            : TextEncodings.Encoding.GetString((_v3Reader as PackData).JS.FullBytes, _v3Reader.jo, _v3Reader.jP);
    }

    public string AsBodyString()
    {
        if (_v3Reader == null || _v3Reader.jp == null)
            return null;
        var firstOffset = _v3Reader.jp.FirstOrDefault();
        if (_v3Reader.jp.Count == 0)
            return null;
        // Decodes UTF-8 from 4 bytes past the first body offset to the end of the buffer. For
        // example, offset 100 in a 500-byte buffer decodes 396 bytes starting at 104.
        return System.Text.Encoding.UTF8.GetString((_v3Reader as PackData).JS.FullBytes, firstOffset + 4,
            (_v3Reader as PackData).JS.FullBytes.Length - firstOffset - 4);
    }

    /// <inheritdoc />
    public override BinaryPack ExportBinaryPack()
    {
        return (_v3Reader as PackData).Jt;
    }

    /// <inheritdoc />
    public override void FromBinaryPack(BinaryPack binaryPack)
    {
        Reset();
        _v3Reader = new ResponseData(binaryPack);
        // Reset leaves the unpacked payload in place, so it is cleared here; otherwise
        // DecompressedBytes would keep returning the previous pack's bytes.
        _decompressedPayload = null;
        _hqFilesForTable = _hqFilesSnapshot = null;
    }

    protected IReadOnlyList<QuoteDecodedFile> DecodeHqFiles(QuoteDecodeOptions options)
    {
        // There are two caches, one for table projection and one for snapshots. A cached list is
        // reused only when IsPush and UseInt64Time also match; otherwise the files are decoded
        // again and replace that cache.
        var cached = options.ForTableProjection ? _hqFilesForTable : _hqFilesSnapshot;
        var cachedOptions = options.ForTableProjection ? _hqFilesForTableOptions : _hqFilesSnapshotOptions;
        if (cached != null && cachedOptions.IsPush == options.IsPush && cachedOptions.UseInt64Time == options.UseInt64Time)
            return cached;

        // Only bodies of Unknown format are decoded as quote files; other formats, or no reader,
        // give an empty list that is not cached.
        if (_v3Reader == null || BodyFormat != QuoteFieldKind.Unknown)
            return Array.Empty<QuoteDecodedFile>();

        var files = new List<QuoteDecodedFile>();
        // Decodes one file per body offset, all from the same byte buffer.
        foreach (var offset in BodyOffsets)
            files.Add(RawQuoteDecoder.DecodeFile(BodyBytes, offset, options));

        if (options.ForTableProjection)
        {
            _hqFilesForTable = files;
            _hqFilesForTableOptions = options;
        }
        else
        {
            _hqFilesSnapshot = files;
            _hqFilesSnapshotOptions = options;
        }

        return files;
    }
}
