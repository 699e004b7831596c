namespace GalvaRia.Model;

/// <summary>
/// Client login to the condition-order gateway.
/// </summary>
public class ConditionGatewayLoginArg
{
    public string ClientId { get; set; }
    public string Version { get; set; }
    public string PcName { get; set; }
    public string HostName { get; set; }
}
