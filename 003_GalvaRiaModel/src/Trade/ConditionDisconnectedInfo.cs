namespace GalvaRia.Model;

/// <summary>
/// Notice that the session with the condition-order gateway was lost.
/// </summary>
public class ConditionDisconnectedInfo
{
    public int Reason { get; set; }
    public string Message { get; set; }
}
