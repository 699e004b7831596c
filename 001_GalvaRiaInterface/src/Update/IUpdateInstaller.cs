namespace GalvaRia.Interface.Update;

public interface IUpdateInstaller
{
    /// <summary>
    /// ResultInfo is fully qualified because this file has no using for GalvaRia.Model.
    /// </summary>
    Task<GalvaRia.Model.ResultInfo> LaunchAsync(UpdateInstallRequest request);
}
