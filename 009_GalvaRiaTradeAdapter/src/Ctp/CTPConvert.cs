/*
 * Converts between the adapter's model types and CTP's native enums, character flags and ID
 * strings, and wraps the native terminal-information collection library. On macOS the first call
 * to CTP_GetSystemInfo, CTP_GetSystemInfoUnAesEncode or GetCollectApiVersion probes the candidate
 * library paths once under a lock. It stores the resolved delegates and the version string in
 * static fields that later calls reuse. On other platforms the Windows DLL is bound through
 * DllImport. The other members are stateless mappings that fall back to a fixed default for
 * unlisted inputs, plus two helpers that mark combination-position legs and merge SHFE/INE
 * positions in place.
 */
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp
{
    /// <summary>
    /// The class is static and non-generic, which C# requires because it also declares the Clone
    /// extension method on List&lt;TransactionInfo&gt;.
    /// </summary>
    public static class CTPConvert
    {
        /// <summary>采集库无法加载或入口缺失时返回的哨兵码。</summary>
        public const int CollectLibraryUnavailable = -100;

        /// <summary>
        /// Index i names bit i of a positive collection result, so DescribeCollectResult depends on
        /// this order. With eight names, bits 8 and above are reported together as an unknown
        /// remainder.
        /// </summary>
        private static readonly string[] CollectMissingBitNames =
        [
            "终端类型", "采集时间", "IP", "MAC", "设备名",
            "操作系统版本", "硬盘序列号", "设备序列号"
        ];

        // Mac 采集库查找顺序：
        //   1. framework bundle 两种 macOS 布局（Versions/A|Current/<名字>）+ 顶层兜底；
        //   2. ../Frameworks 里的嵌入候选；
        //   3. 裸名靠 dyld 的 rpath 搜索。
        private static readonly string[] MacCollectLibraryPaths =
        [
            "MacDataCollect.framework/Versions/A/MacDataCollect",
            "MacDataCollect.framework/Versions/Current/MacDataCollect",
            "MacDataCollect.framework/MacDataCollect",
            "../Frameworks/MacDataCollect.framework/Versions/A/MacDataCollect",
            "MacDataCollect",
            "libMacDataCollect.dylib",
        ];

        /// <summary>
        /// These symbol names are looked up exactly as written with NativeLibrary.TryGetExport, so
        /// each must match the library's export byte for byte. Only the unencrypted entry is
        /// required; the other two are optional.
        /// </summary>
        private const string MacCollectGetSystemInfoSymbol =
            "_Z17CTP_GetSystemInfoPcRi";
        private const string MacCollectUnAesEncodeSymbol =
            "_Z28CTP_GetSystemInfoUnAesEncodePcRi";
        private const string MacCollectVersionSymbol =
            "_Z28CTP_GetDataCollectApiVersionv";

        /// <summary>
        /// Shared shape of both info entries: the caller's buffer is handed to the native function,
        /// and nLen is passed by reference so the native side can write a length back into it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CtpGetSystemInfoDelegate(byte[] pSystemInfo, ref int nLen);

        /// <summary>
        /// The version entry returns a pointer that ReadCollectVersion reads as an ANSI string; a
        /// null pointer becomes an empty version.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CtpGetVersionDelegate();

        /// <summary>
        /// Each delegate stays null if probing finds no usable library, or if a found library lacks
        /// that entry. Invoke turns a null delegate into CollectLibraryUnavailable.
        /// </summary>
        private static CtpGetSystemInfoDelegate? _macGetSystemInfo;
        private static CtpGetSystemInfoDelegate? _macGetSystemInfoUnAesEncode;
        private static string _macCollectVersion = "";
        private static bool _macCollectProbed;
        /// <summary>
        /// Guards the probe so that concurrent first calls load the library only once.
        /// </summary>
        private static readonly object _macCollectLock = new();

        /// <summary>
        /// The runtime binds this on the first call. Unlike the macOS path, a missing DLL or entry
        /// point is not turned into CollectLibraryUnavailable; the call itself throws.
        /// </summary>
        [DllImport("WinDataCollect.dll",
            EntryPoint = "?CTP_GetSystemInfo@@YAHPEADAEAH@Z",
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        private static extern int CTP_GetSystemInfoWindows(byte[] pSystemInfo, ref int nLen);

        /// <summary>
        /// 采集终端信息：非 Mac 平台走 WinDataCollect.dll；
        /// Mac 上转发到 MacDataCollect 的 _Z17CTP_GetSystemInfoPcRi；
        /// 采集库不可达时返回 CollectLibraryUnavailable（-100），有效长度为 0。
        /// </summary>
        public static int CTP_GetSystemInfo(byte[] pSystemInfo, ref int nLen)
        {
            // Every non-macOS platform takes the Windows binding, not only Windows.
            if (!OperatingSystem.IsMacOS())
            {
                return CTP_GetSystemInfoWindows(pSystemInfo, ref nLen);
            }
            // Probing must run before Invoke because it is what fills _macGetSystemInfo. If the
            // loaded library lacks this optional entry, the delegate stays null and the call
            // returns -100 with nLen set to 0.
            EnsureMacCollectProbed();
            return Invoke(_macGetSystemInfo, pSystemInfo, ref nLen);
        }

        /// <summary>
        /// 获取未加密的采集信息（_Z28CTP_GetSystemInfoUnAesEncodePcRi），仅 Mac 采集库提供；
        /// 其他平台返回 CollectLibraryUnavailable，有效长度为 0。
        /// </summary>
        public static int CTP_GetSystemInfoUnAesEncode(byte[] pSystemInfo, ref int nLen)
        {
            if (!OperatingSystem.IsMacOS())
            {
                // No native call is made here; nLen is zeroed so the caller reads no bytes from
                // the buffer.
                nLen = 0;
                return CollectLibraryUnavailable;
            }
            EnsureMacCollectProbed();
            return Invoke(_macGetSystemInfoUnAesEncode, pSystemInfo, ref nLen);
        }

        /// <summary>采集库版本串。不可达时返回空串。</summary>
        public static string GetCollectApiVersion()
        {
            if (!OperatingSystem.IsMacOS())
            {
                return "";
            }
            // Empty if probing found no library, if the library has no version export, or if
            // reading the version failed.
            EnsureMacCollectProbed();
            return _macCollectVersion;
        }

        /// <summary>
        /// 采集返回码的可读描述：正值按缺失位掩码逐位列出缺失项，
        /// 超出已知位的部分按未知位输出。
        /// </summary>
        public static string DescribeCollectResult(int code)
        {
            // This check must come before the general negative check, since -100 is itself
            // negative.
            if (code == CollectLibraryUnavailable)
            {
                return "采集库不可用";
            }
            if (code == 0)
            {
                return "完整";
            }
            // Any other negative value is reported generically, with no bit decoding.
            if (code < 0)
            {
                return "采集库返回异常码";
            }
            var missing = new List<string>();
            // Each set low bit adds its name. For example, code 5 sets bits 0 and 2 and gives
            // 缺失:终端类型/IP.
            for (var i = 0; i < CollectMissingBitNames.Length; i++)
            {
                if ((code & (1 << i)) != 0)
                {
                    missing.Add(CollectMissingBitNames[i]);
                }
            }
            // Bits past the named ones are shifted down and shown in hex. For example, code 0x300
            // has no named bits set, and 0x300 >> 8 = 3 gives 缺失:未知位0x3.
            var unknown = code >> CollectMissingBitNames.Length;
            if (unknown != 0)
            {
                missing.Add($"未知位0x{unknown:X}");
            }
            return "缺失:" + string.Join("/", missing);
        }

        /// <summary>
        /// This is the single place where an unresolved entry becomes the sentinel. Zeroing nLen
        /// keeps callers from trusting a stale length.
        /// </summary>
        private static int Invoke(CtpGetSystemInfoDelegate? collect, byte[] pSystemInfo, ref int nLen)
        {
            if (collect == null)
            {
                nLen = 0;
                return CollectLibraryUnavailable;
            }
            return collect(pSystemInfo, ref nLen);
        }

        /// <summary>
        /// 按候选路径加载 Mac 采集库并解析导出入口，只探测一次，委托复用。
        /// </summary>
        private static void EnsureMacCollectProbed()
        {
            lock (_macCollectLock)
            {
                if (_macCollectProbed)
                {
                    return;
                }
                // The flag is set before the search, so a probe that finds nothing is never
                // retried. Every later call returns immediately with null delegates and an empty
                // version.
                _macCollectProbed = true;
                foreach (var relative in MacCollectLibraryPaths)
                {
                    // Each candidate is tried first as a path under the application base
                    // directory, then through NativeLibrary's assembly-relative search with
                    // default search paths. The bare names at the end of the list depend on that
                    // second form.
                    if (!NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, relative), out var handle)
                        && !NativeLibrary.TryLoad(relative, typeof(CTPConvert).Assembly, null, out handle))
                    {
                        continue;
                    }
                    // 候选库必须提供未加密入口，否则继续找下一个候选。
                    if (!NativeLibrary.TryGetExport(handle, MacCollectUnAesEncodeSymbol, out var symbol))
                    {
                        AdapterLogger.Error($"ctp collect library {relative} 已加载但缺少 {MacCollectUnAesEncodeSymbol}，继续找下一个候选");
                        continue;
                    }
                    // The required entry is resolved first; the optional encrypted entry and the
                    // version are taken from the same handle.
                    _macGetSystemInfoUnAesEncode =
                        Marshal.GetDelegateForFunctionPointer<CtpGetSystemInfoDelegate>(symbol);
                    // 加密入口可选：
                    if (NativeLibrary.TryGetExport(handle, MacCollectGetSystemInfoSymbol, out var c2Symbol))
                    {
                        _macGetSystemInfo =
                            Marshal.GetDelegateForFunctionPointer<CtpGetSystemInfoDelegate>(c2Symbol);
                    }
                    _macCollectVersion = ReadCollectVersion(handle);
                    AdapterLogger.Info($"ctp collect library loaded: {relative} version={_macCollectVersion}");
                    // The first candidate that exports the required entry wins, and later
                    // candidates are not tried, so list order is priority order.
                    return;
                }
                // Reached only when no candidate both loads and exports the required entry. Both
                // delegates stay null, so the info calls return -100.
                AdapterLogger.Error("ctp collect library 未找到，候选: " + string.Join(",", MacCollectLibraryPaths) + "；看穿式监管采集信息将为空");
            }
        }

        private static string ReadCollectVersion(IntPtr handle)
        {
            if (!NativeLibrary.TryGetExport(handle, MacCollectVersionSymbol, out var symbol))
            {
                return "";
            }
            try
            {
                // The native version function is called inside try so that a failure during the
                // call or the pointer read is logged and gives an empty version instead of
                // propagating.
                var versionPtr = Marshal.GetDelegateForFunctionPointer<CtpGetVersionDelegate>(symbol)();
                return versionPtr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(versionPtr) ?? "";
            }
            catch (Exception ex)
            {
                AdapterLogger.Warn("ctp collect version read failed: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Builds a new list of new TransactionInfo objects, each with the thirteen properties
        /// assigned below copied from its source item. data must not be null, since foreach over
        /// null throws.
        /// </summary>
        public static List<TransactionInfo> Clone(this List<TransactionInfo> data)
        {
            var list = new List<TransactionInfo>();
            foreach (var item in data)
            {
                var t = new TransactionInfo()
                {
                    Symbol = item.Symbol,
                    Exchange = item.Exchange,
                    Offset = item.Offset,
                    OrderSide = item.OrderSide,
                    Price = item.Price,
                    Volume = item.Volume,
                    ExecutionID = item.ExecutionID,
                    ExecutionTime = item.ExecutionTime,
                    OrderID = item.OrderID,
                    ConfirmID = item.ConfirmID,
                    Fee = item.Fee,
                    CloseProfit = item.CloseProfit,
                    ProductClass = item.ProductClass,
                };
                list.Add(t);
            }
            return list;
        }
        public static string GetOrderID(string orderSysID)
        {
            // Turns the exchange's space-padded order system ID into the adapter's order ID. For
            // example, "         123" becomes "123". This reverses ToOrderSysID.
            return orderSysID.Trim();
        }
        public static string ToOrderSysID(string orderID)
        {
            // Left-pads with spaces to 12 characters. For example, "123" becomes nine spaces
            // followed by "123". IDs already 12 or more characters long are returned unchanged.
            return orderID.PadLeft(12);
        }
        public static string GetOrderID(int frontID, int sessionID, string orderRef)
        {
            // Builds a composite order ID from front, session and order ref, for example 1, 2 and
            // "abc" give "1|2|abc". ToOrderIDs parses it back.
            return $"{frontID}|{sessionID}|{orderRef}";
        }
        public static bool ToOrderIDs(string orderID, out int frontID, out int sessionID, out string orderRef)
        {
            // Outputs are set before parsing, so a failed parse returns false with 0, 0 and ""
            // rather than partial values.
            frontID = 0;
            sessionID = 0;
            orderRef = "";
            try
            {
                // For "1|2|abc" the outputs are 1, 2 and "abc". Parts after the third are ignored,
                // so an orderRef that contains '|' comes back only up to its first '|'. Fewer than
                // three parts, a non-numeric ID, or null input all end in the catch and return
                // false.
                var val = orderID.Split('|');
                frontID = Convert.ToInt32(val[0]);
                sessionID = Convert.ToInt32(val[1]);
                orderRef = val[2];
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
        public static Offset GetOffset(string arg)
        {
            // Only the first character is used. Null or blank input gives None.
            return string.IsNullOrWhiteSpace(arg) ? Offset.None : GetOffset((sbyte)arg.First());
        }
        /// <summary>
        /// Maps CTP offset flag characters '0' through '5'; any other character gives None.
        /// </summary>
        public static Offset GetOffset(sbyte arg)
        {
            var offset = Offset.None;
            switch (arg)
            {
                case (sbyte)'1':
                    offset = Offset.Close;
                    break;
                case (sbyte)'3':
                    offset = Offset.CloseToday;
                    break;
                case (sbyte)'4':
                    offset = Offset.CloseYesterday;
                    break;
                case (sbyte)'0':
                    offset = Offset.Open;
                    break;
                case (sbyte)'2':
                    offset = Offset.ForceClose;
                    break;
                case (sbyte)'5':
                    offset = Offset.ForceOff;
                    break;
                default:
                    break;
            }
            return offset;
        }
        /// <summary>
        /// CTP CombOffsetFlag：两腿组合单由腿1、腿2的开平标志依次拼成；
        /// 普通单为单字符。形状判定走 ArbitrageHelper.TryResolveTwoLegOffset。
        /// </summary>
        public static string ToCombOffsetFlag(SendOrderArg arg)
        {
            // For a two-legged order each leg's flag becomes one character. For example, Open on
            // leg 1 and Close on leg 2 give the two flag characters of EnumOffsetFlagType.Open and
            // Close, in that order.
            if (ArbitrageHelper.TryResolveTwoLegOffset(
                    arg, out var leg1, out var leg2))
            {
                // The (char) cast writes each enum's underlying value directly as the flag
                // character.
                return $"{(char)ToOffset(leg1)}{(char)ToOffset(leg2)}";
            }
            // A single-leg order, or one that TryResolveTwoLegOffset does not accept as
            // two-legged, sends only arg.Offset.
            return ((char)ToOffset(arg.Offset)).ToString();
        }

        /// <summary>
        /// CTP CombHedgeFlag：与 CombOffsetFlag 同构，两腿组合单由腿1、腿2的投机套保标志拼成；
        /// 普通单为单字符。形状判定走 ArbitrageHelper.TryResolveTwoLegHedge。
        /// </summary>
        public static string ToCombHedgeFlag(SendOrderArg arg)
        {
            if (ArbitrageHelper.TryResolveTwoLegHedge(
                    arg, out var leg1, out var leg2))
            {
                // Hedge flags are built the same way as offsets, leg 1 first, so both strings line
                // up leg by leg.
                return $"{(char)ToHedgeFlag(leg1)}{(char)ToHedgeFlag(leg2)}";
            }
            return ((char)ToHedgeFlag(arg.HedgeFlag)).ToString();
        }

        /// <summary>
        /// 两腿组合单腿2开平：取腿2标志的首字符解析；
        /// 非两腿形状返回 None。形状判定走 ArbitrageHelper.TryGetLegFlags。
        /// </summary>
        public static Offset GetLegSecondOffset(string arg)
        {
            if (!ArbitrageHelper.TryGetLegFlags(arg, out _, out var leg2))
            {
                return Offset.None;
            }
            // Unlike the hedge variant below, a string that is not two-legged gives None here,
            // not a parse of the whole string.
            return GetOffset((sbyte)leg2.First());
        }

        /// <summary>
        /// 两腿组合单腿2投机套保属性：取腿2标志的首字符解析；
        /// 非两腿形状按整串首字符解析。
        /// </summary>
        public static HedgeFlag GetLegSecondHedgeFlag(string arg)
        {
            if (!ArbitrageHelper.TryGetLegFlags(arg, out _, out var leg2))
            {
                // Falls back to the first character of the whole string, and a null or blank
                // string gives Speculation.
                return GetHedgeFlag(arg);
            }
            return GetHedgeFlag((sbyte)leg2.First());
        }

        public static EnumOffsetFlagType ToOffset(Offset offset)
        {
            // Any Offset not listed, including None, is sent as Open.
            var offsetFlag = EnumOffsetFlagType.Open;
            switch (offset)
            {
                case Offset.Open:
                    offsetFlag = EnumOffsetFlagType.Open;
                    break;
                case Offset.Close:
                    offsetFlag = EnumOffsetFlagType.Close;
                    break;
                case Offset.CloseToday:
                    offsetFlag = EnumOffsetFlagType.CloseToday;
                    break;
                case Offset.CloseYesterday:
                    offsetFlag = EnumOffsetFlagType.CloseYesterday;
                    break;
                case Offset.ForceClose:
                    offsetFlag = EnumOffsetFlagType.ForceClose;
                    break;
                case Offset.ForceOff:
                    offsetFlag = EnumOffsetFlagType.ForceOff;
                    break;
                default:
                    break;
            }
            return offsetFlag;
        }
        public static OrderSide GetOrderSide(EnumDirectionType arg)
        {
            // Any direction other than Buy or Sell is reported as Buy.
            var side = OrderSide.Buy;
            switch (arg)
            {
                case EnumDirectionType.Buy:
                    side = OrderSide.Buy;
                    break;
                case EnumDirectionType.Sell:
                    side = OrderSide.Sell;
                    break;
                default:
                    break;
            }
            return side;
        }
        public static OrderType GetOrderType(EnumOrderPriceTypeType arg)
        {
            // Only LimitPrice becomes Limit; every other price type is reported as Market.
            return arg == EnumOrderPriceTypeType.LimitPrice ? OrderType.Limit : OrderType.Market;
        }
        public static PosSide GetDetailPosSide(EnumPosDetailDirectionType arg)
        {
            // An unlisted detail direction is reported as Long.
            var side = PosSide.Long;
            switch (arg)
            {
                case EnumPosDetailDirectionType.Long:
                    side = PosSide.Long;
                    break;
                case EnumPosDetailDirectionType.Short:
                    side = PosSide.Short;
                    break;
                default:
                    break;
            }
            return side;
        }
        public static PosSide GetPosSide(EnumPosiDirectionType arg)
        {
            // An unlisted position direction is reported as Long.
            var side = PosSide.Long;
            switch (arg)
            {
                case EnumPosiDirectionType.Net:
                    side = PosSide.Net;
                    break;
                case EnumPosiDirectionType.Long:
                    side = PosSide.Long;
                    break;
                case EnumPosiDirectionType.Short:
                    side = PosSide.Short;
                    break;
                default:
                    break;
            }
            return side;
        }
        public static EnumPosiDirectionType ToPosSide(PosSide arg)
        {
            // An unlisted PosSide is sent as Long.
            EnumPosiDirectionType side = EnumPosiDirectionType.Long;
            switch (arg)
            {
                case PosSide.Net:
                    side = EnumPosiDirectionType.Net;
                    break;
                case PosSide.Long:
                    side = EnumPosiDirectionType.Long;
                    break;
                case PosSide.Short:
                    side = EnumPosiDirectionType.Short;
                    break;
                default:
                    break;
            }
            return side;
        }
        public static DateTime ConvertDateTime(string date)
        {
            // The return value of TryParseExact is ignored. Input that is not exactly eight digits
            // in yyyyMMdd form yields default(DateTime) instead of throwing.
            DateTime.TryParseExact(date, "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var datetime);
            return datetime;
        }
        public static OrderStatus ConvertOrderStatus(EnumOrderStatusType arg, EnumOrderSubmitStatusType submit)
        {
            // Statuses not listed fall through as Submitted, not Unknown.
            var status = OrderStatus.Submitted;
            switch (arg)
            {
                case EnumOrderStatusType.AllTraded:
                    status = OrderStatus.Filled;
                    break;
                case EnumOrderStatusType.Canceled:
                    // A cancel that follows a rejected insert, cancel or modify is reported as
                    // Rejected, so callers can tell an exchange refusal apart from a user cancel.
                    if (submit == EnumOrderSubmitStatusType.InsertRejected || submit == EnumOrderSubmitStatusType.CancelRejected || submit == EnumOrderSubmitStatusType.ModifyRejected)
                    {
                        status = OrderStatus.Rejected;
                    }
                    else
                    {
                        status = OrderStatus.Canceled;
                    }
                    break;
                case EnumOrderStatusType.NoTradeNotQueueing:
                    status = OrderStatus.Rejected;
                    break;
                // Touched and NotTouched both map to Submitting.
                case EnumOrderStatusType.Touched:
                    status = OrderStatus.Submitting;
                    break;
                case EnumOrderStatusType.NoTradeQueueing:
                    // Resting orders with a cancel request in flight are reported as Canceling
                    // until the next status update.
                    if (submit == EnumOrderSubmitStatusType.CancelSubmitted)
                        status = OrderStatus.Canceling;
                    else
                        status = OrderStatus.Submitted;
                    break;
                case EnumOrderStatusType.NotTouched:
                    status = OrderStatus.Submitting;
                    break;
                // Part-filled and no longer queueing is reported as Canceled, so the partial fill
                // is not reflected in the status.
                case EnumOrderStatusType.PartTradedNotQueueing:
                    status = OrderStatus.Canceled;
                    break;
                case EnumOrderStatusType.PartTradedQueueing:
                    status = OrderStatus.PartialFilled;
                    break;
                case EnumOrderStatusType.Unknown:
                    // An Unknown status is treated as Submitting only while the insert is still in
                    // flight; any other submit status stays Unknown.
                    switch (submit)
                    {
                        case EnumOrderSubmitStatusType.InsertSubmitted:
                            status = OrderStatus.Submitting;
                            break;
                        default:
                            status = OrderStatus.Unknown;
                            break;
                    }
                    break;
                default:
                    break;
            }
            return status;
        }
        public static ProductClass GetProductClass(sbyte arg)
        {
            var val = ProductClass.None;
            switch (arg)
            {
                // '1' and '7' both map to Futures, and '2' and '6' both map to Option. Other codes
                // give None.
                case (sbyte)'1':
                    val = ProductClass.Futures;
                    break;
                case (sbyte)'2':
                    val = ProductClass.Option;
                    break;
                case (sbyte)'3':
                    val = ProductClass.Arbitrage;
                    break;
                case (sbyte)'6':
                    val = ProductClass.Option;
                    break;
                case (sbyte)'7':
                    val = ProductClass.Futures;
                    break;
                default:
                    break;
            }
            return val;
        }
        public static EnumHedgeFlagType ToHedgeFlag(HedgeFlag arg)
        {
            // An unlisted HedgeFlag is sent as Speculation.
            var flag = EnumHedgeFlagType.Speculation;
            switch (arg)
            {
                case HedgeFlag.Speculation:
                    flag = EnumHedgeFlagType.Speculation;
                    break;
                case HedgeFlag.Arbitrage:
                    flag = EnumHedgeFlagType.Arbitrage;
                    break;
                case HedgeFlag.Hedge:
                    flag = EnumHedgeFlagType.Hedge;
                    break;
                case HedgeFlag.MarketMaker:
                    flag = EnumHedgeFlagType.MarketMaker;
                    break;
                default:
                    break;
            }
            return flag;
        }

        public static HedgeFlag GetHedgeFlag(string arg)
        {
            // Only the first character is read, and null or blank input gives Speculation, the
            // same default that GetHedgeFlag(sbyte) uses.
            return string.IsNullOrWhiteSpace(arg) ? HedgeFlag.Speculation : GetHedgeFlag((sbyte)arg.First());
        }
        public static HedgeFlag GetHedgeFlag(sbyte arg)
        {
            // Characters '1', '2', '3' and '5' are mapped; '4' and any other value give
            // Speculation.
            var hedgeFlag = HedgeFlag.Speculation;
            switch (arg)
            {
                case (sbyte)'1':
                    hedgeFlag = HedgeFlag.Speculation;
                    break;
                case (sbyte)'2':
                    hedgeFlag = HedgeFlag.Arbitrage;
                    break;
                case (sbyte)'3':
                    hedgeFlag = HedgeFlag.Hedge;
                    break;
                case (sbyte)'5':
                    hedgeFlag = HedgeFlag.MarketMaker;
                    break;
                default:
                    break;
            }
            return hedgeFlag;
        }
        public static ActionType GetActionType(EnumActionType actionType)
        {
            // Every action type other than Exex is reported as Abandon.
            return actionType == EnumActionType.Exex ? ActionType.Execute : ActionType.Abandon;
        }
        public static EnumActionType ToActionType(ActionType actionType)
        {
            // Every ActionType other than Execute is sent as Abandon.
            return actionType == ActionType.Execute ? EnumActionType.Exex : EnumActionType.Abandon;
        }
        public static ExecOrderStatus ConvertExecOrderStatus(EnumOrderSubmitStatusType submit, EnumExecResult result)
        {
            // Cases that do not assign below, such as NoExec with a submit status other than
            // Accepted, leave the status Unknown.
            var status = ExecOrderStatus.Unknown;
            switch (result)
            {
                case EnumExecResult.NoExec:
                    if (submit == EnumOrderSubmitStatusType.Accepted)
                        status = ExecOrderStatus.Accepted;
                    break;
                case EnumExecResult.Canceled:
                    // An exec order canceled after being accepted is Canceled; a cancel at any
                    // other submit stage is counted as Rejected.
                    if (submit == EnumOrderSubmitStatusType.Accepted)
                        status = ExecOrderStatus.Canceled;
                    else
                        status = ExecOrderStatus.Rejected;
                    break;
                case EnumExecResult.OK:
                    status = ExecOrderStatus.Filled;
                    break;
                case EnumExecResult.Unknown:
                    // An Unknown result counts as Submitted only while the insert is in flight.
                    if (submit == EnumOrderSubmitStatusType.InsertSubmitted)
                        status = ExecOrderStatus.Submitted;
                    break;
                case EnumExecResult.NoPosition:
                case EnumExecResult.NoDeposit:
                case EnumExecResult.NoParticipant:
                case EnumExecResult.NoClient:
                // The cast value is matched directly and grouped with the results that reject the
                // exec order.
                case (EnumExecResult)'5':
                case EnumExecResult.NoInstrument:
                case EnumExecResult.NoRight:
                case EnumExecResult.InvalidVolume:
                case EnumExecResult.NoEnoughHistoryTrade:
                    status = ExecOrderStatus.Rejected;
                    break;
                default:
                    break;
            }
            return status;
        }
        public static ProfitAlgorithm GetAlgorithmType(EnumAlgorithmType algorithmType)
        {
            // An unlisted algorithm type is reported as OnlyLost.
            var algorithm = ProfitAlgorithm.OnlyLost;
            switch (algorithmType)
            {
                case EnumAlgorithmType.None:
                    algorithm = ProfitAlgorithm.None;
                    break;
                case EnumAlgorithmType.All:
                    algorithm = ProfitAlgorithm.All;
                    break;
                case EnumAlgorithmType.OnlyLost:
                    algorithm = ProfitAlgorithm.OnlyLost;
                    break;
                default:
                    break;
            }
            return algorithm;
        }
        public static TradeStatus GetContractStatus(EnumInstrumentStatus instrumentStatus)
        {
            // An unlisted instrument status stays Unknown.
            var status = TradeStatus.Unknown;
            switch (instrumentStatus)
            {
                case EnumInstrumentStatus.BeforeTrading:
                    status = TradeStatus.BeforeTrading;
                    break;
                case EnumInstrumentStatus.NoTrading:
                    status = TradeStatus.NoTrading;
                    break;
                case EnumInstrumentStatus.Continous:
                    status = TradeStatus.Continuous;
                    break;
                case EnumInstrumentStatus.AuctionOrdering:
                    status = TradeStatus.AuctionOrdering;
                    break;
                case EnumInstrumentStatus.AuctionBalance:
                    status = TradeStatus.AuctionBalance;
                    break;
                case EnumInstrumentStatus.AuctionMatch:
                    status = TradeStatus.AuctionMatch;
                    break;
                case EnumInstrumentStatus.Closed:
                    status = TradeStatus.Closed;
                    break;
                default:
                    break;
            }
            return status;
        }
        internal static ForQuoteStatus GetForQuoteStatus(sbyte forQuoteStatus)
        {
            // An unlisted quote-request status is reported as Submitted.
            var status = ForQuoteStatus.Submitted;
            switch (forQuoteStatus)
            {
                case (sbyte)'a':
                    status = ForQuoteStatus.Submitted;
                    break;
                case (sbyte)'b':
                    status = ForQuoteStatus.Accepted;
                    break;
                case (sbyte)'c':
                    status = ForQuoteStatus.Rejected;
                    break;
                default:
                    break;
            }
            return status;
        }
        /// <summary>
        /// 组合持仓（"前缀 腿1&amp;腿2"）的两腿单腿持仓打上组合腿标记并累加套利持仓量：
        /// 腿1与组合同向，腿2与组合反向。
        /// </summary>
        public static void MarkCombinePositionLegs(List<PositionInfo> positions, Func<string, bool>? isKnownContract = null)
        {
            if (positions == null)
            {
                return;
            }
            foreach (var combine in positions)
            {
                // Only symbols that ArbitrageHelper accepts as combinations and that contain '&'
                // are processed; every other position is left as it is.
                if (!ArbitrageHelper.IsCombineSymbol(combine.Symbol) || !combine.Symbol.Contains("&"))
                {
                    continue;
                }
                if (isKnownContract != null && !isKnownContract(combine.Symbol))
                {
                    continue;
                }
                // For example, "P L1&L2" splits into "P" and "L1&L2", and then into the legs "L1"
                // and "L2". Only the second space-separated token is used.
                var parts = combine.Symbol.Split(' ');
                if (parts.Length < 2)
                {
                    continue;
                }
                var legs = parts[1].Split('&');
                if (legs.Length < 2)
                {
                    continue;
                }
                // Leg 2 takes the opposite side. Any combination side other than Long, including
                // Net, makes leg 2 Long.
                var secondSide = combine.PosSide == PosSide.Long ? PosSide.Short : PosSide.Long;
                foreach (var leg in positions)
                {
                    if ((leg.Symbol == legs[0] && leg.PosSide == combine.PosSide)
                        || (leg.Symbol == legs[1] && leg.PosSide == secondSide))
                    {
                        leg.PosArbiInfo ??= new PositionArbitrageInfo();
                        leg.PosArbiInfo.HasCombineLeg = true;
                        // The quantity is added, not assigned, so several combinations that share
                        // a leg add up. Running the method twice on the same list counts each
                        // combination twice.
                        leg.PosArbiInfo.ArbitragePosition += combine.Position;
                    }
                }
            }
        }
        /// <summary>
        /// 上期所/能源中心持仓按合约、方向、投机套保属性合并，其余交易所原样保留。
        /// </summary>
        public static List<PositionInfo> MergeShfeInePositions(List<PositionInfo> positions)
        {
            // A null input gives an empty list. Entries keep the order in which their key first
            // appears.
            var merged = new List<PositionInfo>();
            if (positions == null)
            {
                return merged;
            }
            foreach (var pos in positions)
            {
                if (pos.Exchange != Exchange_F.SHFE && pos.Exchange != Exchange_F.INE)
                {
                    merged.Add(pos);
                    continue;
                }
                // The first position with a given symbol, side and hedge flag becomes the
                // accumulator. Later matches are folded into that same object, so the caller's
                // PositionInfo instances are changed in place.
                var exist = merged.Find(a => a.Symbol == pos.Symbol && a.PosSide == pos.PosSide && a.HedgeFlag == pos.HedgeFlag);
                if (exist == null)
                {
                    merged.Add(pos);
                    continue;
                }
                exist.DropIncome += pos.DropIncome;
                exist.DropIncomeFloat += pos.DropIncomeFloat;
                exist.Frozen += pos.Frozen;
                exist.Margin += pos.Margin;
                exist.MarketValue += pos.MarketValue;
                exist.TodayEnablePosition += pos.TodayEnablePosition;
                exist.TodayPositon += pos.TodayPositon;
                // Average prices are weighted by position net of TasPosition. For example, a
                // position of 5 with TasPosition 1 at 100 merged with 3 and TasPosition 0 at 110
                // gives (100*4 + 110*3) / 7 ≈ 104.29.
                var existVolume = exist.Position - exist.TasPosition;
                var addVolume = pos.Position - pos.TasPosition;
                exist.OpenAvgPrice = AdapterStringExtensions.Divide(exist.OpenAvgPrice * existVolume + pos.OpenAvgPrice * addVolume, existVolume + addVolume, 0d);
                exist.HoldAvgPrice = AdapterStringExtensions.Divide(exist.HoldAvgPrice * existVolume + pos.HoldAvgPrice * addVolume, existVolume + addVolume, 0d);
                // The volumes are added only after both averages are computed, because existVolume
                // has to use the values from before the merge.
                exist.Position += pos.Position;
                exist.TasPosition += pos.TasPosition;
                exist.TasPositionCost += pos.TasPositionCost;
            }
            return merged;
        }
    }
}
