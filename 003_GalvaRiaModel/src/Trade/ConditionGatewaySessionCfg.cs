namespace GalvaRia.Model;

/// <summary>
/// Settings of a session with the condition-order gateway.
/// </summary>
public class ConditionGatewaySessionCfg
{
    public string ApiId { get; set; }
    public List<string> GatewayAddresses { get; set; } = new();
    public string License { get; set; }
    public bool NeedInit { get; set; }
    public bool EnableAutoReconnect { get; set; }
    public int HeartBeatIntervalSeconds { get; set; }
    public bool WriteBusinessLog { get; set; }
}
