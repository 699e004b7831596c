namespace GalvaRia.Model;

/// <summary>
/// Extra login settings of a trade adapter: counter extension values and the collected terminal information.
/// </summary>
public class TradeAdapterCfgEx
{
    public string SafeMode { get; set; }
    public string CommunicatePwd { get; set; }
    public string SystemInfo { get; set; }
    public int SysInfoResult { get; set; }
    public bool IsFens { get; set; }
}
