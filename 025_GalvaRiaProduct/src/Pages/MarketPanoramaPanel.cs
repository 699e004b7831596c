/*
 * Builds a panel of security grids, one cell per descriptor, laid out two columns wide in three
 * rows, and keeps one selected security shared across all of them. The constructor hands each
 * descriptor to BuildCell. BuildCell creates a grid from a config model, sets its sortable and
 * hidden columns, requests its securities and subscribes the panel to its selection events. When
 * any grid selects a valid security, OnGridSelectionChanged clears the other grids, turns off
 * auto-selection everywhere, stores the security and raises SecuritySelectionChanged. Dispose
 * stops and disposes every grid the panel created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Managers;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using Avalonia.Layout;

namespace GalvaRia.Product.Pages
{
    internal sealed class MarketPanoramaPanel : UserControl, ISecuritySelectionObservable, IDisposable
    {
        /// <summary>
        /// Grids that expose selection, in cell order; OnGridSelectionChanged walks this list to
        /// clear peers and switch off auto-selection.
        /// </summary>
        private readonly List<ISecurityGridSelectionInterface> _gridSelections = new List<ISecurityGridSelectionInterface>();
        /// <summary>
        /// Every grid created by BuildCell, but no placeholders; Dispose stops and disposes these.
        /// </summary>
        private readonly List<Widget> _gridWidgets = new List<Widget>();
        private readonly Security _initialSelectedSecurity;
        /// <summary>
        /// True only when the caller passed a real security; it overrides each cell's
        /// AutoSelectFirst so the initial security is not replaced by a first-row pick.
        /// </summary>
        private readonly bool _hasInitialSelectedSecurity;
        private bool _disposed;
        /// <summary>
        /// Re-entrancy guard: selection events that arrive while peer grids are being cleared
        /// return early instead of starting another sync.
        /// </summary>
        private bool _isSyncingSelection;
        /// <summary>
        /// Stays BadSecurity until a grid reports a valid selection.
        /// </summary>
        private Security _selectedSecurity = Security.BadSecurity;

        public Security SelectedSecurity => _selectedSecurity;

        public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;

        public MarketPanoramaPanel(
            IReadOnlyList<PanoramaCellDescriptor> cells,
            Security? initialSelectedSecurity = null)
        {
            if (cells is null)
            {
                throw new ArgumentNullException(nameof(cells));
            }

            // A null argument becomes BadSecurity, so the rest of the class tests with
            // Security.IsNullOrBad rather than null.
            _initialSelectedSecurity = initialSelectedSecurity ?? Security.BadSecurity;
            _hasInitialSelectedSecurity = !Security.IsNullOrBad(_initialSelectedSecurity);

            var root = new FxGrid
            {
                RowDefinitions = new RowDefinitions("*,*,*"),
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };

            for (var index = 0; index < cells.Count; index++)
            {
                var descriptor = cells[index];
                // Cells fill row by row: index 3 gives row 1, column 1, and index 4 gives row 2,
                // column 0.
                var row = index / 2;
                var column = index % 2;
                var cell = BuildCell(descriptor);
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, column);
                root.Children.Add(cell);
            }

            Content = root;
        }

        private Control BuildCell(PanoramaCellDescriptor descriptor)
        {
            var titleBlock = new FxTextBlock
            {
                Text = descriptor.Title,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 4, 0, 4)
            };
            titleBlock.IsBold = true;

            var config = new SecurityGridConfigModel
            {
                ReqBlock = descriptor.Block,
                BoardType = descriptor.BoardType,
                SortField = descriptor.SortField,
                SortOrder = descriptor.SortOrder,
                GridDisplayName = descriptor.Title,
                IsSupportColumnSet = false,
                DefaultFrozenColumnCount = 3,
                IsSupportOrderMenuItem = true,
            };

            // A null grid falls back to a titled placeholder, which is left out of both tracking
            // lists.
            Widget gridContent = SecurityGridHelper.CreateSecurityGridByType(config);
            if (gridContent is null)
            {
                return new PlaceholderWidget(descriptor.Title);
            }

            _gridWidgets.Add(gridContent);
            if (gridContent is ISecurityGridViewInterface gridView)
            {
                // Sortable fields depend on the board type, so each cell computes its own list.
                gridView.CanSortFields = CreatePanoramaSortableFields(descriptor.BoardType);
                gridView.HeaderSortRestoreEnabled = true;
            }

            // Futures panorama boards hide the one-minute rise column; hidden columns are matched
            // by field id.
            if (IsFuturesPanoramaBoard(descriptor.BoardType) &&
                gridContent is ISecurityGridViewInterface hiddenColumnsView)
            {
                hiddenColumnsView.HiddenColumnFieldIds = new HashSet<uint>
                {
                    GalvaRia.ServiceBase.MarketData.QuoteFields.futures_rise_one_minutes.FieldID
                };
            }

            // A non-empty FixedSecurities takes priority over the descriptor's Block: the grid is
            // switched to the local_securities block and fed a new list built from the fixed
            // securities.
            if (gridContent is ISecurityGrid securityGrid)
            {
                if (descriptor.FixedSecurities is not null && descriptor.FixedSecurities.Count > 0)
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

            if (gridContent is ISecurityGridSelectionInterface selection)
            {
                // Example: AutoSelectFirst true and no initial security sets both flags true; with
                // an initial security, auto-select is false and AutoSelectedOnlyOnce true;
                // AutoSelectFirst false and no initial security sets both false.
                var shouldAutoSelectFirst = descriptor.AutoSelectFirst && !_hasInitialSelectedSecurity;
                selection.AutoSelectedFirstSecurity = shouldAutoSelectFirst;
                selection.AutoSelectedOnlyOnce = shouldAutoSelectFirst || _hasInitialSelectedSecurity;

                if (_hasInitialSelectedSecurity)
                {
                    selection.SetSelectedSecurity(_initialSelectedSecurity, -1);
                }

                // The lambda captures this grid, so the handler knows which cell raised the event.
                selection.SecuritySelectionChanged += (_, _) => OnGridSelectionChanged(selection);
                _gridSelections.Add(selection);
            }

            // The title is docked to the top and the grid, added last, fills the remaining space.
            var shell = new FxDockPanel();
            DockPanel.SetDock(titleBlock, Dock.Top);
            shell.Children.Add(titleBlock);
            shell.Children.Add(gridContent);

            var inner = new FxBorder
            {
                Margin = new Avalonia.Thickness(2),
                Child = shell
            };

            return inner;
        }

        /// <summary>
        /// Reads the header definitions for the board's edit header type, replaces percentage
        /// headers for the original board type, and turns each into a QuoteField. The zero,
        /// security name, full code and original code fields are dropped, so those columns cannot
        /// be sorted.
        /// </summary>
        private static List<QuoteField> CreatePanoramaSortableFields(board_type boardType)
        {
            var editBoardType = GridHeaderSchemeManager.Instance.GetEditHeaderBoardType(boardType);
            var headerDefinitions = GridHeaderSchemeManager.Instance.GetHeaderDefinitionListByType(editBoardType);
            headerDefinitions = GridHeaderSchemeManager.Instance.ReplacePercentageHeaders(headerDefinitions, boardType);

            var fields = new List<QuoteField>();
            foreach (var headerDefinition in headerDefinitions)
            {
                var field = new QuoteField((uint)headerDefinition.id, headerDefinition.name);
                if (field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.zero) ||
                    field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.security_name) ||
                    field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.full_code) ||
                    field.Equals(GalvaRia.ServiceBase.MarketData.QuoteFields.original_code))
                {
                    continue;
                }

                fields.Add(field);
            }

            return fields;
        }

        /// <summary>
        /// Only these two board types hide the one-minute rise column in BuildCell.
        /// </summary>
        private static bool IsFuturesPanoramaBoard(board_type boardType)
        {
            return boardType is board_type.index_futures
                or board_type.multiple_futures_goods_type;
        }

        /// <summary>
        /// The _disposed flag makes repeated calls return at once. Each widget's data feed is
        /// stopped before the widget is disposed, and clearing the event drops every panel
        /// subscriber.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (var widget in _gridWidgets)
            {
                widget.StopDataFeed();
                widget.Dispose();
            }

            _gridWidgets.Clear();
            _gridSelections.Clear();
            SecuritySelectionChanged = null;
        }

        /// <summary>
        /// Ignores events raised while a sync is running, and ignores selections that are empty or
        /// bad. Otherwise it clears every other grid, records the security and notifies listeners.
        /// </summary>
        private void OnGridSelectionChanged(ISecurityGridSelectionInterface source)
        {
            if (_isSyncingSelection)
            {
                return;
            }

            // Only the first selected security counts; an empty or bad selection leaves the other
            // grids and SelectedSecurity as they were.
            var sourceSelected = source.SelectedSecurities.FirstOrDefault();
            if (sourceSelected is null || Security.IsNullOrBad(sourceSelected))
            {
                return;
            }

            try
            {
                _isSyncingSelection = true;
                // After the first valid selection, every grid has both auto-select flags off.
                DisableAutoSelectionAfterFirstResolvedSelection();
                foreach (var selection in _gridSelections)
                {
                    if (!ReferenceEquals(selection, source))
                    {
                        selection.ClearSelection();
                    }
                }

                _selectedSecurity = sourceSelected;
            }
            catch (Exception ex)
            {
                // If a step throws, the error is logged and SelectedSecurity may keep its old
                // value, yet the event below is still raised.
                LogHelper.Quote.LogError($"[MarketPanoramaPanel] 跨格单选同步失败: {ex}");
            }
            finally
            {
                _isSyncingSelection = false;
            }

            // Raised after the guard is reset, so handlers see SelectedSecurity already updated
            // (unless the sync threw) and can change grid selections themselves.
            SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(sourceSelected));
        }

        private void DisableAutoSelectionAfterFirstResolvedSelection()
        {
            foreach (var selection in _gridSelections)
            {
                selection.AutoSelectedFirstSecurity = false;
                selection.AutoSelectedOnlyOnce = false;
            }
        }

        /// <summary>
        /// Describes one cell. A non-empty FixedSecurities replaces Block as the grid's source, and
        /// AutoSelectFirst takes effect only when the panel has no initial security.
        /// </summary>
        public sealed record PanoramaCellDescriptor(
            string Title,
            Block Block,
            board_type BoardType,
            QuoteField SortField,
            SortOrder SortOrder,
            IReadOnlyList<Security>? FixedSecurities = null,
            bool AutoSelectFirst = false,
            bool AddWatermark = false);
    }
}
