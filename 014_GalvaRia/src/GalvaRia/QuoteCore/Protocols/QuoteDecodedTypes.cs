/*
 * Holds the results of quote decoding: a file-level container with column descriptors, rows of
 * values, extra fields and field ids, plus a stock-order record and a compact tagged value.
 * QuoteDecodedValue keeps every number in one long slot and text in a separate string, and Kind
 * says which accessor holds meaningful data. QuoteDecodeOptions carries decode flags and turns
 * IsPush into an OrderSide.
 */
using App.Interop;
namespace GalvaRia.QuoteCore.Protocols;
public sealed class QuoteDecodedColumn(uint fieldId, Type dataType, bool isTimestamp)
{
    public uint FieldId { get; } = fieldId;
    public Type DataType { get; } = dataType;
    public bool IsTimestamp { get; } = isTimestamp;
}
public readonly struct QuoteDecodedField(uint fieldId, QuoteDecodedValue value)
{
    public uint FieldId { get; } = fieldId;
    public QuoteDecodedValue Value { get; } = value;
}
public sealed class QuoteDecodedFile
{
    public bool IsValid { get; set; }
    public List<QuoteDecodedColumn> Columns { get; } = [];
    public List<QuoteDecodedRow> Rows { get; } = [];
    public List<QuoteDecodedField> ExtraFields { get; } = [];
    public List<uint> FieldIds { get; } = [];
}
/// <summary>
/// GroupKey defaults to empty, and the values array is stored as the caller passed it.
/// </summary>
public sealed class QuoteDecodedRow(QuoteDecodedValue[] values, string groupKey = "")
{
    public string GroupKey { get; } = groupKey;
    public QuoteDecodedValue[] Values { get; } = values;
}
public sealed class QuoteDecodedStockOrder(int time, double price, double count, int record, int total, int orderLength,
    byte oldMarketId, string code, List<int> volumes)
{
    public int Time { get; } = time;
    public double Price { get; } = price;
    public double Count { get; } = count;
    public int Record { get; } = record;
    public int Total { get; } = total;
    public int OrderLength { get; } = orderLength;
    public byte OldMarketId { get; } = oldMarketId;
    public string Code { get; } = code;
    public List<int> Volumes { get; } = volumes;
}
public readonly struct QuoteDecodedValue
{
    private readonly long _number;
    private readonly string? _text;
    public QuoteDecodedValueKind Kind { get; }
    /// <summary>
    /// None of these accessors check Kind. Int32Value and OldMarketId cut the shared long down to
    /// an int, so they mean something only for Int32 or SecurityRef values.
    /// </summary>
    public int Int32Value => (int)_number; public long Int64Value => _number;
    /// <summary>
    /// DoubleValue reinterprets the stored bits, so FromDouble(1.5) reads back exactly 1.5. On an
    /// integer kind it returns whatever double those bits happen to form.
    /// </summary>
    public double DoubleValue => BitConverter.Int64BitsToDouble(_number); public string? StringValue => _text; public int OldMarketId => (int)_number;
    private QuoteDecodedValue(QuoteDecodedValueKind kind, long number = 0, string? text = null)
    {
        Kind = kind; _number = number; _text = text;
    }
    public static QuoteDecodedValue FromInt32(int value) => new(QuoteDecodedValueKind.Int32, value);
    public static QuoteDecodedValue FromInt64(long value) => new(QuoteDecodedValueKind.Int64, value);
    public static QuoteDecodedValue FromDouble(double value) => new(QuoteDecodedValueKind.Double, BitConverter.DoubleToInt64Bits(value));
    /// <summary>
    /// Null text becomes empty, so a String value never returns null. StringValue is null for the
    /// Int32, Int64, Double and DbNull kinds.
    /// </summary>
    public static QuoteDecodedValue FromString(string? value) => new(QuoteDecodedValueKind.String, text: value ?? string.Empty);
    public static QuoteDecodedValue DbNull() => new(QuoteDecodedValueKind.DbNull);
    /// <summary>
    /// A security reference puts the market id in the number slot and the code in the text slot.
    /// </summary>
    public static QuoteDecodedValue FromSecurityRef(int oldMarketId, string code) => new(QuoteDecodedValueKind.SecurityRef, oldMarketId, code);
}
public readonly struct QuoteDecodeOptions(bool isPush, bool useInt64Time = false, bool forTableProjection = true)
{
    public bool IsPush { get; } = isPush;
    public bool UseInt64Time { get; } = useInt64Time;
    public bool ForTableProjection { get; } = forTableProjection;
    /// <summary>
    /// Push decoding maps to Buy, and every non-push decode maps to Sell.
    /// </summary>
    internal OrderSide Mode => IsPush
        ? OrderSide.Buy
        : OrderSide.Sell;
}
