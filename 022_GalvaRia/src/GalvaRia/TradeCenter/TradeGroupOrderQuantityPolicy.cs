/*
 * Works out how many lots one account in a trade group should order, based on the group's
 * strategy. OrderVol scales the input by the ratio of order multiples against the main account.
 * Balance and Available scale by the ratio of asset figures against the main account. Average
 * splits the input evenly across the checked accounts. AccountShare and BalancePro scale against
 * totals summed over the checked accounts.
 */
using GalvaRia.Model;
using GalvaRia.Util;
using System;
using System.Linq;

namespace GalvaRia.TradeCenter
{
    public static class TradeGroupOrderQuantityPolicy
    {
        /// <summary>
        /// Per-account order quantity under a group strategy. <paramref name="getAssetInfo"/> resolves an
        /// account's balance/available (may return null).
        /// </summary>
        public static int GetOrderQuantity(
            TradeGroupStrategy strategy,
            int inputVol,
            TradeAccount account,
            TradeAccount mainAccount,
            System.Collections.Generic.List<TradeAccount> checkedAccounts,
            Func<BrokerAccount, AssetInfo> getAssetInfo)
        {
            // Returns 0 when the account or the main account has no broker account.
            if (account?.BrokerAccount == null || mainAccount?.BrokerAccount == null)
            {
                return 0;
            }
            // A zero or negative input volume gives 0 lots under every strategy.
            if (inputVol <= 0)
            {
                return 0;
            }
            // A null checked list is replaced by an empty one, so the Count and Sum calls below do
            // not throw.
            var accounts = checkedAccounts ?? new System.Collections.Generic.List<TradeAccount>();

            switch (strategy)
            {
                case TradeGroupStrategy.OrderVol:
                    // The cast truncates toward zero, with no rounding first.
                    return (int)(account.OrderMultiple.Divide(mainAccount.OrderMultiple) * inputVol);
                case TradeGroupStrategy.Balance:
                    return RoundToLots(GetBalance(getAssetInfo, account).Divide(GetBalance(getAssetInfo, mainAccount)), inputVol);
                case TradeGroupStrategy.Available:
                    return RoundToLots(GetAvailable(getAssetInfo, account).Divide(GetAvailable(getAssetInfo, mainAccount)), inputVol);
                case TradeGroupStrategy.Average:
                    // The input is divided by the number of checked accounts, not by any ratio to
                    // the main account.
                    return inputVol.Divide(accounts.Count);
                case TradeGroupStrategy.AccountShare:
                    // The account's share times the input, divided by the total share of all
                    // checked accounts.
                    return (account.OrderShare * inputVol).Divide(accounts.Sum(x => x.OrderShare));
                case TradeGroupStrategy.BalancePro:
                    // The account's balance as a fraction of the summed balances of all checked
                    // accounts, not the ratio to the main account.
                    return RoundToLots(GetBalance(getAssetInfo, account).Divide(accounts.Sum(x => GetBalance(getAssetInfo, x))), inputVol);
                default:
                    // An unknown strategy gives 0 lots.
                    return 0;
            }
        }

        /// <summary>
        /// Rounds the ratio-scaled quantity to one decimal, then truncates it to whole lots.
        /// </summary>
        private static int RoundToLots(double ratio, int inputVol)
        {
            // Rounding first absorbs floating-point error before the cast. For example, ratio 0.66
            // with input 3 gives 1.98, which rounds to 2.0 and becomes 2 lots instead of 1. A
            // ratio of 0.5 with input 7 gives 3.5 and becomes 3.
            return (int)Math.Round(ratio * inputVol, 1);
        }

        private static double GetBalance(Func<BrokerAccount, AssetInfo> getAssetInfo, TradeAccount account)
        {
            // Missing asset info counts as a balance of 0.
            return GetAssetInfo(getAssetInfo, account)?.CurrentBalance ?? 0;
        }

        private static double GetAvailable(Func<BrokerAccount, AssetInfo> getAssetInfo, TradeAccount account)
        {
            return GetAssetInfo(getAssetInfo, account)?.Available ?? 0;
        }

        private static AssetInfo GetAssetInfo(Func<BrokerAccount, AssetInfo> getAssetInfo, TradeAccount account)
        {
            if (getAssetInfo == null || account?.BrokerAccount == null)
            {
                return null;
            }
            return getAssetInfo(account.BrokerAccount);
        }
    }
}
