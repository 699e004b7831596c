/*
 * Handles column-sort events by clearing the grid's selection and reloading in the way that fits
 * its data source. Local-securities blocks with a non-empty list, or the option watch assist
 * block, ask the host to request again. Local blocks with only markets let an option-rank grid
 * re-filter itself. All other blocks re-request.
 */
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Linq;

namespace GalvaRia.Widgets.Component
{
    /// <summary>
    ///     排序功能
    /// </summary>
    internal class ColumnSortFunction : PaintGridFunctionBase
    {
        #region Construction...

        /// <summary>
        ///     构造函数
        /// </summary>
        public ColumnSortFunction() : base(new[] { PaintGridEventType.ColumnSort }, true)
        {
        }

        #endregion Construction...

        public override PaintGridComponentType ComponentType => PaintGridComponentType.SecuritiesSort;

        /// <summary>
        ///     接收表格事件
        /// </summary>
        /// <param name="type">事件类型</param>
        /// <param name="e">事件参数</param>
        public override void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e)
        {
            switch (type)
            {
                case PaintGridEventType.ColumnSort:
                    // Any other argument type is ignored.
                    if (e is ColumnSortArgs)
                    {
                        SecuritiesSorting();
                    }

                    break;
            }
        }

        /// <summary>
        ///     开始排序
        /// </summary>
        private void SecuritiesSorting()
        {
            try
            {
                // Hidden or missing grids are left alone; exceptions are reported and not
                // rethrown.
                if (SecurityGrid != null && IsSecurityGridVisible)
                {
                    // Select=0
                    (SecurityGrid as ISecurityGridSelectionInterface)?.ClearSelection();

                    if (BlockExtension.IsLocalSecuritiesBlock(SecurityGrid.GridBlock))
                    {
                        LocalSecurititesSorting();
                    }
                    else
                    {
                        NotifyHost(PaintGridEventType.DoRequestAgain);
                    }
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "SecuritiesSortingAsync." + nameof(ColumnSortFunction));
            }
        }

        /// <summary>
        ///     本地排序
        /// </summary>
        private void LocalSecurititesSorting()
        {
            // The option watch assist block takes this branch even when its local list is empty.
            if ((SecurityGrid.LocalSecurities != null && SecurityGrid.LocalSecurities.Count > 0) ||
                SecurityGrid.GridBlock == Blocks.OptionWatchAssist)
            {
                // Grids that are not IBoardTypeSettable get no re-request from this branch.
                if (SecurityGrid is not IBoardTypeSettable settableGrid)
                {
                    return;
                }

                settableGrid.GetBordType();

                NotifyHost(PaintGridEventType.DoRequestAgain);
            }
            else if (SecurityGrid.LocalMarkets != null && SecurityGrid.LocalMarkets.Any())
            {
                // With no local securities but some local markets, option-rank grids re-filter
                // themselves and other grids re-request.
                if (SecurityGrid is IOptionRankSecurityInterface otr)
                {
                    otr.OnFilterChanged();
                }
                else
                {
                    NotifyHost(PaintGridEventType.DoRequestAgain);
                }
            }
            else
            {
                // Neither securities nor markets: nothing reloads and only a warning is logged.
                LogHelper.Quote.LogWarn("Sorting error Local Securities count is zero!");
                return;
            }
        }
    }
}
