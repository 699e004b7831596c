/*
 * Derives fund usage as the share of current balance that is not available, as a percentage.
 */
using System;
using GalvaRia.Model;

namespace GalvaRia.Trade.Widgets.Common
{
    /// <summary>
    /// 资金资产派生指标的统一口径。
    /// 资金使用率以当前动态权益为分母，已用资金由动态权益与可用资金差直接派生。
    /// </summary>
    public static class TradeAssetMetrics
    {
        /// <summary>计算资金使用率；当前余额为零时返回零。</summary>
        public static double CalculateFundUsagePercent(AssetInfo? asset)
        {
            if (asset == null || asset.CurrentBalance <= 0)
            {
                return 0;
            }

            // A balance of 1000 with 250 available gives 75. If available exceeds the balance, the
            // result is clamped to 0.
            return Math.Max(0, asset.CurrentBalance - asset.Available)
                / asset.CurrentBalance * 100;
        }
    }
}
