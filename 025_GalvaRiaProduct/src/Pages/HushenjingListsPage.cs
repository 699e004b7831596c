/*
 * Loads and formats data for concept and industry subdivisions of a sector list page. A header
 * strip is built only for concept and industry index kinds. Realtime values of the parent sector
 * are written into three text cards, and a stale reply is dropped through `_disposed`, the token
 * and `_sectorVersion`. The subdivision catalog comes from a quote-service link mapping plus a
 * zipped INI download, and it is parsed on the thread pool. Snapshot values for each subdivision
 * come from a JSON POST and use the same four keys as the card formatter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Threading;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using System.Globalization;
using static GalvaRia.Product.HushenjingMarketDisplay;
namespace GalvaRia.Product.Pages;
internal sealed partial class HushenjingListsPage : UserControl, IDisposable, IMarketNavigationPage {
    /// <summary>
    /// Hidden when created and only created by BuildConceptHeader, so it stays null for sector
    /// kinds other than concept or industry indexes.
    /// </summary>
    private FxStackPanel? _conceptStrip;
    private ConceptPart? _selectedConceptPart;
    private ConceptCatalog? _conceptCatalog;
    private Task<ConceptCatalog>? _conceptCatalogTask;
    private CancellationTokenSource? _conceptSubdivisionCts;
    private (FxButton Button, FxTextBlock Content)? _conceptParentCard;
    private string? _conceptParentName;
    private Control? _charts;
    private Control? _trendChart;
    private Control? _dayChart;
    private GalvaRiaBrowserView? _ipoBrowser;
    private Control? _introPanel;
    private Control? _sectorChart;
    private MarketBoardView? _stockList;
    private FxTextBlock? _stockListNote;
    private ISecurityGrid? _sectorGrid;
    private ISecurityGridSelectionInterface? _sectorSelection;
    private ISecurityGrid? _constituentGrid;
    private FxTextBlock? _constituentTitle;
    private FxTextBlock? _introText;
    private FxTextBlock? _introTitle;
    private CancellationTokenSource? _sectorLoadCts;
    private HushenjingSectorIntro? _sectorIntro;
    private EventHandler? _sectorSelectionHandler;
    private Dictionary<string, IReadOnlyDictionary<string, double>>? _rotationData;
    private Dictionary<string, IReadOnlyDictionary<string, string>>? _rotationRatioCounts;
    private IReadOnlyDictionary<string, IReadOnlyList<string>>? _rotationDailyRanks;
    private int _rotationFailed;
    private int _rotationTotal;
    private FxTextBlock? _rotationStatus;
    private FxButton? _rotationRetry;
    private FxContentControl? _rotationHost;
    private FxTextBox? _rotationSearchBox;
    private bool _rotationNoMatches;
    private FxTextBlock? _rotationSelectionNotice;
    private FxTextBlock? _rotationDateNotice;
    private bool _updatingRotationDate;
    private FxDateField? _rotationDate;
    private FxButton? _rotationPreviousDate;
    private FxButton? _rotationNextDate;
    private FxContentControl? _rotationMembersHost;
    private Control? _membersHost;
    private Control? _membersSection;
    private Control? _membersSplitter;
    private FxGrid? _membersGrid;
    private MarketBoardView? _rotationRealtimeMembers;
    private MarketBoardView? _rotationHistoryMembers;
    private RotationHistorySnapshot? _rotationHistorySnapshot;
    private DateTime? _rotationHistoryDate;
    private IReadOnlyList<Security>? _rotationHistorySource;
    private Window? _quoteFilterDialog;
    /// <summary>
    /// Cancels, disposes and clears the source, so a repeated call does nothing and a fresh source
    /// can be assigned afterwards.
    /// </summary>
    private void CancelConceptSubdivision() {
        _conceptSubdivisionCts?.Cancel();
        _conceptSubdivisionCts?.Dispose();
        _conceptSubdivisionCts = null;
    }
    private void UpdateConceptParentCard(string? name, int? count) {
        if (_conceptParentCard is not { } card) return;
        // Uses full-width parentheses and invariant digits, e.g. name "半导体" with count 12 gives
        // "半导体（12）", while a blank name and null count give "--（--）".
        var content = (string.IsNullOrWhiteSpace(name) ? "--" : name) + "（" + (count?.ToString(CultureInfo.InvariantCulture) ?? "--") + "）";
        card.Content.Text = content;
        // Keeps the accessible name identical to the visible card text.
        AutomationProperties.SetName(card.Button, content);
    }
    private Control BuildConceptHeader(Control title) {
        // Any other sector kind gets the title back unchanged and no strip is created.
        if (_sectorKind is not ("概念指数" or "行业指数")) return title;
        _conceptStrip = new FxStackPanel { Spacing = 4, Margin = new Thickness(8, 4), IsVisible = false };
        return new FxStackPanel { Children = { _conceptStrip, title } };
    }
    private async Task LoadConceptParentValuesAsync(IQuoteDataCore quote, Security sector, long version, CancellationToken token,
        FxTextBlock percent, FxTextBlock breadth, FxTextBlock limit) {
        try {
            var fields = new[] { QuoteFields.rise_percentage, QuoteFields.rise_count, QuoteFields.fall_count, QuoteFields.m_nflag };
            // WaitAsync lets the token end the wait even if the request itself keeps running.
            var reply = await quote.RequestRealtimeV2(sector, fields).WaitAsync(token);
            // Drops the reply when the page is disposed, the token is cancelled or a newer sector
            // selection has bumped the version, so an old sector cannot overwrite the cards.
            if (_disposed || token.IsCancellationRequested || !_sectorVersion.IsCurrent(version) ||
                reply?.data is null || !reply.data.TryGetValue(sector, out var values)) return;
            // Maps the snapshot keys understood by SetConceptCardValues onto realtime quote fields
            // so one formatter serves both sources; any other key, including
            // "up_down_limit_up_num", reads m_nflag.
            SetConceptCardValues(percent, breadth, limit, key => {
                var field = key == "price_change_ratio_pct" ? QuoteFields.rise_percentage
                    : key == "rise_cnt" ? QuoteFields.rise_count
                    : key == "fall_cnt" ? QuoteFields.fall_count : QuoteFields.m_nflag;
                // A missing field or a NaN or infinite value becomes null, which the formatter
                // shows as "--".
                var number = values.TryGetValue(field, out var value) ? new FieldValue(value).ValueAsDouble() : double.NaN;
                return double.IsFinite(number) ? number : null;
            });
        } catch (OperationCanceledException) {
        } catch (Exception exception) {
            LogHelper.Quote.LogWarn("[ConceptSubdivision] 父板块行情读取失败: " + exception.GetType().Name);
        }
    }
    private static void SetConceptCardValues(FxTextBlock percent, FxTextBlock breadth, FxTextBlock limit,
        Func<string, double?> number) {
        // The "0" format rounds to a whole number, e.g. 12.6 becomes "13"; null becomes "--".
        string Count(string key) => number(key)?.ToString("0", CultureInfo.InvariantCulture) ?? "--";
        var change = number("price_change_ratio_pct");
        // The three-section format gives 1.234 → "+1.23%", -0.5 → "-0.50%" and 0 → "0.00%".
        percent.Text = change is { } value ? value.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%" : "--";
        // A null change fails both comparisons and falls through to the secondary text brush.
        TextBlockExtension.SetForegroundKey(percent, change > 0 ? "Brush.DataRise"
            : change < 0 ? "Brush.DataFall" : "Brush.TextSecondary");
        var up = new Run(Count("rise_cnt")); RunExtension.SetForegroundKey(up, "Brush.DataRise");
        var down = new Run(Count("fall_cnt")); RunExtension.SetForegroundKey(down, "Brush.DataFall");
        breadth.Text = null;
        // Breadth is shown as a rise count, a colon and a fall count, e.g. "30:12", each count
        // coloured separately.
        breadth.Inlines = new InlineCollection { up, new Run(":"), down };
        // E.g. a value of 5 gives "5家涨停".
        limit.Text = Count("up_down_limit_up_num") + "家涨停";
    }
    private static async Task<ConceptCatalog> LoadConceptCatalogAsync(IQuoteDataCore quote, CancellationToken token) {
        // A blank link mapping or an unsuccessful download throws InvalidOperationException, so
        // callers see every failure as an exception.
        var link = await quote.RequestStockLinkV2().WaitAsync(token);
        if (string.IsNullOrWhiteSpace(link?.data)) throw new InvalidOperationException("板块映射未返回");
        var response = await GalvaRia.Http.HttpHelper.GetAsync(GalvaRia.Http.HttpEndpoints.Resolve(GalvaRia.Http.UrlType.StockBlockCatalogUrl),
            "application/x-www-form-urlencoded", 10000, null, null, token, 8 * 1024 * 1024, true, false);
        if (!response.IsSuccess) throw new InvalidOperationException("板块配置读取失败");
        // Unzipping and INI parsing run on the thread pool with the same token, which
        // ParseConceptCatalog checks per entry and per industry.
        return await Task.Run(() => ParseConceptCatalog(link.data, response.Data, token), token);
    }
    /// <summary>
    /// When no key matches, FirstOrDefault yields a default pair whose Value is null.
    /// </summary>
    private static Util.IniSection? Section(Util.IniDictionary ini, string name) =>
        ini.FirstOrDefault(pair => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    /// <summary>
    /// Every .ini entry is parsed; two named files are kept for the industry pass, and any file
    /// that has both subdivision sections adds concept subdivisions.
    /// </summary>
    private static ConceptCatalog ParseConceptCatalog(string links, byte[] bytes, CancellationToken token) {
        var bodies = new Dictionary<string, IReadOnlyList<ConceptPart>>(StringComparer.OrdinalIgnoreCase);
        Util.IniDictionary? blockTree = null;
        Util.IniSection? industryMembers = null;
        using (var stream = new MemoryStream(bytes))
        using (var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read)) {
            foreach (var entry in zip.Entries.Where(entry => entry.Name.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))) {
                token.ThrowIfCancellationRequested();
                // One oversized entry rejects the whole catalog rather than being skipped.
                if (entry.Length > 16 * 1024 * 1024) throw new InvalidDataException("板块配置超出大小限制");
                // Reads as GBK, with byte-order-mark detection enabled.
                using var reader = new StreamReader(entry.Open(), Util.EncodingHelper.GbkEncoding, true);
                var ini = Util.IniHelpers.ParseIniString(reader.ReadToEnd(), Util.ParseIniFlag.RAMADDR2CODE);
                if (entry.Name.Equals("block_tree.ini", StringComparison.OrdinalIgnoreCase)) blockTree = ini;
                else if (entry.Name.Equals("block_content_industry.ini", StringComparison.OrdinalIgnoreCase))
                    industryMembers = Section(ini, "block_content");
                // Files missing either section add no concept subdivisions but may still have been
                // kept above as block_tree or industry members.
                if (Section(ini, "subdivision_tree") is not { } tree || Section(ini, "subdivision_content") is not { } members)
                    continue;
                foreach (var block in tree.Keys) {
                    var parts = new List<ConceptPart>();
                    // Walks depth first: a value starting with '@' names a child section at
                    // "section/key", and any other entry is a leaf whose key is looked up in
                    // subdivision_content, e.g. block "X" starts at "subdivision_tree/X" and entry
                    // A=@… descends to "subdivision_tree/X/A".
                    void Visit(string section, HashSet<string> visited) {
                        // The visited set stops cycles, and because Add counts the section before
                        // the check, the walk stops after 1000 sections.
                        if (!visited.Add(section) || visited.Count > 1000 || Section(ini, section) is not { } current) return;
                        foreach (var (configFile, clause) in current) {
                            if (clause.StartsWith('@')) Visit($"{section}/{configFile}", visited);
                            else if (members.TryGetValue(configFile, out var memberCodes)) parts.Add(new ConceptPart(configFile, clause, ParseSubdivisionMembers(memberCodes)));
                        }
                    }
                    Visit($"subdivision_tree/{block}", new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    // Blocks with no resolvable leaf are left out; the same block in a later file
                    // replaces the earlier list.
                    if (parts.Count > 0) bodies[block] = parts;
                }
            }
        }
        var industries = new Dictionary<string, IReadOnlyList<ConceptPart>>(StringComparer.OrdinalIgnoreCase);
        var codeToBlock = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Industries stay empty unless both named files were seen and the root section exists.
        if (blockTree is not null && industryMembers is not null && Section(blockTree, "block_tree/1/DFF8") is { } root)
            foreach (var (full, name) in root) {
                token.ThrowIfCancellationRequested();
                if (Section(blockTree, "block_tree/1/DFF8/" + full) is not { } fragment) continue;
                var parts = new List<ConceptPart>();
                foreach (var (exchange, configFile) in fragment)
                    if (industryMembers.TryGetValue(exchange, out var row)) {
                        var members = ParseSubdivisionMembers(row);
                        if (members.Count > 0) parts.Add(new ConceptPart(exchange, configFile, members));
                    }
                if (parts.Count == 0) continue;
                industries[full] = parts;
                // Maps each root entry's value back to its key so a block can be found from either
                // side.
                codeToBlock[name] = full;
            }
        // The link mapping text is parsed with the same flag as the catalog files.
        return new(GalvaRia.Util.IniHelpers.ParseIniString(links, Util.ParseIniFlag.RAMADDR2CODE), bodies, industries, codeToBlock);
    }
    /// <summary>
    /// Reads comma-separated "&lt;market id&gt;:&lt;code&gt;" pairs; items without exactly one
    /// colon or with an unparseable market are skipped, and Distinct keeps the first occurrence in
    /// input order.
    /// </summary>
    private static IReadOnlyList<Security> ParseSubdivisionMembers(string codes) {
        var members = new List<Security>();
        foreach (var item in codes.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
            var fields = item.Split(':');
            if (fields.Length != 2) continue;
            var market = MarketEx.ParseFromOldID(fields[0]);
            if (!Market.IsNullOrBad(market)) members.Add(new Security(market, fields[1]));
        }
        return members.Distinct().ToArray();
    }
    private static async Task<Dictionary<string, Dictionary<string, double>>> LoadConceptValuesAsync(Security sector,
        CancellationToken token) {
        // The same four keys that SetConceptCardValues reads.
        var fields = new[] { "price_change_ratio_pct", "rise_cnt", "fall_cnt", "up_down_limit_up_num" };
        // Filters on the sector's old market id joined to its code by ":", asks for one SNAPSHOT
        // column per field and takes up to 1000 rows from the start.
        var body = Util.JsonHelper.SerializeObjectByModelOrThrow(new {
            query = new { variables = new[] { new { k = "sub_block_code",
                v = (string[])[MarketEx.GetOldIdOrNewMarket(sector.Market) + ":" + sector.Code] } } },
            table = fields.Select(field => new { column_names = field, th = "SNAPSHOT" }).ToArray(),
            pager = new { size = 1000, start = 0 }
        });
        // A cookie is forced before posting, so a cookie failure surfaces as an exception here.
        var cookie = await Business.Authentication.CookieManager.ForceGetCookie().WaitAsync(token);
        var response = await GalvaRia.Http.HttpHelper.PostAsync(GalvaRia.Http.HttpEndpoints.Resolve(GalvaRia.Http.UrlType.ConceptSubdivisionSnapshotUrl),
            System.Text.Encoding.UTF8.GetBytes(body), "application/json", 10000, cookie,
            new Dictionary<string, string> {
                ["Source-Id"] = "privotec-concept-subdivision",
                ["Platform"] = "mac"
            }, token, 2 * 1024 * 1024, true, true);
        var root = response.IsSuccess ? Util.JsonHelper.ParseObject(response.GetString()) : null;
        // An unsuccessful response or any status_code other than "0" throws.
        if (root?["status_code"]?.ToString() != "0") throw new InvalidOperationException("细分行情未返回");
        var result = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);
        // Missing index or row arrays give an empty result instead of an error.
        if (root["data"]?["indexes"] is not System.Text.Json.Nodes.JsonArray indexes || root["data"]?["data"] is not System.Text.Json.Nodes.JsonArray rows) return result;
        foreach (var row in rows.OfType<System.Text.Json.Nodes.JsonObject>()) {
            var code = row["code"]?.ToString();
            if (code is not { Length: > 0 } || row["values"] is not System.Text.Json.Nodes.JsonArray values) continue;
            var item = new Dictionary<string, double>();
            foreach (var value in values.OfType<System.Text.Json.Nodes.JsonObject>())
                if (int.TryParse(value["idx"]?.ToString(), out var index) && index >= 0 && index < indexes.Count
                    && indexes[index]?["index_id"]?.ToString() is { } field && double.TryParse(
                        value["value"]?.ToString(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var number)
                    && double.IsFinite(number)) {
                    item[field] = number;
                }
            // A row with a code but no usable values still gets an empty entry, and a repeated
            // code replaces the earlier one.
            result[code] = item;
        }
        return result;
    }
}
