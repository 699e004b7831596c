/*
 * Static helpers for the DIY arbitrage feature. They build a Security in the UUAM market and check
 * the operation switches for arbitrage quoting and trading. They also compare two lists in order
 * and return the current user's config directory, creating it if absent.
 */
using System.IO;
using System.Net.Http;
using GalvaRia.Business.FeatureSwitches;
using GalvaRia.Business.Paths;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.DiyArbitrage
{
    public class DiyArbitrageHelper
    {
        public static Security GetSecurity(string codeStr)
        {
            return new Security(Markets.UUAM, codeStr);
        }
        /// <summary>
        /// Trading also needs quoting to be enabled. A missing config counts as enabled; otherwise
        /// only IsAvailable == 1 enables it.
        /// </summary>
        public static async Task<bool> IsArbitrageTradeEnable()
        {
            if (!await IsArbitrageQuoteEnable())
                return false;
            OperationConfig? operationConfig = await OperationManager.Getinstance().GetOperationConfig(FutureOperationType.DiyArbitrageTrade);
            return operationConfig == null || operationConfig.IsAvailable == 1;
        }

        public static async Task<bool> IsArbitrageQuoteEnable()
        {
            OperationConfig? operationConfig = await OperationManager.Getinstance().GetOperationConfig(FutureOperationType.DiyArbitrageQuote);
            return operationConfig == null || operationConfig.IsAvailable == 1;
        }
        /// <summary>
        /// Null on either side counts as changed. Otherwise the elements must match in order, so
        /// [A,B] versus [B,A] is a change.
        /// </summary>
        public static bool GetIsListChanged<T>(List<T> oldSecurities, List<T> newSecurities) where T : IEquatable<T>
        {
            if (oldSecurities == null || newSecurities == null)
                return true;
            if (oldSecurities.Count != newSecurities.Count)
                return true;
            for (int i = 0; i < oldSecurities.Count; ++i)
            {
                if (oldSecurities[i].Equals(newSecurities[i]) == false)
                    return true;
            }
            return false;
        }
        
        //获取diy文件夹
        public static string GetConfigDir()
        {
            string filePath = AppPaths.GetDiyArbitrageDir(Authentication.CurrentUserStorageIdentity.Require("DiyArbitrageHelper"));
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            return filePath;
        }
    }
}
