namespace GalvaRia.Model;

/// <summary>
/// Option data of a position: royalty and the greeks.
/// </summary>
public class PositionOptionInfo
{
    public double Rolty { get; set; }
    public double Delta { get; set; }
    public double Gamma { get; set; }
    public double Theta { get; set; }
    public double Vega { get; set; }
    public double Rho { get; set; }
    public double DollarDelta { get; set; }
    public double DollarGamma { get; set; }
    public double DollarTheta { get; set; }
    public double DollarVega { get; set; }
    public double DollarRho { get; set; }

    /// <summary>
    /// Every member is a double, so this shallow clone gives a fully separate copy.
    /// </summary>
    public PositionOptionInfo DeepCopy() => (PositionOptionInfo)MemberwiseClone();
}
