/*
 * Builds the card strip that lists a sector's concept or industry subdivisions, and resolves an
 * industry parent into filter items for its subdivisions. The rebuild clears the strip, adds a
 * parent card whose values load on their own, then waits for the shared catalog and adds one card
 * per subdivision found under the sector's prefix. For concepts only, a later read fills each
 * card's change and value slots. Both methods share the cached _conceptCatalog and the in-flight
 * _conceptCatalogTask, and clear the task after a failure so the next call starts a new load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Business;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace;
using QuoteFieldCode = GalvaRia.Model.QuoteField;
using LegacySecurity = GalvaRia.Model.Security;
using GalvaRia.Trade.Abstractions;

using static GalvaRia.Product.HushenjingMarketDisplay;
namespace GalvaRia.Product.Pages
{
    internal sealed partial class HushenjingListsPage : UserControl, IDisposable, IMarketNavigationPage
    {
        private enum NavLevel
        {
            Third = 0,
            Fourth = 1,
        }

        /// <summary>
        /// 在沪深京列表页上为当前板块构建“概念细分 / 行业细分”卡片条。
        /// </summary>
        private async Task RebuildSectorSubdivisionStripAsync(
            LegacySecurity? sector, long version, CancellationToken token)
        {
            // Kept in a local so that code after each await can tell, by reference, whether the
            // strip was replaced while the read was running.
            var strip = _conceptStrip;
            if (strip is null) return;
            // Only the exact kind text "行业指数" selects industry mode. Every other kind is treated
            // as a concept.
            var isIndustry = _sectorKind == "行业指数";
            strip.Children.Clear();
            // Cleared before the new parent card exists, so nothing updates a card that was just
            // removed from the strip.
            _conceptParentCard = null;
            try
            {
                var topDivider = new FxBorder { Height = 1 };
                topDivider.SetBackgroundKey("Brush.Divider08");
                strip.Children.Add(topDivider);
                var title = new FxTextBlock { Text = isIndustry ? "行业细分" : "概念细分" };
                title.SetFontSizeKey(FontKeys.Smaller);
                strip.Children.Add(title);
                var cards = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var buttons = new List<FxButton>();
                // Cards are built by ConceptCardBuilder: its left, right and bottom tails carry
                // the change, the rise:fall breadth and the limit-up count.
                var cardBuilder = new ConceptCardBuilder
                {
                    page = this, isIndustry = isIndustry, version = version, buttons = buttons, cards = cards
                };
                (FxButton View, FxTextBlock, FxTextBlock Delta, FxTextBlock Change, FxTextBlock Close)
                    CreateSubdivisionCard(ConceptPart? part) => cardBuilder.CreateCard(part!);
                // 保留按钮引用后，读到真实行情时可以把“? + —”
                // 原地换成推送涨幅和绝对值徽章。
                var valueSlots = new List<
                (ConceptPart Part, FxTextBlock Delta, FxTextBlock Change,
                 FxTextBlock Close)>();
                // A null part produces the parent card. The null-forgiving operator in
                // CreateSubdivisionCard passes the null through unchanged.
                var parentCard = CreateSubdivisionCard(null);
                _conceptParentCard = (parentCard.View, parentCard.Item2);
                // An empty member list passes null instead of 0 as the count.
                UpdateConceptParentCard(_conceptParentName,
                    _sectorMembers.Count <= 0 ? null : _sectorMembers.Count);
                ToolTip.SetTip(parentCard.View, "查看全部成分股");
                strip.Children.Add(new FxScrollViewer
                {
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives
                        .ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives
                        .ScrollBarVisibility.Disabled,
                    Content = cards
                });
                var bottomDivider = new FxBorder { Height = 1 };
                bottomDivider.SetBackgroundKey("Brush.Divider08");
                strip.Children.Add(bottomDivider);
                // Shown before any read starts, so the title and parent card appear at once. If a
                // later step throws, the strip stays visible with just these elements.
                strip.IsVisible = true;
                // 会话专属行情核心：未登录/中立分析核心绝不能发起读板块接口。
                var quoteCore = _hooks.QuoteCore.Invoke()
                    ?? throw new InvalidOperationException("行情服务不可用");
                // 成分股清单立即可用；涨跌幅与绝对值作为独立的短寿命读取补上。
                _ = LoadConceptParentValuesAsync(
                    quoteCore, sector, version, token, parentCard.Delta,
                    parentCard.Change, parentCard.Close);
                // Two-level cache: a finished catalog is reused directly, and an unfinished load
                // is shared. The load runs on _linkCts.Token, so WaitAsync(token) only stops this
                // call's wait and does not cancel the shared load.
                var catalog = _conceptCatalog ??= await (_conceptCatalogTask ??=
                        LoadConceptCatalogAsync(quoteCore, _linkCts.Token))
                    .WaitAsync(token);
                token.ThrowIfCancellationRequested();
                // Stops if the page was disposed, a newer sector version started, or the strip was
                // swapped during the await.
                if (_disposed || !_sectorVersion.IsCurrent(version) ||
                    !ReferenceEquals(strip, _conceptStrip)) return;

                // The link text for the sector code is split on ':' and its last piece is the
                // prefix, for example "x:y" gives "y".
                var industryPrefix = Section(catalog.Links, "stock_48_X_K")
                    ?.GetValueOrDefault(sector!.Code.ToString())
                    ?.Split(':').Last();
                var conceptParts = isIndustry
                    ? catalog.IndustryParts
                    : catalog.Parts;
                // With no link or no entry for the prefix, the list is empty and only the parent
                // card remains.
                var parts = industryPrefix != null &&
                    conceptParts.TryGetValue(industryPrefix, out var found)
                    ? found
                    : Array.Empty<ConceptPart>();

                foreach (var part in parts)
                {
                    var card = CreateSubdivisionCard(part);
                    valueSlots.Add((part, card.Delta, card.Change, card.Close));
                }
                // 概念细分读取成功后补真实值；行业组只保留名称。
                if (isIndustry || parts.Count == 0)
                    return;
                // Kept inside its own try so a failed value read only logs a warning and leaves
                // the placeholders. Cancellation is rethrown to the outer handler.
                try
                {
                    var conceptValues = await LoadConceptValuesAsync(sector, token)
                        .ConfigureAwait(true);
                    if (_disposed || token.IsCancellationRequested ||
                        !_sectorVersion.IsCurrent(version) ||
                        !ReferenceEquals(strip, _conceptStrip)) return;
                    foreach (var (part, delta, change, close) in valueSlots)
                    {
                        // Parts with no entry get the default value here, and whatever DecimalOf
                        // returns for that is shown.
                        conceptValues.TryGetValue(part.Id, out var quoteValues);
                        SetConceptCardValues(delta, change, close,
                            field => DecimalOf(quoteValues, field));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogWarn(
                        $"[ConceptSubdivision] 行情读取失败: {ex.GetType().Name}");
                }
            }
            catch (OperationCanceledException)
            {
                // Cleared only when the shared task itself was cancelled. Cancelling just this
                // call's token keeps the running load for reuse.
                if (_conceptCatalogTask is { IsCanceled: true })
                    _conceptCatalogTask = null; // 下一次显示允许重新读板块链接。
            }
            catch (Exception ex)
            {
                // A faulted or cancelled catalog task is dropped. A failure anywhere else keeps
                // the cached task.
                if (_conceptCatalogTask is { IsFaulted: true } ||
                    _conceptCatalogTask is { IsCanceled: true })
                    _conceptCatalogTask = null; // 下一次显示允许重新读板块链接。
                LogHelper.Quote.LogError($"[SectorSubdivision] 读取板块细分失败: {ex}");
            }
        }

        /// <summary>由行业父项解析其细分成员。</summary>
        private async Task<IReadOnlyList<HushenjingFilterItem>>
            LoadIndustryParentMembersAsync(HushenjingFilterItem parent)
        {
            // Throws before the catalog is touched when no quote service is available.
            var core = _hooks.QuoteCore.Invoke()
                ?? throw new InvalidOperationException("行情服务不可用");
            try
            {
                _conceptCatalog ??= await (_conceptCatalogTask ??=
                    LoadConceptCatalogAsync(core, _linkCts.Token));
            }
            catch {
                // Any failure, including cancellation, drops the task so the next call starts a
                // fresh load instead of awaiting the failed one.
                _conceptCatalogTask = null;
                throw;
            }
            var catalog = _conceptCatalog
                ?? throw new InvalidOperationException("行业目录不可用");
            var industryLinks = Section(catalog.Links, "stock_48_X_K");
            var industryText = parent.Index is { } parentIndex
                ? industryLinks?.GetValueOrDefault(parentIndex.Code.ToString())
                : null;
            var industryPrefix = industryText?.Split(':').Last();
            // The name-based id map is used when the parent has no index, its code has no link, or
            // the linked prefix is not a known industry. A miss in that map sets the prefix back
            // to null.
            if (industryPrefix is null ||
                !catalog.IndustryParts.ContainsKey(industryPrefix))
                catalog.IndustryParentIds.TryGetValue(parent.Name, out industryPrefix);
            // Each subdivision becomes a filter item holding its name and members. An unresolved
            // prefix yields an empty list rather than an exception.
            return industryPrefix is not null &&
                catalog.IndustryParts.TryGetValue(industryPrefix, out var parts)
                ? parts.Select(part => new HushenjingFilterItem(
                    part.Name, null, null, part.Members)).ToList()
                : (IReadOnlyList<HushenjingFilterItem>)[];
        }
    }
}
