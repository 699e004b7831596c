/*
 * Defines request records for query calls, each laid out so the interop marshaler can copy it into
 * a fixed-width native buffer. Text values live in private byte arrays whose MarshalAs ByValArray
 * SizeConst sets how many bytes each takes in native memory. Public string properties convert
 * through StringHelper on every get and set, passing the same width as the matching SizeConst.
 * Flags, prices and counts are plain public fields that marshal as their own types. With no
 * StructLayout attribute, C# structs use sequential layout, so declaration order is native field
 * order and reordering fields moves every later offset.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{
    /// <summary>
    /// Mixes text with three single-byte codes and a 32-bit count. The first three arrays take 11 +
    /// 13 + 31 = 55 bytes and the flag bytes fill 55 to 57. MaxVolume is then aligned up to offset
    /// 60, leaving two padding bytes. The remaining arrays run from 64 to 171, and the whole record
    /// is padded to 172 bytes so its size stays a multiple of the int's alignment.
    /// </summary>
    public struct QryMaxOrderVolumeField
    {
        /// <summary>
        /// Each SizeConst is the exact native width of its field, and the setter for that field
        /// passes the same number to ToBytes. Change the two together so the stored array stays as
        /// long as the layout declares.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        /// <summary>
        /// Direction, OffsetFlag and HedgeFlag are raw single-byte codes written into the native
        /// record unchanged, with no validation here.
        /// </summary>
        public byte Direction;
        public byte OffsetFlag;
        public byte HedgeFlag;
        /// <summary>
        /// MaxVolume is the only four-byte field in this record, so it is what forces padding
        /// before it. Adding or removing a byte field above it changes how much padding is
        /// inserted.
        /// </summary>
        public int MaxVolume;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        /// <summary>
        /// The getter converts on every access rather than caching. The setter replaces the array
        /// reference, so a copy of this struct made before the set keeps the old array, while a
        /// copy made after shares the new one until its own setter runs.
        /// </summary>
        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        /// <summary>
        /// Reserve1 occupies 31 bytes in the layout whether or not a caller sets it, so it has to
        /// stay in place to keep every later offset correct.
        /// </summary>
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// Four text keys and no scalar fields, so the native record is 11 + 13 + 31 + 81 = 136 bytes
    /// with no padding, because byte arrays align on single bytes.
    /// </summary>
    public struct QryMMInstrumentCommissionRateField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// Has the same four fields, widths and order as QryMMInstrumentCommissionRateField. The two
    /// are separate types, so a width change made in one is not carried to the other.
    /// </summary>
    public struct QryMMOptionInstrCommRateField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// Holds a single 11-byte field, so its native form is just that one buffer.
    /// </summary>
    public struct QryNoticeField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;

        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    }

    /// <summary>
    /// Unlike most instrument-keyed records in this file, instrumentId here is declared 31 bytes
    /// wide, and the InstrumentId setter passes 31 to match. The native size is 11 + 13 + 31 + 9 +
    /// 17 + 31 = 112 bytes.
    /// </summary>
    public struct QryOptionInstrCommRateField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] instrumentId;

        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        /// <summary>
        /// The 31 here must stay equal to the SizeConst on instrumentId in this struct, not the 81
        /// used by the other records.
        /// </summary>
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
    }

    /// <summary>
    /// The three leading arrays end at byte 55 and HedgeFlag fills byte 55, so InputPrice lands on
    /// offset 56. That offset is already 8-byte aligned, so no padding is needed. UnderlyingPrice
    /// follows at 64, the arrays fill 72 to 128, and the record is rounded up to 136 bytes to keep
    /// the double alignment.
    /// </summary>
    public struct QryOptionInstrTradeCostField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        public byte HedgeFlag;
        /// <summary>
        /// Both prices are 8-byte doubles copied as they are; nothing here checks them for sign,
        /// range or NaN.
        /// </summary>
        public double InputPrice;
        public double UnderlyingPrice;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;
        /// <summary>
        /// instrumentId is again 31 bytes in this record, matching the width its setter passes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] instrumentId;

        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
    }

    /// <summary>
    /// Filters by a 21-byte system id and a pair of 9-byte insert-time bounds. The bounds are
    /// carried as text, so this type neither parses them nor checks that start comes before end.
    /// Native size is 11 + 13 + 31 + 9 + 21 + 9 + 9 + 81 = 184 bytes.
    /// </summary>
    public struct QryOptionSelfCloseField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] optionSelfCloseSysId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] insertTimeStart;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] insertTimeEnd;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string OptionSelfCloseSysId { get => StringHelper.GetString(optionSelfCloseSysId); set => optionSelfCloseSysId = StringHelper.ToBytes(value, 21); }
        public string InsertTimeStart { get => StringHelper.GetString(insertTimeStart); set => insertTimeStart = StringHelper.ToBytes(value, 9); }
        public string InsertTimeEnd { get => StringHelper.GetString(insertTimeEnd); set => insertTimeEnd = StringHelper.ToBytes(value, 9); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// Has the same six text fields, widths and order as QryParkedOrderField. Native size is 11 +
    /// 13 + 31 + 9 + 17 + 81 = 162 bytes, and instrumentId starts at offset 81.
    /// </summary>
    public struct QryParkedOrderActionField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// Is identical in shape to QryParkedOrderActionField, so a layout change meant for both has to
    /// be made in both places.
    /// </summary>
    public struct QryParkedOrderField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// Keys by exchange and product only, with no broker or investor fields, and starts directly
    /// with the 31-byte Reserve1. Native size is 31 + 9 + 81 = 121 bytes.
    /// </summary>
    public struct QryProductExchRateField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] productId;

        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string ProductId { get => StringHelper.GetString(productId); set => productId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// ProductClass sits between Reserve1 and exchangeId at offset 31. That puts exchangeId at 32
    /// and productId at 41, for 122 bytes in all. Moving ProductClass would shift both arrays.
    /// </summary>
    public struct QryProductField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        /// <summary>
        /// A raw single-byte code passed through unchanged. Zero is what a default-initialised
        /// struct sends.
        /// </summary>
        public byte ProductClass;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] productId;

        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string ProductId { get => StringHelper.GetString(productId); set => productId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// Has the same three fields, widths and order as QryProductExchRateField, without the
    /// ProductClass byte that QryProductField adds.
    /// </summary>
    public struct QryProductGroupField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] productId;

        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string ProductId { get => StringHelper.GetString(productId); set => productId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// The widest record here, with nine text fields totalling 201 bytes. investUnitId comes after
    /// the two time bounds rather than straight after exchangeId as in the parked-order records, so
    /// field order cannot be copied between these types.
    /// </summary>
    public struct QryQuoteField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private byte[] reserve1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        /// <summary>
        /// quoteSysId is 21 bytes, the same width as optionSelfCloseSysId, and the setter passes 21
        /// to match.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        private byte[] quoteSysId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] insertTimeStart;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] insertTimeEnd;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        private byte[] investUnitId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string Reserve1 { get => StringHelper.GetString(reserve1); set => reserve1 = StringHelper.ToBytes(value, 31); }
        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string QuoteSysId { get => StringHelper.GetString(quoteSysId); set => quoteSysId = StringHelper.ToBytes(value, 21); }
        public string InsertTimeStart { get => StringHelper.GetString(insertTimeStart); set => insertTimeStart = StringHelper.ToBytes(value, 9); }
        public string InsertTimeEnd { get => StringHelper.GetString(insertTimeEnd); set => insertTimeEnd = StringHelper.ToBytes(value, 9); }
        public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// The RCAMS records use 41-byte identifiers, half the 81 bytes of the product fields
    /// elsewhere, so values set here must fit the narrower width. These three keys sit back to back
    /// at offsets 0, 41 and 82, giving 123 bytes.
    /// </summary>
    public struct QryRCAMSCombProductInfoField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] productId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] combProductId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] productGroupId;

        public string ProductId { get => StringHelper.GetString(productId); set => productId = StringHelper.ToBytes(value, 41); }
        public string CombProductId { get => StringHelper.GetString(combProductId); set => combProductId = StringHelper.ToBytes(value, 41); }
        public string ProductGroupId { get => StringHelper.GetString(productGroupId); set => productGroupId = StringHelper.ToBytes(value, 41); }
    }

    /// <summary>
    /// Carries a single 41-byte product key and nothing else.
    /// </summary>
    public struct QryRCAMSInstrParameterField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] productId;

        public string ProductId { get => StringHelper.GetString(productId); set => productId = StringHelper.ToBytes(value, 41); }
    }

    /// <summary>
    /// productGroupId, combProduct1 and combProduct2 are independent 41-byte keys at offsets 0, 41
    /// and 82. Swapping the two combination fields would swap which value the native side reads for
    /// each.
    /// </summary>
    public struct QryRCAMSInterParameterField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] productGroupId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] combProduct1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] combProduct2;

        public string ProductGroupId { get => StringHelper.GetString(productGroupId); set => productGroupId = StringHelper.ToBytes(value, 41); }
        public string CombProduct1 { get => StringHelper.GetString(combProduct1); set => combProduct1 = StringHelper.ToBytes(value, 41); }
        public string CombProduct2 { get => StringHelper.GetString(combProduct2); set => combProduct2 = StringHelper.ToBytes(value, 41); }
    }

    /// <summary>
    /// Carries only a 41-byte combProductId, the same shape as QryRCAMSShortOptAdjustParamField.
    /// </summary>
    public struct QryRCAMSIntraParameterField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] combProductId;

        public string CombProductId { get => StringHelper.GetString(combProductId); set => combProductId = StringHelper.ToBytes(value, 41); }
    }

    /// <summary>
    /// Unlike the other RCAMS records, this one uses the 11- and 13-byte broker and investor widths
    /// and 81-byte instrument fields, with no Reserve1 slot. instrumentId therefore starts at
    /// offset 24 and combInstrumentId at 105, for 186 bytes.
    /// </summary>
    public struct QryRCAMSInvestorCombPositionField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] combInstrumentId;

        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
        public string CombInstrumentId { get => StringHelper.GetString(combInstrumentId); set => combInstrumentId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// Has the same single 41-byte combProductId as QryRCAMSIntraParameterField. The two stay
    /// separate types so each can change on its own.
    /// </summary>
    public struct QryRCAMSShortOptAdjustParamField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private byte[] combProductId;

        public string CombProductId { get => StringHelper.GetString(combProductId); set => combProductId = StringHelper.ToBytes(value, 41); }
    }

    /// <summary>
    /// Has the same first three fields and offsets as QryRCAMSInvestorCombPositionField but no
    /// combination instrument, for 11 + 13 + 81 = 105 bytes.
    /// </summary>
    public struct QryRiskSettleInvstPositionField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private byte[] brokerId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private byte[] investorId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
        public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// The product key here is 81 bytes, not the 41 used by the RCAMS records, so the two kinds of
    /// product id are not interchangeable in width.
    /// </summary>
    public struct QryRiskSettleProductStatusField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] productId;

        public string ProductId { get => StringHelper.GetString(productId); set => productId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// Begins with the 9-byte exchangeId, so instrumentId starts at offset 9 and the record is 90
    /// bytes.
    /// </summary>
    public struct QryRULEInstrParameterField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] instrumentId;

        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 81); }
    }

    /// <summary>
    /// The three arrays end at 9 + 81 + 81 = 171, so CommodityGroupId is aligned to offset 172
    /// after one padding byte, and the record is 176 bytes. Adding a byte field before it would use
    /// up that padding byte instead of growing the record.
    /// </summary>
    public struct QryRULEInterParameterField
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private byte[] exchangeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] leg1ProdFamilyCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
        private byte[] leg2ProdFamilyCode;
        /// <summary>
        /// A plain int with no property wrapper, written as is. A default struct sends zero.
        /// </summary>
        public int CommodityGroupId;

        public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
        public string Leg1ProdFamilyCode { get => StringHelper.GetString(leg1ProdFamilyCode); set => leg1ProdFamilyCode = StringHelper.ToBytes(value, 81); }
        public string Leg2ProdFamilyCode { get => StringHelper.GetString(leg2ProdFamilyCode); set => leg2ProdFamilyCode = StringHelper.ToBytes(value, 81); }
    }
}
