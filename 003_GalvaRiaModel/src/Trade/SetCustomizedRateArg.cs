namespace GalvaRia.Model;

/// <summary>
/// New customized rates of a user.
/// </summary>
public class SetCustomizedRateArg
{
    public string UserId { get; set; }
    public double CommissionRate { get; set; }
    public int MarginRate { get; set; }
}
