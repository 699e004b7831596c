/*
 * Lays out one titled security grid per cell descriptor in a two-column panel and keeps a single
 * security selected across all of them. The constructor fills the cells row by row, and BuildCell
 * configures each grid and loads either a fixed list of securities or a block. Each grid that
 * supports selection is subscribed and tracked. When one grid reports a real security,
 * OnGridSelectionChanged clears the other grids, stores the security and raises the panel's own
 * event. Once a selection has been resolved, automatic first-row selection is switched off in
 * every tracked grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages
{
    /// <summary>证券全貌多格面板。</summary>
    internal sealed class MarketPanoramaPanel : UserControl, ISecuritySelectionObservable
    {
        /// <summary>
        /// Only grids that implement the selection interface are kept here, in cell order, so
        /// placeholder cells never take part in selection syncing.
        /// </summary>
        private readonly List<ISecurityGridSelectionInterface> _gridSelections = new();
        private readonly Security _initialSelectedSecurity;
        private readonly bool _hasInitialSelectedSecurity;
        /// <summary>
        /// Re-entrancy guard that stays set while other grids are being cleared during a sync.
        /// </summary>
        private bool _isSyncingSelection;
        /// <summary>
        /// Starts as BadSecurity and changes only when a grid reports a valid selection; the
        /// initial security passed to the constructor is not copied here.
        /// </summary>
        private Security _selectedSecurity = Security.BadSecurity;

        public MarketPanoramaPanel(IReadOnlyList<PanoramaCellDescriptor> cells, Security initialSelectedSecurity = null)
        {
            if (cells == null)
            {
                throw new ArgumentNullException(nameof(cells));
            }

            _initialSelectedSecurity = initialSelectedSecurity ?? Security.BadSecurity;
            // A null argument is normalised to BadSecurity first, so this flag is false for both
            // null and bad securities.
            _hasInitialSelectedSecurity = !Security.IsNullOrBad(_initialSelectedSecurity);

            FxGrid root = new()
            {
                RowDefinitions = new RowDefinitions("*,*,*"),
                ColumnDefinitions = new ColumnDefinitions("*,*"),
            };

            for (int i = 0; i < cells.Count; i++)
            {
                PanoramaCellDescriptor descriptor = cells[i];
                // Cells fill row-major across two columns: index 3 gives row 3 / 2 = 1 and column
                // 3 % 2 = 1, the right cell of the second row.
                int row = i / 2;
                int column = i % 2;
                var cell = BuildCell(descriptor);
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, column);
                root.Children.Add(cell);
            }

            Content = root;
        }

        public Security SelectedSecurity
        {
            get { return _selectedSecurity; }
        }

        public event EventHandler<SecuritySelectionChangedEventArgs> SecuritySelectionChanged;

        private Control BuildCell(PanoramaCellDescriptor descriptor)
        {
            FxTextBlock
                title =
                    new FxTextBlock
                    {
                        Text = descriptor.Title,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 4, 0, 4),
                        IsBold = true
                    };

            var cfg = new SecurityGridConfigModel
            {
                ReqBlock = descriptor.Block,
                BoardType = descriptor.BoardType,
                SortField = descriptor.SortField,
                SortOrder = descriptor.SortOrder,
                GridDisplayName = descriptor.Title,
                IsSupportColumnSet = false,
                DefaultFrozenColumnCount = 3, //冻结证券列和代码列
                IsSupportOrderMenuItem = true
            };

            // The grid type is chosen from the config; a null result falls through to the
            // placeholder below.
            Widget? widget = SecurityGridHelper.CreateSecurityGridByType(cfg);

            Control? grid = widget;

            if (grid == null)
            {
                return new PlaceholderWidget(descriptor.Title);
            }

            if (widget is ISecurityGridViewInterface gridView)
            {
                //关闭默认的板块表头排序，使用表头下拉菜单进行排序
                gridView.CanSortFields = CreatePanoramaSortableFields(descriptor.BoardType);
                // Replaces the default header sorting with the panorama field list, so only the
                // fields returned below can be chosen.
                gridView.HeaderSortRestoreEnabled = true;
            }

            if (widget is ISecurityGrid securityGrid)
            {
                // A non-empty fixed list wins over the descriptor's block: the grid is switched to
                // the local-securities block, given a copy of the list, and then that block is
                // requested.
                if (descriptor.FixedSecurities != null && descriptor.FixedSecurities.Count > 0)
                {
                    securityGrid.GridBlock = Blocks.local_securities;
                    securityGrid.DisplayName = descriptor.Title;
                    securityGrid.OutSetLocalSecurities(new List<Security>(descriptor.FixedSecurities));
                    securityGrid.RequestBlockSecurities(Blocks.local_securities);
                }
                else
                {
                    securityGrid.RequestBlockSecurities(descriptor.Block);
                }
            }

            if (widget is ISecurityGridSelectionInterface selection)
            {
                // An initial security overrides every cell's auto-select-first request, so no grid
                // takes its first row in place of the given security.
                bool
                    shouldAutoSelectFirst =
                        descriptor.AutoSelectFirst
                        && !_hasInitialSelectedSecurity;

                selection.AutoSelectedFirstSecurity = shouldAutoSelectFirst;
                // Auto-selection is limited to once when either auto-select-first or an initial
                // security is in effect.
                selection.AutoSelectedOnlyOnce = shouldAutoSelectFirst || _hasInitialSelectedSecurity;
                if (_hasInitialSelectedSecurity)
                {
                    selection.SetSelectedSecurity(_initialSelectedSecurity, -1);
                }

                // The anonymous handler captures this grid, so the sync logic knows which grid
                // raised the event.
                selection.SecuritySelectionChanged += delegate { OnGridSelectionChanged(selection); };
                _gridSelections.Add(selection);
            }

            DockPanel cellContent = new FxDockPanel();
            DockPanel.SetDock(title, Dock.Top);
            cellContent.Children.Add(title);
            cellContent.Children.Add(grid);

            FxBorder border = new()
            {
                Margin = new Thickness(2),
                Child = cellContent
            };

            return border;
        }

        private static List<QuoteField> CreatePanoramaSortableFields(board_type boardType)
        {
            // The header list comes from the edit-header board type, and percentage headers are
            // then replaced based on the original board type.
            var editHeaderBoardType = Business.Managers.GridHeaderSchemeManager.Instance.GetEditHeaderBoardType(boardType);

            var headers = Business.Managers.GridHeaderSchemeManager.Instance.GetHeaderDefinitionListByType(editHeaderBoardType);
            headers = Business.Managers.GridHeaderSchemeManager.Instance.ReplacePercentageHeaders(headers, boardType);

            var fields = new List<QuoteField>();

            foreach (var header in headers)
            {
                var field = new QuoteField((uint)header.id, header.name);

                // Skips the zero field, security name, full code and original code, so these
                // columns are never offered as sort fields.
                if (field.Equals(QuoteFields.zero)
                    || field.Equals(QuoteFields.security_name)
                    || field.Equals(QuoteFields.full_code)
                    || field.Equals(QuoteFields.original_code))
                {
                    continue;
                }

                fields.Add(field);
            }

            return fields;
        }

        private void OnGridSelectionChanged(ISecurityGridSelectionInterface source)
        {
            // Clearing another grid can raise that grid's own selection event; this guard makes
            // such nested calls return at once.
            if (_isSyncingSelection)
            {
                return;
            }

            Security security = source.SelectedSecurities.FirstOrDefault();

            // Ignores empty or bad selections, such as the empty state left by ClearSelection, so
            // those never overwrite the stored security.
            if (security == null || Security.IsNullOrBad(security))
            {
                return;
            }

            try
            {
                _isSyncingSelection = true;
                // Runs before the other grids are cleared, so none of them can auto-select a first
                // row again afterward.
                DisableAutoSelectionAfterFirstResolvedSelection();

                foreach (var grid in _gridSelections)
                {
                    if (!ReferenceEquals(grid, source))
                    {
                        grid.ClearSelection();
                    }
                }

                _selectedSecurity = security;
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown; the finally block always clears the guard.
                Logging.LogHelper.Quote.LogError($"[MarketPanoramaPanel] 跨格单选同步失败: {ex}");
            }
            finally
            {
                _isSyncingSelection = false;
            }

            // Raised outside the try block and after the guard is reset, with the security read
            // from the source grid. It fires even if the sync threw before the stored security was
            // updated.
            SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(security));
        }

        /// <summary>
        /// 全貌选中具体证券后，关闭各子表的默认首行自动选中能力，避免任一子表的异步首帧再次抢占当前证券。
        /// </summary>
        private void DisableAutoSelectionAfterFirstResolvedSelection()
        {
            foreach (ISecurityGridSelectionInterface grid in _gridSelections)
            {
                grid.AutoSelectedFirstSecurity = false;
                grid.AutoSelectedOnlyOnce = false;
            }
        }

        /// <summary>
        /// Describes one cell: title, block, board type, sort settings, an optional fixed security
        /// list that replaces the block request when it is non-empty, and whether the grid should
        /// select its first row.
        /// </summary>
        public sealed record PanoramaCellDescriptor(
            string Title,
            Block Block,
            board_type BoardType,
            QuoteField SortField,
            SortOrder SortOrder,
            IReadOnlyList<Security>? FixedSecurities,
            bool AutoSelectFirst);
    }
}
