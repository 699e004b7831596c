/*
 * Resolves the operation type used for position rows and publishes the selected position to quick
 * pricing as a reverse-open quote. The parameterless overload reads the grid's selected row and
 * logs any exception. The public overload sends only non-option positions with a positive
 * available quantity, built by QuickPricingFactory.BuildReverseOpenQuote.
 */
using Avalonia.Controls;
using GalvaRia.Interface.Market;
using GalvaRia.Model;
using GalvaRia.Model.Order;
using GalvaRia.Trade.Widgets.Common;
using System;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Interface.Ordering;
using GalvaRia.Business.Trade.Interface;
using GalvaRia.Interface.SymbolStatic;
using GalvaRia.Language.Keys;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    /// <summary>
    /// 处理持仓组件的行操作选项
    /// </summary>
    public partial class PositionWidget : GalvaRia.Trade.Widgets.Common.TradeWidgetBase
    {
        #region 行操作选择处理

        /// <summary>
        /// Both branches return Close, so the result does not depend on the position.
        /// </summary>
        private TradeOperationType ResolveAssemblyOperationType(PositionInfo position)
        {
            if (position == null)
                return TradeOperationType.Close;

            return TradeOperationType.Close;
        }
        #endregion

        #region 发布行选定项到对应流程中（或通知）
        private void PublishSelectToPricingVessel()
        {
            try
            {
                // No selection or a row without data publishes nothing.
                var nextInfo = GridSelectedRow?.Data;
                if (nextInfo == null)
                    return;

                PublishSelectToPricingVessel(nextInfo);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[PositionWidget] PublishContractSelection failed", ex);
            }
        }
        #endregion

        #region 反向持仓
        /// <summary>
        /// 发布选择行报价数据（手数修饰）
        /// </summary>
        public void PublishSelectToPricingVessel(PositionInfo positionInfo)
        {
            if (positionInfo == null) return;

            // The available quantity becomes the lot count; zero or negative publishes nothing.
            var lots = positionInfo.AvaliablePosition;
            if (lots <= 0) return;

            // 期权持仓不发布
            if (!positionInfo.IsOption)
            {
                // The returned task is discarded, and option positions never reach this call.
                _ = Main.QuickPricing.QuoteReceive(new QuickPricingItem()
                {
                     DriverPriceFeedFrom = QuickPricingFactory.BuildReverseOpenQuote(positionInfo,
                                                              lots)
                    
                });
            }
        }
        #endregion
    }
}
