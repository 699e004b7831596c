namespace GalvaRia.Model;

/// <summary>
/// Query of the customized rates of a user.
/// </summary>
public class GetCustomizedRateArg
{
    public string UserId { get; set; }
}
