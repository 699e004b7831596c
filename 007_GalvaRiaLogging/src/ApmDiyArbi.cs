/*
 * Reports a failed custom arbitrage operation as an apm_error log under
 * DiyArbitrage/DiyArbitrageFailed. The JSON always holds the method type and error message, and
 * the three optional fields are added only when not null, so empty strings still appear. The error
 * code, -1 by default, is sent as decimal text and is part of AddApmLog's throttle key.
 */
using GalvaRia.Logging;
using System.Text.Json.Nodes;

namespace GalvaRia.Logging
{
    public static class ApmDiyArbi
    {
        public static void CollectDiyArbitrageLog(string methodType, string errorMsg, string? arbitrageName = null, string? prefix = null, string? contractCode = null, int errorCode = -1)
        {
            var jObject = new JsonObject();
            jObject.Add("ArbitrageMethodType", methodType);
            jObject.Add("ErrorMsg", errorMsg);
            if (arbitrageName != null)
            {
                jObject.Add("ArbitrageName", arbitrageName);
            }
            if (prefix != null)
            {
                jObject.Add("ArbitrageDetail", prefix);
            }
            if (contractCode != null)
            {
                jObject.Add("ArbitrageCode", contractCode);
            }
            APMImport.AddApmLog("pc-bussiness", "apm_error", "DiyArbitrage", "DiyArbitrageFailed", errorCode.ToString(), jObject.ToJsonString(), "");
        }
    }
}
