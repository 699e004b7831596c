namespace GalvaRia.Business;

/// <summary>
/// Marks a futures order panel. The selection dispatcher and the workspace look for a visible one
/// to hand the selected security to, through the panel's ISecuritySettable security property.
/// </summary>
public interface IFuturesOrderPanel
{
}
