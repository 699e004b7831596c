/*
 * Binds managed code to a native condition-order library through P/Invoke: each extern method
 * resolves to the C export of the same name, strings are marshalled as ANSI character pointers,
 * and calls use the Cdecl convention. Three getters and ReleaseCallBack_C take an apiID, and one
 * getter returns the ulong investor key that most order calls take as an argument. The order calls
 * carry a requestId passed in by the caller and return an int. The two complex-condition insert
 * and modify calls take an apiID plus one string holding the condition items.
 */
using GalvaRia.Logging;
using GalvaRia.TradeAdapter.Ctp;
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using GalvaRia.Model;

namespace GalvaRia.TradeAdapter.ConditionOrders
{
    internal static class ConditionNativeMethods
    {
        /// <summary>
        /// The runtime resolves this name when an extern here is first called, not at startup, so a
        /// missing library surfaces as DllNotFoundException at that call.
        /// </summary>
        private const string DllName = "libConditionCppWrap.dylib";

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void ReleaseCallBack_C(string apiID, int methodType);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ulong GetInvestorKey_C(string apiID);

        /// <summary>
        /// Returns a raw native pointer rather than a managed string, so the caller has to convert
        /// it, for example with Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern System.IntPtr GetTradeToken_C(string apiID);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern System.IntPtr GetApiVersion_C(string apiID);

        /// <summary>
        /// Arguments bind by position, so they must match the native parameter order exactly;
        /// investorKey comes before investorId here but after it in the modify call.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ConditionInsertOrder_C(int requestId, ulong investorKey, string investorId, string instrumentId, uint instrumentType, string exchangeId, int direction, string offsetFlag, int priceType, double limitPrice, uint volume, uint validPeriodCount, string conditionSignal, int initFlag, uint conditionType, string conditionInfo, string brokerId, int slidePriceType, double slideValue);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ConditionModifyOrder_C(int requestId, string investorId, ulong investorKey, string orderNo, int initFlag, int priceType, uint volume, string conditionSignal, double limitPrice, uint validPeriodCount, int direction, string offsetFlag, int conditionType, int slidePriceType, double slideValue);

        /// <summary>
        /// In the single-order calls investorKey is the last argument, after orderNo, unlike the
        /// insert and multi-query calls.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ConditionQueryOrder_C(int requestId, string investorId, string orderNo, ulong investorKey);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ConditionMultiQueryOrder_C(int requestId, string investorId, ulong investorKey, string brokerId, uint startDate, uint endDate, int conditionStatus, uint conditionType);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ConditionPauseOrder_C(int requestId, string investorId, string orderNo, ulong investorKey);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ConditionActivateOrder_C(int requestId, string investorId, string orderNo, ulong investorKey);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ConditionCancelOrder_C(int requestId, string investorId, string orderNo, ulong investorKey);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ConditionDeleteOrder_C(int requestId, string investorId, string orderNo, ulong investorKey);

        /// <summary>
        /// By default the bool is marshalled as a 4-byte integer, nonzero for true.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ConditionSetAutoCancel_C(int requestId, ulong investorKey, bool autoCancel);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ConditionQueryAutoCancel_C(int requestId, ulong investorKey);

        /// <summary>
        /// Unlike the other order calls this one takes the apiID instead of an investor key, with
        /// all condition items packed into one string.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ComplexConditionInsert_C(string apiID, int requestId, string conditionItemList);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ComplexConditionModify_C(string apiID, int requestId, string conditionItemList);

        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ComplexConditionQuery_C(int requestId, string investorId, ulong investorKey, string brokerId, uint startDate, uint endDate, int conditionStatus, uint conditionType, string orderNo, uint instrumentType);
    }
}
