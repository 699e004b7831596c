namespace GalvaRia.QuoteCenter.Data;

public partial class DataCenter
{
    /// <summary>
    /// Readiness is decided entirely by the connection controller; this method adds no check of its
    /// own.
    /// </summary>
    public async Task<bool> IsClientReadyAsync()
    {
        return await connectionController.a();
    }
}
