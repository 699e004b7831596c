/*
 * Describes an account-registration record for the native CTP interface as a marshalable struct,
 * so the runtime can copy it field by field to and from native memory. Text values are held in
 * private fixed-size byte arrays behind string properties that convert through StringHelper using
 * the same size as the array. Single-byte codes, the int and the embedded RspInfoField are
 * marshaled directly.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRia.TradeAdapter.Ctp.Mac
{

    /// <summary>
    /// A C# struct uses sequential layout by default, so field declaration order is the native
    /// layout and must not be reordered. Only the fields are marshaled; the properties are wrappers
    /// around them.
    /// </summary>
    public struct AccountregisterField
    {
        /// <summary>
        /// Each SizeConst must equal the length that its setter passes to StringHelper.ToBytes, so
        /// a size change has to be made in both places.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private Byte[] tradeDay;

        public string TradeDay
        {
            set { tradeDay = StringHelper.ToBytes(value, 9); }
            get { return StringHelper.GetString(tradeDay); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private Byte[] bankId;

        public string BankId
        {
            set { bankId = StringHelper.ToBytes(value, 4); }
            get { return StringHelper.GetString(bankId); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        private Byte[] bankBranchId;

        public string BankBranchId
        {
            set { bankBranchId = StringHelper.ToBytes(value, 5); }
            get { return StringHelper.GetString(bankBranchId); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
        private Byte[] bankAccount;

        public string BankAccount
        {
            set { bankAccount = StringHelper.ToBytes(value, 41); }
            get { return StringHelper.GetString(bankAccount); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
        private Byte[] brokerId;

        public string BrokerId
        {
            set { brokerId = StringHelper.ToBytes(value, 11); }
            get { return StringHelper.GetString(brokerId); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        private Byte[] brokerBranchId;

        public string BrokerBranchId
        {
            set { brokerBranchId = StringHelper.ToBytes(value, 31); }
            get { return StringHelper.GetString(brokerBranchId); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        private Byte[] accountId;

        public string AccountId
        {
            set { accountId = StringHelper.ToBytes(value, 13); }
            get { return StringHelper.GetString(accountId); }
        }

        /// <summary>
        /// Raw single-byte code fields are read and written directly, with no string conversion.
        /// </summary>
        public Byte IdCardType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
        private Byte[] identifiedCardNo;

        public string IdentifiedCardNo
        {
            set { identifiedCardNo = StringHelper.ToBytes(value, 51); }
            get { return StringHelper.GetString(identifiedCardNo); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 51)]
        private Byte[] customerName;

        public string CustomerName
        {
            set { customerName = StringHelper.ToBytes(value, 51); }
            get { return StringHelper.GetString(customerName); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private Byte[] currencyId;

        public string CurrencyId
        {
            set { currencyId = StringHelper.ToBytes(value, 4); }
            get { return StringHelper.GetString(currencyId); }
        }

        public Byte OpenOrDestroy;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private Byte[] regDate;

        public string RegDate
        {
            set { regDate = StringHelper.ToBytes(value, 9); }
            get { return StringHelper.GetString(regDate); }
        }
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        private Byte[] outDate;

        public string OutDate
        {
            set { outDate = StringHelper.ToBytes(value, 9); }
            get { return StringHelper.GetString(outDate); }
        }
        /// <summary>
        /// Under sequential layout this int is aligned between byte-sized fields, so the types and
        /// positions of its neighbours affect the struct's total size.
        /// </summary>
        public int TID;
        public Byte CustType;
        public Byte BankAccType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 161)]
        private Byte[] longCustomerName;

        public string LongCustomerName
        {
            set { longCustomerName = StringHelper.ToBytes(value, 161); }
            get { return StringHelper.GetString(longCustomerName); }
        }
        /// <summary>
        /// The response info is embedded by value at the end, so its own layout is part of this
        /// record's layout.
        /// </summary>
        public RspInfoField RspInfo;

    }
}
