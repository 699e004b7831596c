/*
 * Drives the sector-rotation constituent pane: it keeps a trading-date selection in step with the
 * selectable days, and it switches the member area between the realtime grid and a historical
 * snapshot grid for the chosen day. The date picker, the arrow buttons and the mode switch all
 * follow the same order: change state, call PersistRotationState, call UpdateRotationTradingDate,
 * then call RefreshRotationMembers. RefreshRotationMembers starts LoadRotationHistoryAsync only
 * when the sector, date or member source has changed. The load posts its result back to the UI
 * thread, where the result is dropped if a newer request has replaced it. BuildRotationSplit
 * creates the controls, and until it runs the other methods return early on their null checks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.UI;
using System.Threading;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage : UserControl, IDisposable, IMarketNavigationPage
{
    #region 板块轮动

    /// <summary>
    /// Sets the picker and arrow buttons from the current state. It first repairs
    /// _rotationSelectedDate when the selection is missing or is not among the selectable days.
    /// </summary>
    private void UpdateRotationTradingDate()
    {
        if (_rotationDate is null) return;
        if (_rotationSelectableDates.Length != 0
            && (_rotationSelectedDate is null || !_rotationSelectableDates.Contains(_rotationSelectedDate.Value)))
        {
            var previous = _rotationSelectedDate;
            // With no earlier choice, or in latest mode, the last entry of _rotationDates is used,
            // or the last selectable day if _rotationDates is empty. Otherwise the nearest
            // selectable day by absolute tick distance is used. For example, if day 5 is gone and
            // days 3 and 8 remain, day 3 is picked (2 ticks-days away versus 3). On equal
            // distance, the earlier array entry wins.
            _rotationSelectedDate = previous is null || _rotationOnlyLatest
                ? (_rotationDates.Length == 0 ? _rotationSelectableDates[^1] : _rotationDates[^1])
                : _rotationSelectableDates.OrderBy(day => Math.Abs((day - previous.Value).Ticks)).First();
            // The "date adjusted" notice appears only when an explicit choice in specified-date
            // mode was moved.
            if (_rotationDateNotice is not null)
                _rotationDateNotice.IsVisible = previous is not null && !_rotationOnlyLatest;
        }
        // The shown date is null when no days can be selected, the latest day in latest mode, and
        // otherwise the stored choice. The stored choice is not overwritten in latest mode, so a
        // still-valid earlier choice comes back when the mode is switched back.
        var selected = _rotationSelectableDates.Length == 0 ? null
            : _rotationOnlyLatest ? (_rotationDates.Length == 0 ? _rotationSelectableDates[^1] : _rotationDates[^1])
            : _rotationSelectedDate;
        if ((_rotationOnlyLatest || _rotationSelectableDates.Length == 0) && _rotationDateNotice is not null)
            _rotationDateNotice.IsVisible = false;
        // Setting SelectedDate raises SelectedDateChanged. The flag makes that handler ignore the
        // change, so it does not persist and refresh a second time.
        _updatingRotationDate = true;
        try { _rotationDate.SelectedDate = selected; }
        finally { _updatingRotationDate = false; }
        var canChooseDate = !_rotationOnlyLatest && _rotationSelectableDates.Length != 0;
        _rotationDate.IsEnabled = canChooseDate;
        // An index of -1, meaning nothing is shown, disables both arrows. Index 0 disables
        // "previous", and the last index disables "next".
        var selectedIndex = selected is { } selectedDay ? Array.IndexOf(_rotationSelectableDates, selectedDay) : -1;
        if (_rotationPreviousDate is not null) _rotationPreviousDate.IsEnabled = canChooseDate && selectedIndex > 0;
        if (_rotationNextDate is not null)
            _rotationNextDate.IsEnabled = canChooseDate && selectedIndex >= 0 && selectedIndex < _rotationSelectableDates.Length - 1;
    }

    /// <summary>
    /// The offset is -1 or +1 from the arrow buttons. Nothing happens in latest mode, with no
    /// selection, or at either end of the list.
    /// </summary>
    private void MoveRotationTradingDate(int offset)
    {
        if (_rotationOnlyLatest || _rotationSelectedDate is null) return;
        var index = Array.IndexOf(_rotationSelectableDates, _rotationSelectedDate.Value) + offset;
        if (index < 0 || index >= _rotationSelectableDates.Length) return;
        _rotationSelectedDate = _rotationSelectableDates[index];
        if (_rotationDateNotice is not null) _rotationDateNotice.IsVisible = false;
        PersistRotationState();
        UpdateRotationTradingDate();
        RefreshRotationMembers();
    }

    /// <summary>
    /// Cancels any in-flight load and clears the cache keys (source, snapshot, sector, date). This
    /// makes the next RefreshRotationMembers start a fresh request.
    /// </summary>
    private void CancelRotationHistory()
    {
        _rotationHistoryCts?.Cancel();
        _rotationHistoryCts?.Dispose();
        _rotationHistoryCts = null;
        _rotationHistorySource = null;
        _rotationHistorySnapshot = null;
        _rotationHistorySector = Security.BadSecurity;
        _rotationHistoryDate = null;
    }

    private void RefreshRotationMembers()
    {
        if (_rotationMembersHost is null || _rotationHistoryMembers is null) return;
        if (_rotationSelectionNotice is not null)
        {
            // Looks up the linked sector's display name from _rotationSectors. If that fails, it
            // falls back to the concept parent name, then to "--".
            var name = _rotationSectors.FirstOrDefault(pair => pair.Value == _linkedSector).Key;
            _rotationSelectionNotice.Text = "上次选中：" + (name ?? _conceptParentName ?? "--");
            _rotationSelectionNotice.IsVisible = _rotationNoMatches && !Security.IsNullOrBad(_linkedSector);
        }

        // In specified-date mode with no trading days, there is nothing to load, so an empty-state
        // panel is shown instead.
        if (!_rotationOnlyLatest && _rotationDates.Length == 0)
        {
            CancelRotationHistory();
            _rotationMembersHost.Content = new GalvaRiaEmptyStatePanel("当前无可选交易日");
            return;
        }

        if (!RotationShowsHistory)
        {
            // The member filter is applied again only when the realtime grid actually replaces
            // other content.
            var switched = _rotationMembersHost.Content != _rotationRealtimeMembers;
            CancelRotationHistory();
            _rotationMembersHost.Content = _rotationRealtimeMembers;
            if (switched) ApplyMemberFilter(_memberFilter);
            return;
        }

        // The members of a selected concept part take priority over the whole sector's members.
        var source = _selectedConceptPart?.Members ?? _sectorMembers;
        if (Security.IsNullOrBad(_linkedSector) || _sectorMembers.Count == 0 || source.Count == 0)
        {
            CancelRotationHistory();
            _rotationMembersHost.Content = new GalvaRiaEmptyStatePanel("当前暂无板块历史行情");
            return;
        }
        // The same sector, the same date and the same list instance mean the current content,
        // loading or loaded, stays. The check compares references, so a new list with equal
        // contents still triggers a reload.
        if (_rotationHistorySector == _linkedSector && _rotationHistoryDate == _rotationSelectedDate && ReferenceEquals(_rotationHistorySource, source)) return;
        CancelRotationHistory();
        _rotationHistorySector = _linkedSector;
        _rotationHistoryDate = _rotationSelectedDate;
        _rotationHistorySource = source;
        // The request is linked to _linkCts, so cancelling the page-level link also cancels this
        // load.
        var request = CancellationTokenSource.CreateLinkedTokenSource(_linkCts!.Token);
        _rotationHistoryCts = request;
        _rotationMembersHost.Content = new GalvaRiaEmptyStatePanel("正在读取历史行情…");
        // Passes copies of the members and names so later changes to the page collections cannot
        // affect the running load. The task is not awaited; the method handles its own errors.
        _ = LoadRotationHistoryAsync(request, _linkedSector, _rotationSelectedDate!.Value,
            source.ToArray(), new Dictionary<Security, string>(_sectorMemberNames));
    }

    private async Task LoadRotationHistoryAsync(CancellationTokenSource request, Security sector, DateTime date,
        IReadOnlyList<Security> members, IReadOnlyDictionary<Security, string> names)
    {
        var token = request.Token;
        try
        {
            // A missing service is turned into an exception, which the general catch turns into
            // the failure panel.
            var service = ServiceLocator.TryGetService<ISecurityHistorySnapshotService>()
                ?? throw new InvalidOperationException("历史行情服务不可用");
            var values = await service.GetAsync(DateOnly.FromDateTime(date), members, RotationHistorySnapshot.Fields,
                "privotec-block-rotation", token);
            // Skips building the snapshot if cancellation arrived during the await.
            if (token.IsCancellationRequested) return;
            var data = new RotationHistorySnapshot(members, names, values);
            Dispatcher.UIThread.Post(() =>
            {
                // Applies the data only if the page is alive, this request is still current, the
                // sector and date have not changed, and history is still the active view.
                if (_disposed || token.IsCancellationRequested || !ReferenceEquals(_rotationHistoryCts, request)
                    || sector != _linkedSector || date != _rotationSelectedDate || !RotationShowsHistory) return;
                _rotationHistorySnapshot = data;
                ApplyRotationHistoryFilter();
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Cancellation is swallowed silently above, while any other failure is logged here.
            LogHelper.Quote.LogError($"[HushenjingListsPage] 历史行情读取失败: {exception}");
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed || token.IsCancellationRequested || !ReferenceEquals(_rotationHistoryCts, request)
                    || _rotationMembersHost is null) return;
                // Clearing the source makes the reference check in RefreshRotationMembers fail.
                // Any later refresh therefore retries, even for the same date.
                _rotationHistorySource = null;
                _rotationMembersHost.Content = new GalvaRiaEmptyStatePanel("历史行情读取失败，可切换交易日重试");
            });
        }
    }

    /// <summary>
    /// Builds the right-docked date and mode controls, the constituent header and one content host.
    /// That host holds either the realtime grid or the history grid.
    /// </summary>
    private Control BuildRotationSplit(HushenjingListSpec spec)
    {
        var constituents = Track(spec.Secondary, "板块成分股");
        _constituentGrid = constituents.GridControl as ISecurityGrid;
        _linkedSector = Security.BadSecurity;
        _constituentTitle = CreateConstituentTitle();

        var panel = new FxDockPanel();
        var filters = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 4) };
        _rotationDate = new FxDateField
        {
            TriggerWidth = 106,
            IsEnabled = false,
            DateFilter = day => _rotationSelectableDates.Contains(day.Date)
        };
        ToolTip.SetTip(_rotationDate, "所选交易日的板块个股行情");
        _rotationDate.SelectedDateChanged += (_, selected) =>
        {
            // Ignores programmatic sets, changes made in latest mode, cleared values, and days
            // that cannot be selected.
            if (_updatingRotationDate || _rotationOnlyLatest || selected is not { } day || !_rotationSelectableDates.Contains(day.Date)) return;
            _rotationSelectedDate = day.Date;
            if (_rotationDateNotice is not null) _rotationDateNotice.IsVisible = false;
            PersistRotationState();
            UpdateRotationTradingDate();
            RefreshRotationMembers();
        };
        _rotationPreviousDate = CreateRotationIconButton(IconKeys.CommonArrowLeft, "上一交易日");
        _rotationNextDate = CreateRotationIconButton(IconKeys.CommonArrowRight, "下一交易日");
        _rotationPreviousDate.Click += (_, _) => MoveRotationTradingDate(-1);
        _rotationNextDate.Click += (_, _) => MoveRotationTradingDate(1);
        var tradingMode = CreateRotationFilter(["最新交易日", "指定交易日"], _rotationOnlyLatest ? 0 : 1,
            FontKeys.Normal);
        tradingMode.SelectionChanged += (_, _) =>
        {
            // A SelectedIndex of -1 during deselection is ignored, so the mode does not flip by
            // accident.
            if (tradingMode.SelectedIndex < 0) return;
            _rotationOnlyLatest = tradingMode.SelectedIndex == 0;
            PersistRotationState();
            UpdateRotationTradingDate();
            RefreshRotationMembers();
        };
        var info = CreateRotationIconButton(IconKeys.CommonInfo, "最新交易日：显示最新行情。指定交易日：点击榜单日期下的板块，或选择交易日，查看该日成分股行情；上方轮动榜不随日期截断。");
        // Clicking toggles the tooltip, so the long help text can be opened without hovering.
        info.Click += (_, _) => ToolTip.SetIsOpen(info, !ToolTip.GetIsOpen(info));
        filters.Children.Add(_rotationPreviousDate);
        filters.Children.Add(_rotationDate);
        _rotationDateNotice = new FxTextBlock { Text = "日期已调整", IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        _rotationDateNotice.SetForegroundKey("Brush.TextSecondary");
        filters.Children.Add(_rotationDateNotice);
        filters.Children.Add(_rotationNextDate);
        filters.Children.Add(CreateRotationFilterSeparator());
        filters.Children.Add(tradingMode);
        filters.Children.Add(info);
        DockPanel.SetDock(filters, Dock.Right);
        panel.Children.Add(filters);

        _rotationSelectionNotice = new FxTextBlock { IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        _rotationSelectionNotice.SetForegroundKey("Brush.TextSecondary");
        var constituentHeader = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        constituentHeader.Children.Add(_constituentTitle);
        constituentHeader.Children.Add(_rotationSelectionNotice);
        panel.Children.Add(constituentHeader);

        _rotationRealtimeMembers = constituents;
        // The history grid reads from a local quote snapshot and gets its column headers from
        // RotationHistorySnapshot.
        var historySpec = spec.Secondary with { UseLocalQuoteSnapshot = true };
        _rotationHistoryMembers = Track(historySpec, "历史成分股");
        if (_rotationHistoryMembers.GridControl is GalvaRia.Business.SecurityGrid.Definitions.IBoardTypeSettable settable)
            settable.SetBoardType(historySpec.BoardType, RotationHistorySnapshot.CreateHeaders());
        _rotationMembersHost = new FxContentControl { Padding = new(0), Content = constituents };
        // _membersHost refers to the same host, so code that uses it affects this pane.
        _membersHost = _rotationMembersHost;
        // Runs once every date control exists, so the initial enabled states and the selection are
        // set.
        UpdateRotationTradingDate();
        var conceptHeader = BuildConceptHeader(panel);
        var splitLayout = SplitTables(BuildRotation(), conceptHeader, _rotationMembersHost);
        ApplyConstituentsVisibility();
        return splitLayout;
    }
    #endregion
}
