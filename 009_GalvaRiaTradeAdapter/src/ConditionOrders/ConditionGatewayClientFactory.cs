/*
 * Creates a fresh condition gateway client on each call and passes the given API id straight to
 * its constructor.
 */
namespace GalvaRia.TradeAdapter.ConditionOrders
{
    public sealed class ConditionGatewayClientFactory : IConditionGatewayClientFactory
    {
        public IConditionGatewayClient Create(string apiId)
        {
            return new ConditionGatewayClient(apiId);
        }
    }
}
