namespace GalvaRia.TradeAdapter.ConditionOrders
{
    /// <summary>
    /// Builds one condition gateway client per apiId; the condition request service owns and
    /// disposes what it gets.
    /// </summary>
    public interface IConditionGatewayClientFactory
    {
        IConditionGatewayClient Create(string apiId);
    }
}
