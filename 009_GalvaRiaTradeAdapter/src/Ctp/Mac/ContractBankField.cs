/*
 * Maps a native bank record as a sequential struct: four fixed-width text buffers exposed as
 * strings through StringHelper, followed by an activity flag and a response-info value in
 * declaration order.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ContractBankField
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
	private byte[] brokerId;

	public string BrokerId
	{
		get { return StringHelper.GetString(brokerId); }
		set { brokerId = StringHelper.ToBytes(value, 11); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
	private byte[] bankId;

	public string BankId
	{
		get { return StringHelper.GetString(bankId); }
		set { bankId = StringHelper.ToBytes(value, 4); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
	private byte[] bankBrchId;

	public string BankBrchId
	{
		get { return StringHelper.GetString(bankBrchId); }
		set { bankBrchId = StringHelper.ToBytes(value, 5); }
	}

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 101)]
	private byte[] bankName;

	public string BankName
	{
		get { return StringHelper.GetString(bankName); }
		set { bankName = StringHelper.ToBytes(value, 101); }
	}

	/// <summary>
	/// A bool field marshals by default as a 4-byte Win32 BOOL. After the 11+4+5+101 = 121 bytes of
	/// text, it is padded to offset 124.
	/// </summary>
	public bool IsActive;

	public RspInfoField RspInfo;
}
