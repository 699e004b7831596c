namespace GalvaRia.QuoteCenter.Data;

public partial class DataCenter
{
    /// <summary>
    /// Ready means a user is logged in and the quote link is connected.
    /// </summary>
    public Task<bool> IsClientReadyAsync()
    {
        return Task.FromResult(connectionController.HasUser() && IsQuoteConnected);
    }
}
