/*
 * A V3 subscription whose parameters round-trip through ProtocolV3Rules. Its push key uses the
 * same method_market[money] form that DataResponseV3 builds for incoming pushes.
 */
namespace GalvaRia.QuoteCenter.Protocols
{
    using GalvaRia.QuoteCore;
    using GalvaRia.QuoteCore.Protocols;

    public class DataSubscriptionV3 : DataSubscription
    {
        public override string SubscriptionString
        {
            get { return ProtocolV3Rules.ParameterDictionaryToString(ParameterDictionary); }
            set { ParameterDictionary = ProtocolV3Rules.StringToParameterDictionary(value); }
        }

        public override DataPushKey PushKey
        {
            get
            {
                // A missing market falls back to the same fixed string that DataResponseV3 uses,
                // while "method" has no fallback. Example: method m, a market parsing to X and
                // money 7 give "m_X7".
                if (!ParameterDictionary.TryGetValue("market", out string market))
                    market = "UUUU";
                string sharedKey = $"{ParameterDictionary["method"]}_{GalvaRia.Model.Market.Parse(market)}";
                DataPushKey dataPushKey = new DataPushKey();
                if (ParameterDictionary.TryGetValue("money", out string money))
                    sharedKey += money;
                dataPushKey.SharedKey = sharedKey;
                return dataPushKey;
            }
        }

        public override BinaryPack ToBinaryPack()
        {
            return ProtocolV3Rules.ParameterDictionaryToBinaryPack(ParameterDictionary);
        }
    }
}
