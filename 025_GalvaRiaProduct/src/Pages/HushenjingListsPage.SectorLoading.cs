/*
 * Builds the split view of listed and pending new shares, and drives the sector-linked panel. When
 * a sector is picked, its constituents, name, leading stocks, year-to-date change, rise counts and
 * description are fetched asynchronously, then shown in the constituent grid and the intro text
 * blocks. Each sector load is tagged with a sequence from _sectorVersion and a token linked to
 * _linkCts. Results are posted to the UI thread and dropped if the page is disposed, the token is
 * cancelled, the sequence is no longer current or another sector is linked. The new-share tables
 * use the _tableGeneration captured when they were built instead. DetachSectorLink cancels pending
 * work and resets the shared sector and rotation fields, so OnTick can link the first displayed
 * sector again.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Workspace;
using System;
using System.Collections.Generic;
using LogHelper = GalvaRia.Logging.LogHelper;
using System.Linq;
using GalvaRia.Interface.QuoteResponse;


namespace GalvaRia.Product.Pages
{
    /// <summary>
    /// 沪深京新股与沪深京板块主体页。
    /// </summary>
    internal sealed partial class HushenjingListsPage : global::Avalonia.Controls.UserControl, IDisposable, IMarketNavigationPage
    {
        /// <summary>
        /// Creates the listed and pending boards, each with its own title, and gives each a retry
        /// delegate that reloads its new-share pool. Both loads are then started through
        /// RefreshMetadataAsync. The pending pane goes into the bottom half through SplitTables.
        /// </summary>
        private Avalonia.Controls.Control  BuildIpoSplit(HushenjingListSpec spec)
        {
            MarketBoardView  listed  =  Track(spec.Primary, "已上市股票");
            MarketBoardView  pending = Track(spec.Secondary, "未上市股票");
            var listedTitle = new FxTextBlock { Text = HushenjingListModel.IpoTitle(true), FontSize = 12, Margin = new Thickness(8, 4) };
            var pendingTitle = new FxTextBlock { Text = HushenjingListModel.IpoTitle(false), FontSize = 12, Margin = new Thickness(8, 4) };
            listedTitle.SetForegroundKey("Brush.TextSecondary");
            pendingTitle.SetForegroundKey("Brush.TextSecondary");
            // The token and generation are captured now, so a retry or late reply from this layout
            // is ignored once _tableGeneration changes or this token is cancelled, even if
            // _linkCts is later replaced.
            var token = _linkCts.Token;
            int generation = _tableGeneration;
            listed.RetryMetadataAsync = () => LoadIpoAsync(listedTitle, listed, true, generation, token);
            pending.RetryMetadataAsync = () => LoadIpoAsync(pendingTitle, pending, false, generation, token);
            listed.RefreshMetadataAsync();
            pending.RefreshMetadataAsync();
            // The listed title docks to the top and the board added after it takes the rest of the
            // panel.
            var top = new FxDockPanel();
            DockPanel.SetDock(listedTitle, global::Avalonia.Controls.Dock.Top);
            top.Children.Add(listedTitle);
            top.Children.Add(listed);
            return SplitTables(top, pendingTitle, pending);
        }

        /// <summary>
        /// Lays out a three-row grid, "*,4,*": the top control in row 0, a 4-pixel splitter in row
        /// 1 and the titled bottom pane in row 2. Both star rows start at equal height. The grid,
        /// bottom pane and splitter are kept in the _members* fields.
        /// </summary>
        private Avalonia.Controls.Control  SplitTables(global::Avalonia.Controls.Control  top, global::Avalonia.Controls.Control  bottomTitle, global::Avalonia.Controls.Control  bottom)
        {
            var  grid  =  new  FxGrid  {  RowDefinitions  =  new  RowDefinitions("*,4,*")  };
            var pendingPane = new FxDockPanel();
            DockPanel.SetDock(bottomTitle, global::Avalonia.Controls.Dock.Top);
            pendingPane.Children.Add(bottomTitle);
            pendingPane.Children.Add(bottom);
            Grid.SetRow(pendingPane, 2);
            // The top control is given no row, so it stays in row 0.
            grid.Children.Add(top);
            grid.Children.Add(pendingPane);
            // PreviousAndNext makes a drag move height between rows 0 and 2, while the 4-pixel row
            // stays fixed.
            var splitter = new FxGridSplitter { Height = 4, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
            splitter.SetBackgroundKey("Brush.Transparent");
            Grid.SetRow(splitter, 1);
            grid.Children.Add(splitter);
            _membersGrid = grid;
            _membersSection = pendingPane;
            _membersSplitter = splitter;
            return grid;
        }

        /// <summary>
        /// Tears down the link between the sector list and its detail views. It cancels and
        /// disposes the current sector load, detaches the selection handler and clears every cached
        /// sector, concept and rotation field.
        /// </summary>
        private void  DetachSectorLink()
        {
            // Cancel comes before Dispose, so loads still awaiting the old token see cancellation
            // rather than a disposed source.
            _sectorLoadCts?.Cancel();
            _sectorLoadCts?.Dispose();
            _sectorLoadCts = null;
            _sectorIntro   =  null;
            // The handler is detached only when both the source and the handler are set. Both are
            // then cleared, so a second call does nothing here.
            if (_sectorSelection != null  &&  _sectorSelectionHandler  !=  null)
            {
                _sectorSelection.SecuritySelectionChanged -= _sectorSelectionHandler;
            }
            _sectorSelection =  null;
            _sectorSelectionHandler  =  null;
            _sectorGrid      =  null;
            _constituentGrid          =  null;
            _constituentTitle         =  null;
            _conceptStrip             = null;
            _conceptParentCard        = null;
            CancelConceptSubdivision();
            _selectedConceptPart      =  null;
            _conceptParentName        = null;
            _conceptCatalogTask       =  null;
            // Resetting to BadSecurity makes OnTick treat the page as unlinked again. It also
            // makes the next OnSectorSelected for the same sector reload instead of returning
            // early.
            _linkedSector             = GalvaRia.Model.Security.BadSecurity;
            CancelRotationHistory();
            _rotationMembersHost      = null;
            _rotationRealtimeMembers  = null;
            _rotationHistoryMembers   = null;
            _rotationDate             = null;
            _rotationPreviousDate     = null;
            _rotationNextDate         = null;
            _rotationDates            = Array.Empty<DateTime>();
        }

        /// <summary>
        /// Auto-links the first displayed sector when none is linked yet. Once OnSectorSelected
        /// sets _linkedSector, later ticks skip this until the link is reset.
        /// </summary>
        private void OnTick()
        {
            if (_disposed)
            {
                return;
            }
            if (_sectorGrid != null  &&  _sectorSelection != null  &&
                GalvaRia.Model.Security.IsNullOrBad(_linkedSector)  &&  _sectorGrid.DisplayedSecurities.Count > 0)
            {
                // The grid selection is set before loading, so the highlighted row matches the
                // sector whose details load. The current generation is passed so the call is
                // dropped if the tables are rebuilt first.
                _sectorSelection.SetSelectedSecurity(_sectorGrid.DisplayedSecurities[0]);
                OnSectorSelected(_sectorGrid.DisplayedSecurities[0], _tableGeneration);
            }
        }

        /// <summary>
        /// Fetches one new-share snapshot, listed or pending, and applies it on the UI thread. It
        /// feeds the grid both the realtime data and the row list taken from the snapshot keys, and
        /// updates the title with the row count. On failure it marks the grid failed and shows a
        /// retry message.
        /// </summary>
        private async Task  LoadIpoAsync(FxTextBlock  title,  MarketBoardView  view,  bool  listed,  int  generation,  CancellationToken  token)
        {
            try
            {
                IpoSnapshot  snapshot  =  await  IpoSnapshot.LoadAsync(listed,  token);
                Dispatcher.UIThread.Post(()  =>
                {
                    // Replies for a disposed page, a cancelled token or an older table generation
                    // are discarded, so a rebuilt layout never shows stale rows.
                    if (_disposed  ||  token.IsCancellationRequested  ||  generation  !=  _tableGeneration)
                    {
                        return;
                    }
                    // If the view's control is not an ISecurityGrid, only the title and message
                    // are updated.
                    var grid = view.GridControl as ISecurityGrid;
                    if (grid != null)
                    {
                        grid.ExtraRealtimeData = snapshot;
                        grid.OutSetLocalSecurities(snapshot.data.Keys.ToList());
                    }
                    title.Text = HushenjingListModel.IpoTitle(listed, snapshot.data.Count);
                    view.SetUnavailableMessage(null);
                });
            }
            catch (OperationCanceledException)  when  (token.IsCancellationRequested)
            {
            }
            catch (Exception  e)
            {
                // An OperationCanceledException not caused by this token also ends up here and is
                // shown as a failure.
                LogHelper.Quote.LogError($"[HushenjingLists] 新股股票池读取失败: {e}");
                Dispatcher.UIThread.Post(()  =>
                {
                    if (_disposed  ||  token.IsCancellationRequested  ||  generation  !=  _tableGeneration)
                    {
                        return;
                    }
                    (view.GridControl as ISecurityGrid)?.ReportSecuritiesResult(SecurityListResultState.Failed);
                    view.SetUnavailableMessage("新股数据暂不可用，请重试");
                });
            }
        }

        /// <summary>
        /// Links a sector to the detail views. Invalid sectors are ignored, the call is moved onto
        /// the UI thread, and it stops if the generation changed or the sector is already linked.
        /// Otherwise it resets the details, cancels earlier loads and starts the constituent,
        /// description and subdivision loads under one new sequence.
        /// </summary>
        private void  OnSectorSelected(GalvaRia.Model.Security  sector,  int?  expectedGeneration  =  null)
        {
            if (_disposed  ||  GalvaRia.Model.Security.IsNullOrBad(sector))
            {
                return;
            }
            // Off the UI thread, the same call is re-posted with the same arguments, so all state
            // changes below happen on the UI thread.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => OnSectorSelected(sector, expectedGeneration));
                return;
            }
            // A null expectedGeneration skips this check. A value only applies if the tables were
            // not rebuilt in the meantime.
            if (expectedGeneration.HasValue  &&  expectedGeneration.Value  !=  _tableGeneration)
            {
                return;
            }
            // Selecting the sector that is already linked does not restart its loads.
            if (sector  ==  _linkedSector)
            {
                return;
            }
            _linkedSector = sector;
            _selectedConceptPart = null;
            _conceptParentName = null;
            if (_sectorChart != null)
            {
                ApplyChartSecurity(_sectorChart, sector);
            }
            // The member selection and constituent rows are cleared right away, so the previous
            // sector's stocks are not shown while the new ones load.
            SelectSecurity(GalvaRia.Model.Security.BadSecurity);
            _constituentGrid?.OutSetLocalSecurities(new List<GalvaRia.Model.Security>());
            ShowSectorLoading();
            // This one sequence is shared by all three loads started below. Each load's UI update
            // is applied only while IsCurrent(sequence) holds for it.
            long  sequence  =  _sectorVersion.Next();
            _sectorLoadCts?.Cancel();
            _sectorLoadCts?.Dispose();
            // The old source is cancelled first so the previous sector's requests stop. The new
            // one is linked to _linkCts, so cancelling the page token also cancels these loads.
            _sectorLoadCts = CancellationTokenSource.CreateLinkedTokenSource(_linkCts.Token);
            // Both loads run concurrently without being awaited. LoadSectorDescriptionAsync may
            // finish before or after LoadSectorAsync, and either order ends with the description
            // in the intro.
            _ = LoadSectorAsync(sector, sequence, _sectorLoadCts.Token);
            _ = LoadSectorDescriptionAsync(sector, sequence, _sectorLoadCts.Token);
            CancelConceptSubdivision();
            if (_conceptStrip != null)
            {
                // The subdivision strip is rebuilt only when the concept strip exists, under its
                // own linked source that CancelConceptSubdivision just released.
                _conceptSubdivisionCts = CancellationTokenSource.CreateLinkedTokenSource(_linkCts.Token);
                _ = RebuildSectorSubdivisionStripAsync(sector, sequence, _conceptSubdivisionCts.Token);
            }
        }

        /// <summary>
        /// Puts the sector detail area in its loading state: rotation history is cancelled, members
        /// and names are emptied, the intro is cleared and the description becomes a loading
        /// placeholder.
        /// </summary>
        private void  ShowSectorLoading()
        {
            CancelRotationHistory();
            // The rotation host gets the loading panel only when it is showing history. In latest
            // mode, the realtime members view is left as it is.
            if (_rotationMembersHost != null && RotationShowsHistory)
            {
                _rotationMembersHost.Content = new GalvaRiaEmptyStatePanel("正在读取板块成分股…");
            }
            _sectorMembers  =  Array.Empty<GalvaRia.Model.Security>();
            _sectorMemberNames.Clear();
            _sectorIntro    =  null;
            // LoadSectorAsync builds the intro from _sectorDescription when it finishes. If the
            // description has not arrived by then, this placeholder is used until
            // LoadSectorDescriptionAsync patches it in.
            _sectorDescription = "正在读取板块简介…";
            if (_constituentTitle != null)
            {
                _constituentTitle.Text = HushenjingListModel.ConstituentTitle(null) + " · 请选择成分股";
            }
            SetIntroMissing();
        }

        /// <summary>
        /// Gathers everything the constituent panel shows, in order: the member list, names and
        /// changes per 200-member chunk, the sector name, leaders, year-to-date change and the
        /// sector's rise and stock counts. Failure of any step after the member list is swallowed
        /// and leaves that value null or empty. Cancellation returns with no UI update. With no
        /// quote core, the empty defaults are posted and the grid reports failure.
        /// </summary>
        private async Task  LoadSectorAsync(GalvaRia.Model.Security  sector,  long  sequence,  CancellationToken  token)
        {
            GalvaRia.Interface.Quote.IQuoteDataCore quote = _hooks.QuoteCore();
            string? name = null;
            var members = new List<GalvaRia.Model.Security>();
            var memberNames = new Dictionary<GalvaRia.Model.Security, string>();
            int?  total = null;
            IReadOnlyList<HushenjingLeader> leaders = [];
            double? ytd = null;
            double? riseCount = null;
            double? sourceTotal = null;
            if (quote is not null)
            {
                try
                {
                    // The paged loader is given a callback that turns offset, count, sort field
                    // and order into RequestRelatedSecuritiesV2 calls for this sector.
                    members = await HushenjingSectorMembers.LoadAsync(
                        (offset, count, field, order) => quote.RequestRelatedSecuritiesV2(sector, offset, count, field, order),
                        token);
                    // The total is the number of members returned, taken before the realtime
                    // enrichment below.
                    total = members.Count;
                    if (members.Count > 0)
                    {
                        var changes = new Dictionary<GalvaRia.Model.Security, double>();
                        // Realtime fields are requested in chunks of 200. For example, 450 members
                        // take three requests of 200, 200 and 50.
                        foreach (GalvaRia.Model.Security[] chunk in members.Chunk(200))
                        {
                            // A newer selection or disposal stops the chunk loop and ends the
                            // whole method without posting anything.
                            if (_disposed  ||  !_sectorVersion.IsCurrent(sequence))
                            {
                                return;
                            }
                            try
                            {
                                IRealTimeReplyData? realtime = await quote.RequestRealtimeV2(
                                    chunk,
                                    [QuoteFields.security_name, QuoteFields.rise_percentage]).WaitAsync(token);
                                // A chunk with no data is skipped. Its members keep no name and no
                                // change, so OrderByChange receives only partial data.
                                if (realtime?.data is null)
                                {
                                    continue;
                                }
                                foreach (KeyValuePair<GalvaRia.Model.Security, Dictionary<GalvaRia.Model.QuoteField, object>> item in realtime.data)
                                {
                                    if (item.Value.TryGetValue(QuoteFields.security_name, out object nameValue))
                                    {
                                        memberNames[item.Key] = new FieldValue(nameValue).ValueAsString();
                                    }
                                    if (item.Value.TryGetValue(QuoteFields.rise_percentage, out object value))
                                    {
                                        changes[item.Key] = new FieldValue(value).ValueAsDouble();
                                    }
                                }
                            }
                            catch (OperationCanceledException)  when  (token.IsCancellationRequested)
                            {
                                return;
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // Members are reordered by OrderByChange using the changes gathered so
                        // far.
                        members = HushenjingSectorMembers.OrderByChange(members, changes);
                    }
                }
                catch (OperationCanceledException)  when  (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception  e)
                {
                    // If the member list itself fails, members are emptied and total becomes null.
                    // That later shows the unavailable title and marks the grid failed.
                    members.Clear();
                    total = null;
                    LogHelper.Quote.LogError($"[HushenjingLists] 板块成分读取失败: {e}");
                }

                // This check runs before the four follow-up requests, so no further requests are
                // sent once the load is stale or cancelled.
                if (_disposed  ||  token.IsCancellationRequested  ||  !_sectorVersion.IsCurrent(sequence))
                {
                    return;
                }

                try
                {
                    name = await SectorSnapshot.NameAsync(quote, sector).WaitAsync(token);
                }
                catch (OperationCanceledException)  when  (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception)
                {
                }

                try
                {
                    if (members.Count > 0)
                    {
                        // Leaders are requested only for the first three members in the order
                        // returned by OrderByChange.
                        leaders = await SectorSnapshot.LeadersAsync(quote, members.Take(3).ToList()).WaitAsync(token);
                    }
                }
                catch (OperationCanceledException)  when  (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception)
                {
                }

                try
                {
                    ytd = await SectorSnapshot.YearToDateAsync(quote, sector).WaitAsync(token);
                }
                catch (OperationCanceledException)  when  (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception)
                {
                }

                try
                {
                    // The rise count and stock count reported for the sector itself are read here.
                    // They are compared below with the member count.
                    IRealTimeReplyData?  detail  =  await quote.RequestRealtimeV2(sector, [QuoteFields.rise_count, QuoteFields.total_stock_count_in_current_kind]).WaitAsync(token);
                    if (detail?.data != null  &&  detail.data.TryGetValue(sector, out Dictionary<GalvaRia.Model.QuoteField, object>? values))
                    {
                        riseCount = values.TryGetValue(QuoteFields.rise_count, out var rise) ? rise.ValueAsDouble() : null;
                        sourceTotal = values.TryGetValue(QuoteFields.total_stock_count_in_current_kind, out var stockCount) ? stockCount.ValueAsDouble() : null;

                    }
                }
                catch (OperationCanceledException)  when  (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception)
                {
                }
            }

            Dispatcher.UIThread.Post(()  =>
            {
                // The UI update also checks that this sector is still the linked one, not only
                // that the sequence is current.
                if (_disposed  ||  token.IsCancellationRequested  ||  !_sectorVersion.IsCurrent(sequence)  ||  sector != _linkedSector)
                {
                    return;
                }
                _sectorMembers   =  members;
                _sectorMemberNames = memberNames;
                _conceptParentName = name;
                UpdateConceptParentCard(name, total);
                // Reapplying the current filter text pushes the new members to the grid and
                // selects the first match.
                ApplyMemberFilter(_memberFilter);
                // Failure is reported only when no concept part is selected, because a selected
                // part supplies its own members to the grid.
                if (total is null  &&  _selectedConceptPart is null)
                {
                    _constituentGrid?.ReportSecuritiesResult(SecurityListResultState.Failed);
                }
                if (_constituentTitle != null  &&  _selectedConceptPart is null)
                {
                    // Example: total 50 and sourceTotal 52 show " · 行情统计 52 只，名单待核实". Total 50, a
                    // matching or missing sourceTotal and riseCount 55 show " · 统计口径待核实". A null
                    // riseCount compares false, so alone it never marks a mismatch.
                    bool hasOutcomeMismatch = total is not null  &&  sourceTotal is not null  &&
                        sourceTotal.Value != total.Value;
                    bool hasCountMismatch = total is not null  &&
                        (hasOutcomeMismatch ||  riseCount > total.Value);
                    _constituentTitle.Text = HushenjingListModel.ConstituentTitle(name, total) +
                        (total is null  ?  " · 成分股暂不可用" :
                         hasOutcomeMismatch  ?  $" · 行情统计 {sourceTotal:0} 只，名单待核实" :
                         hasCountMismatch  ?  " · 统计口径待核实" :  string.Empty);
                }
                RefreshRotationMembers();
                // The intro uses whatever _sectorDescription holds now: either the loading
                // placeholder or the description that has already arrived.
                _sectorIntro   =  HushenjingListModel.BuildIntro(name, ytd, leaders, _sectorDescription);
                SetIntro(_sectorIntro);
            });
        }

        /// <summary>
        /// Loads the sector description separately from the other data. An empty or blank result
        /// becomes a no-material message, and a failure is logged and becomes a try-later message.
        /// </summary>
        private async Task  LoadSectorDescriptionAsync(GalvaRia.Model.Security  sector,  long  sequence,  CancellationToken  token)
        {
            string description;
            try
            {
                string? instructions = await SectorSnapshot.DescriptionAsync(sector, token);
                description = string.IsNullOrWhiteSpace(instructions) ? "暂无板块介绍资料" : instructions.Trim();
            }
            catch (OperationCanceledException)  when  (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception  e)
            {
                LogHelper.Quote.LogError($"[HushenjingLists] 板块简介读取失败: {e}");
                description = "板块简介暂不可用，请稍后重试";
            }
            Dispatcher.UIThread.Post(()  =>
            {
                if (_disposed  ||  token.IsCancellationRequested  ||  !_sectorVersion.IsCurrent(sequence)  ||  sector != _linkedSector)
                {
                    return;
                }
                _sectorDescription = description;
                // If the intro has not been built yet, only the field is stored. LoadSectorAsync
                // then includes it when it builds the intro.
                if (_sectorIntro is null)
                {
                    return;
                }
                // The with-expression makes a copy with only Description replaced, so title,
                // year-to-date value and leaders keep the values LoadSectorAsync set.
                _sectorIntro = _sectorIntro with { Description = description };
                SetIntro(_sectorIntro);
            });
        }

        /// <summary>
        /// Shows "--" in both intro blocks while no sector data is available.
        /// </summary>
        private void  SetIntroMissing()
        {
            if (_introTitle != null)
            {
                SetIntroText(_introTitle, "--", "Brush.TextPrimary");
            }
            if (_introText != null)
            {
                SetIntroText(_introText, "--", "Brush.TextSecondary");
            }
        }

        /// <summary>
        /// Filters the current members by the given text and shows them in the constituent grid,
        /// selecting the first result. In history mode the rotation snapshot is filtered instead.
        /// </summary>
        private void  ApplyMemberFilter(string  text)
        {
            // Null text becomes an empty filter, and the trimmed text is kept in _memberFilter for
            // later reapplication.
            _memberFilter = text?.Trim() ?? string.Empty;
            if (_rotationMembersHost  !=  null  &&  RotationShowsHistory)
            {
                ApplyRotationHistoryFilter();
                return;
            }
            // A selected concept part's members take priority over the whole sector's members. The
            // names map is passed along with the filter text.
            List<GalvaRia.Model.Security> filtered = HushenjingSectorMembers.Filter(_selectedConceptPart?.Members  ?? _sectorMembers, _sectorMemberNames, _memberFilter);
            if (_constituentGrid is ISecurityGridSelectionInterface controller)
            {
                // The grid is told to auto-select only when the filtered list has rows.
                controller.AutoSelectedOnlyOnce = filtered.Count > 0;
            }
            _constituentGrid?.OutSetLocalSecurities(filtered);
            // With no match, BadSecurity clears the current selection instead of leaving a stale
            // stock selected.
            GalvaRia.Model.Security first = filtered.FirstOrDefault() ?? GalvaRia.Model.Security.BadSecurity;
            SelectSecurity(first);
        }

        /// <summary>
        /// Rebuilds both intro blocks from scratch. The title gets the year-to-date value colored
        /// by its sign. The text gets one line per leader with its tags and colored percent, then
        /// the description.
        /// </summary>
        private void  SetIntro(HushenjingSectorIntro  intro)
        {
            if (_introTitle != null)
            {
                GetIntroInlines(_introTitle).Clear();
                AddIntroRun(_introTitle, intro.Title + "（年初至今：", "Brush.TextPrimary");
                AddIntroRun(_introTitle, intro.YearToDate, ResolveChangeBrushKey(intro.YearToDate));
                AddIntroRun(_introTitle, "）", "Brush.TextPrimary");
                // The tooltip states that a missing year-to-date value is shown as "--", not 0.
                ToolTip.SetTip(_introTitle, "年初至今与板块列表同取行情字段 NCZJ；数据缺失显示 --，不以 0 替代。两处请求时间可能不同。");
            }
            if (_introText == null)
            {
                return;
            }
            GetIntroInlines(_introText).Clear();
            AddIntroRun(_introText, "当日领涨股：\n", "Brush.TextPrimary");
            // With no leaders, a single "--" line takes their place.
            if (intro.Leaders.Count == 0)
            {
                AddIntroRun(_introText, "--", "Brush.TextSecondary");
            }
            else
            {
                foreach (HushenjingLeader leader in intro.Leaders)
                {
                    AddIntroRun(_introText, leader.Name, "Brush.TextPrimary");
                    if (!string.IsNullOrWhiteSpace(leader.Tags))
                    {
                        AddIntroRun(_introText, " " + leader.Tags, "Brush.TextPrimary");
                    }
                    AddIntroRun(_introText, "  " + leader.Percent + "\n", ResolveChangeBrushKey(leader.Percent));
                }
            }
            AddIntroRun(_introText, "\n简介：", "Brush.TextPrimary");
            AddIntroRun(_introText, intro.Description, "Brush.TextSecondary");
        }

        private static void  SetIntroText(FxTextBlock  textBlock,  string  text,  string  brushKey)
        {
            GetIntroInlines(textBlock).Clear();
            AddIntroRun(textBlock, text, brushKey);
        }

        /// <summary>
        /// Fails loudly if the text block has no inline collection, because every intro update
        /// depends on it.
        /// </summary>
        private static InlineCollection  GetIntroInlines(FxTextBlock  textBlock)
        {
            return textBlock.Inlines ?? throw new InvalidOperationException("板块简介文本未初始化内联集合");
        }

        /// <summary>
        /// Each run uses the smaller font key and the given brush key, so the text follows theme
        /// changes.
        /// </summary>
        private static void  AddIntroRun(FxTextBlock  textBlock,  string  text,  string  brushKey)
        {
            var run = new Run(text);
            run.SetFontSizeKey(FontKeys.Smaller);
            run.SetForegroundKey(brushKey);
            GetIntroInlines(textBlock).Add(run);
        }

        /// <summary>
        /// Chooses a color from the sign of a formatted change. For example, "+3.2%" is a rise,
        /// "-1.1%" is a fall and "0.00%" is unchanged.
        /// </summary>
        private static string  ResolveChangeBrushKey(string  value)
        {
            if (value.StartsWith('+'))
            {
                return "Brush.DataRise";
            }
            if (value.StartsWith('-'))
            {
                return "Brush.DataFall";
            }
            return "Brush.DataUnchanged";
        }
        /// <summary>
        /// True only when latest-only is off, a date is selected, dates exist and the selected date
        /// is not the last entry of _rotationDates.
        /// </summary>
        private bool  RotationShowsHistory  =>  !_rotationOnlyLatest  &&  _rotationSelectedDate.HasValue  &&  _rotationDates.Length != 0  &&  _rotationSelectedDate.Value  !=  _rotationDates[_rotationDates.Length - 1];
        /// <summary>
        /// Saves all six rotation settings so the state can be stored as a whole.
        /// </summary>
        private void  PersistRotationState()
        {
            HushenjingRotationStateStore.Save(new HushenjingRotationState(_rotationOnlyLatest, _rotationSelectedDate, _rotationSectorKind, _rotationDays, _rotationMetricIndex, _rotationAscending));
        }

        /// <summary>
        /// Builds the dates a user may pick: every weekday from three months ago through today,
        /// plus any board dates in that range. The HashSet removes duplicates, and the dates are
        /// returned sorted. Weekend dates appear only when boardDates contains them.
        /// </summary>
        private static DateTime[] BuildRotationSelectableDates(DateTime[] boardDates)
        {
            DateTime today = DateTime.Today;
            DateTime firstDay = today.AddMonths(-3);
            var selectable = new HashSet<DateTime>();
            for (DateTime day = firstDay; day <= today; day = day.AddDays(1))
            {
                if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                {
                    selectable.Add(day.Date);
                }
            }
            foreach (DateTime day in boardDates)
            {
                // Board dates are compared and stored by their date part, so time-of-day
                // components never create extra entries.
                if (day.Date >= firstDay && day.Date <= today)
                {
                    selectable.Add(day.Date);
                }
            }
            return selectable.OrderBy(static day => day).ToArray();
        }

        /// <summary>
        /// Shows the rotation history snapshot filtered by the current member text. It needs a
        /// snapshot, a host and a history view backed by an ISecurityGrid, and otherwise does
        /// nothing.
        /// </summary>
        private void ApplyRotationHistoryFilter()
        {
            RotationHistorySnapshot? snapshot = _rotationHistorySnapshot;
            if (snapshot is null || _rotationMembersHost is null
                || _rotationHistoryMembers?.GridControl is not ISecurityGrid grid)
            {
                return;
            }
            RotationHistorySnapshot filtered = snapshot.Filter(_memberFilter);
            // If the filter removes every row, an empty-state panel replaces the grid and the
            // selection is cleared.
            if (filtered.data.Count == 0)
            {
                _rotationMembersHost.Content = new GalvaRiaEmptyStatePanel("暂无符合条件的成分股");
                SelectSecurity(GalvaRia.Model.Security.BadSecurity);
                return;
            }
            // The label is the rotation sector key mapped to the linked sector. If there is none,
            // the concept parent name is used, then a generic label.
            string sectorName = _rotationSectors.FirstOrDefault(pair => pair.Value == _linkedSector).Key ?? _conceptParentName ?? "板块成分股";
            grid.DisplayName = _rotationSelectedDate.HasValue
                ? $"{sectorName} {_rotationSelectedDate.Value:yyyy/MM/dd}"
                : sectorName;
            grid.ExtraRealtimeData = filtered;
            // The selection is cleared and auto-select is enabled before the filtered rows are
            // pushed in, so the grid starts the new list with no stale selection.
            SelectSecurity(GalvaRia.Model.Security.BadSecurity);
            if (grid is ISecurityGridSelectionInterface controller)
            {
                controller.AutoSelectedOnlyOnce = true;
            }
            _rotationMembersHost.Content = _rotationHistoryMembers;
            grid.OutSetLocalSecurities(filtered.data.Keys.ToList());
        }
    }
}
