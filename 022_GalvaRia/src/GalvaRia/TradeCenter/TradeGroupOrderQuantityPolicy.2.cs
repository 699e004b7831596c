/*
 * Converts the volume entered for a group order into the volume for one account, according to the
 * group's strategy. The Multiple and both balance-ratio strategies scale against the main account,
 * while Average and the proportion strategies divide across the checked accounts. Balances come
 * from the getAssetInfo delegate, and any missing data counts as zero.
 */
namespace GalvaRia.TradeCenter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using GalvaRia.Model;
    using GalvaRia.Util;

    public static class TradeGroupOrderQuantityPolicy
    {
        public static int GetOrderQuantity(
            TradeGroupStrategy strategy,
            int inputVol,
            TradeAccount account,
            TradeAccount mainAccount,
            List<TradeAccount> checkedAccounts,
            Func<BrokerAccount, AssetInfo> getAssetInfo)
        {
            // Returns 0 when either account lacks a BrokerAccount, when inputVol is zero or
            // negative, or when the strategy is not listed in the switch.
            if (account?.BrokerAccount == null || mainAccount?.BrokerAccount == null)
            {
                return 0;
            }

            if (inputVol <= 0)
            {
                return 0;
            }

            // A null checked list becomes empty, so Average and the proportion sums then work over
            // zero accounts.
            var accountCount = checkedAccounts ?? new List<TradeAccount>();

            switch (strategy)
            {
                case TradeGroupStrategy.Multiple:
                    // The ratio times inputVol is truncated toward zero by the int cast.
                    return (int)(account.OrderMultiple.Divide(mainAccount.OrderMultiple) * inputVol);
                case TradeGroupStrategy.AssetRatio:
                    return ApplyRatio(GetTotalAsset(getAssetInfo, account).Divide(GetTotalAsset(getAssetInfo, mainAccount)), inputVol);
                case TradeGroupStrategy.AvailableBalanceRatio:
                    return ApplyRatio(GetAvailableBalance(getAssetInfo, account).Divide(GetAvailableBalance(getAssetInfo, mainAccount)), inputVol);
                case TradeGroupStrategy.Average:
                    return inputVol.Divide(accountCount.Count);
                case TradeGroupStrategy.ProportionSum:
                    return (account.OrderShare * inputVol).Divide(accountCount.Sum(d => d.OrderShare));
                case TradeGroupStrategy.ProportionTotalAsset:
                    // The denominator sums the total asset of every checked account, and accounts
                    // without asset data add 0.
                    return ApplyRatio(GetTotalAsset(getAssetInfo, account).Divide(accountCount.Sum(d => GetTotalAsset(getAssetInfo, d))), inputVol);
                default:
                    return 0;
            }
        }

        private static int ApplyRatio(double ratio, int quantity)
        {
            // The result is rounded to one decimal and then truncated by the cast. So 2.96 rounds
            // to 3.0 and gives 3, while 2.94 becomes 2.9 and gives 2.
            return (int)Math.Round(ratio * quantity, 1);
        }

        private static double GetTotalAsset(Func<BrokerAccount, AssetInfo> getAssetInfo, TradeAccount account)
        {
            return GetAssetInfo(getAssetInfo, account)?.CurrentBalance ?? 0;
        }

        private static double GetAvailableBalance(Func<BrokerAccount, AssetInfo> getAssetInfo, TradeAccount account)
        {
            return GetAssetInfo(getAssetInfo, account)?.Available ?? 0;
        }

        private static AssetInfo GetAssetInfo(Func<BrokerAccount, AssetInfo> getAssetInfo, TradeAccount account)
        {
            // A missing delegate or broker account gives null, which the callers above turn into a
            // balance of 0.
            if (getAssetInfo == null || account?.BrokerAccount == null)
            {
                return null;
            }

            return getAssetInfo(account.BrokerAccount);
        }
    }
}
