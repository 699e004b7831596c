/*
 * Keeps the column layouts for quotation grids as one list of column definitions per board type,
 * in two layers: system defaults read from a grid template XML file, and user schemes read from a
 * cloud copy or a local XML file. InitConfigAsync has to run first. It fetches the cloud XML,
 * reloads both layers and subscribes to push events that reload the user layer when the server
 * announces a newer version. Readers get new lists and fall back from the user layer to the system
 * layer. Writers replace a user scheme and call SaveScheme, which debounces a background rebuild
 * of the cached user document, writes it to disk and uploads it with a version number.
 * Pinned-column counts follow the same user-over-system fallback and are saved in the same
 * document.
 */
#nullable disable
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Text.Json.Nodes;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.FeatureSwitches;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Quote;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Threading;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System.Xml.Linq;
using GalvaRia.Business.Ugc;
using GalvaRia.Business.Paths;
using GalvaRia.Model.Events.Grid;

namespace GalvaRia.Business.Managers;

public sealed class GridHeaderSchemeManager : IDisposable
{
    /// <summary>
    /// Columns with this id are skipped in every list returned by GetHeaderDefinitionListByType and
    /// GetSystemItemsDefs, but they stay in the stored schemes. The id also appears in
    /// UnSupportFieldIds.
    /// </summary>
    public const int StockClassificationMarkerFieldId = 920428;

    /// <summary>
    /// System defaults keyed by board type. Only LoadSystemConfig fills it, from the template
    /// document, and InitConfigAsync clears and refills it.
    /// </summary>
    private ConcurrentDictionary<board_type, List<RelatedQuotationDefinition>> _systemSchemeDictionary = [];
    /// <summary>
    /// User schemes. LoadUserConfig and InsertData store them under the key from
    /// GetEditHeaderBoardType, and BuildConfigurationXml serializes this dictionary on every save.
    /// </summary>
    private ConcurrentDictionary<board_type, List<RelatedQuotationDefinition>> _userSchemeDictionary = [];

    /// <summary>
    /// Static lock around UnSupportFieldIds, because LoadHSL2OperationAsync can append to that list
    /// while GetUnSupportIds hands it out.
    /// </summary>
    private static readonly object _unSupportFieldObjLock = new();
    private static CancellationTokenSource _saveCancellationToken = new();
    /// <summary>
    /// Field ids reported by GetUnSupportIds. LoadHSL2OperationAsync may append three DDE field ids
    /// at runtime.
    /// </summary>
    private static List<uint> UnSupportFieldIds =
    [
        1120u,
        97u,
        920428u,
        1121u,
        13408u,
        658784u,
        658785u,
        658786u,
        13398u,
    ];

    /// <summary>
    /// 【pin_count】已pin固定表头列数配置
    /// </summary>
    private static Dictionary<board_type, int> _systemBoardPinnedCountDic = [];
    /// <summary>
    /// User pin counts. TryGetBoardFrozonCount prefers them over the system counts, and they are
    /// written to the scheme_pinned_count element on save. Like the system counts, they live in a
    /// static Dictionary rather than a concurrent one.
    /// </summary>
    private static Dictionary<board_type, int> _userBoardPinnedCountDic = [];

    /// <summary>
    /// 改名交易量的版块集合
    /// </summary>
    private static readonly FrozenSet<board_type> _renameVolumeHashSet = new HashSet<board_type>
    {
        board_type.futures_stock_type,
        board_type.futures_stock_type_tl,
        board_type.future_block_sameCol_type,
        board_type.recent_type,
        board_type.multiple_futures_finance_type,
        board_type.multiple_futures_goods_type,
        board_type.multiple_futures_foreign_goods_type,
        board_type.multiple_futures_exchange_type,
        board_type.index_futures,
        board_type.commodityindex_futures,
        board_type.futures_index_contract_type,
        board_type.foreign_futures_type,
        board_type.foreign_block,
        board_type.related_contract_type,
        board_type.default_type,
        board_type.contract_index_futures,
        board_type.futures_small_window_type,
        board_type.london_gold_type,
        board_type.shanghai_gold_type,
        board_type.selfstock_type2,
    }.ToFrozenSet();

    /// <summary>
    /// 【百分比】涨跌按参考价格切换的版块集合
    /// </summary>
    private static readonly FrozenSet<board_type> _needReplaceHeaderSet = new HashSet<board_type>
    {
        board_type.futures_stock_type,
        board_type.index_futures,
        board_type.multiple_futures_finance_type,
        board_type.future_block_sameCol_type,
        board_type.multiple_futures_goods_type,
        board_type.futures_small_window_type,
        board_type.futures_stock_type_tl,
        board_type.commodityindex_futures,
        board_type.contract_index_futures,
        board_type.futures_index_contract_type,
        board_type.related_contract_type,
        board_type.option_rank_type,
        board_type.diy_arbitrage_type,
    }.ToFrozenSet();

    /// <summary>
    /// Map from  quotation list boardType to GridHeaderEdit's board_type
    /// </summary>
    private static readonly FrozenDictionary<board_type, board_type> _editHeaderBoardTypeMap = new Dictionary<board_type, board_type>()
    {
        { board_type.commodityindex_futures, board_type.futures_stock_type },
        { board_type.index_futures, board_type.futures_stock_type },
        { board_type.foreign_futures_type, board_type.futures_stock_type },
        { board_type.shanghai_gold_type, board_type.futures_stock_type },
        { board_type.london_gold_type, board_type.futures_stock_type },
        { board_type.futures_stock_type_tl, board_type.futures_stock_type },
        { board_type.hsag_type, board_type.default_type },
        { board_type.Industry_block_type, board_type.default_type },
        { board_type.szxl_index_type, board_type.default_type },
    }.ToFrozenDictionary();
    /// <summary>
    /// Maps a quotation-list board type to the board type whose header scheme it shares. For
    /// example, index_futures and london_gold_type resolve to futures_stock_type, and hsag_type
    /// resolves to default_type. Types not in the map come back unchanged, so several boards are
    /// stored under one key.
    /// </summary>
    public board_type GetEditHeaderBoardType(board_type boardType)
    {
        if (_editHeaderBoardTypeMap.TryGetValue(boardType, out var editHeaderBoardType))
            return editHeaderBoardType;

        return boardType;
    }
    private static GridHeaderSchemeManager _instance = null;
    private static readonly object _instanceLock = new();
    private static readonly Debouncer _debouncer = new();
    /// <summary>
    /// Cached user document. It is loaded or created once, and every later save rebuilds this same
    /// instance in place.
    /// </summary>
    private XDocument _userSchemeNotesXml = null;
    /// <summary>
    /// Cached template document. It stays null when the template file is missing or fails to load,
    /// so a later call tries to load it again.
    /// </summary>
    private XDocument _systemSchemeNotesXml = null;
    private string _userConfigPath;
    /// <summary>
    /// Resolved on first read from the current user's storage identity, then cached. The setter
    /// overwrites the cached value.
    /// </summary>
    private string UserConfigPath
    {
        get
        {
            if (_userConfigPath != null)
            {
                return _userConfigPath;
            }
            _userConfigPath = AppPaths.GetGridHeadersPath(CurrentUserStorageIdentity.Require(nameof(GridHeaderSchemeManager)));
            return _userConfigPath;
        }

        set => _userConfigPath = value;
    }
    /// <summary>
    /// Debounce key shared by all SaveScheme calls, so they collapse into a single pending save.
    /// </summary>
    private const string SAVE_SCHEME_KEY = nameof(GridHeaderSchemeManager) + "SaveScheme";

    /// <summary>
    /// Child of the root that holds one scheme element per board.
    /// </summary>
    const string CommSchemeElementName = "comm_scheme";
    /// <summary>
    /// Child of the root that holds one item per board with a pinned-column count.
    /// </summary>
    const string PinnedCountElementName = "scheme_pinned_count";

    private GridHeaderSchemeManager()
    {
    }

    /// <summary>
    /// Double-checked locking builds the single shared manager on first access. The constructor is
    /// private, so this property is the only way to get an instance.
    /// </summary>
    public static GridHeaderSchemeManager Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new GridHeaderSchemeManager();
                    }
                }
            }
            return _instance;
        }
    }
    /// <summary>
    /// 延迟保存方案，立即返回空字符串
    /// </summary>
    /// <param name="saveToFile"></param>
    /// <returns></returns>
    public string SaveScheme(bool saveToFile = true)
    {
        // Passes the save to the static debouncer with a 500 ms delay under a fixed key. The XML
        // text that ExecuteSaveSchemeAsync builds never reaches this caller.
        _debouncer.Debounce(SAVE_SCHEME_KEY, () => ExecuteSaveSchemeAsync(saveToFile),
            TimeSpan.FromMilliseconds(500));

        // 立即返回，执行在后台完成，不阻塞当前线程
        return string.Empty;
    }

    /// <summary>
    /// 保存方案
    /// </summary>
    /// <param name="saveToFile"></param>
    /// <returns></returns>
    private async Task<string> ExecuteSaveSchemeAsync(bool saveToFile)
    {
        try
        {
            // If either dictionary is null, nothing is written and the result is empty.
            if (_userSchemeDictionary == null || _userBoardPinnedCountDic == null) return string.Empty;

            // Returns the cached user document, loading or creating it on first use. The rebuild
            // below therefore edits that cached instance.
            var xml = GetUserConfigDocument();
            if (xml.Root == null) return string.Empty;

            // The rebuild runs on the thread pool. It replaces the children of comm_scheme and
            // scheme_pinned_count with the current dictionary contents.
            await Task.Run(() => BuildConfigurationXml(xml));

            // Serialized after the rebuild, so the disk write and the upload both get exactly this
            // text.
            string xmlString = XmlFileHelper.ToXmlString(xml);

            if (saveToFile)
            {
                // With saveToFile false, the method only rebuilds the cached document and returns
                // the text, which the debouncer discards.
                await SaveConfigurationAsync(xml, xmlString);
            }

            return xmlString;
        }
        catch (Exception ex)
        {
            // Any failure while building or saving is logged and yields an empty string.
            APMException.AddQuoteExceptionAndLocal(ex, "SaveScheme execution failed", "");
            return string.Empty;
        }
    }

    /// <summary>
    /// 构建配置XML
    /// </summary>
    private void BuildConfigurationXml(XDocument xml)
    {
        // 处理 comm_scheme 节点
        var commSchemeNode = xml.Root?.Element(CommSchemeElementName);
        // Clearing first makes each save a full snapshot rather than an append. If the root has no
        // comm_scheme element, no schemes are written and only pin counts are handled.
        commSchemeNode?.RemoveNodes();

        // 处理 scheme 项
        if (commSchemeNode != null)
        {
            // Enumerating a ConcurrentDictionary does not throw when another thread changes it,
            // but the entries seen need not reflect a single moment.
            foreach (var scheme in _userSchemeDictionary)
            {
                BuildSchemeNode(xml, commSchemeNode, scheme);
            }
        }

        // 处理 scheme_pinned_count
        BuildPinnedCountNodes(xml);
    }

    /// <summary>
    /// 构建scheme节点
    /// </summary>
    private void BuildSchemeNode(XDocument xml, XElement commSchemeNode, KeyValuePair<board_type, List<RelatedQuotationDefinition>> scheme)
    {


        // Each board becomes a scheme element named by its enum member name. LoadUserConfig parses
        // that name back with Enum.Parse.
        var schemeNode = new XElement(ListHeadConstStrings.scheme,
            new XAttribute(ListHeadConstStrings.name, Enum.GetName(typeof(board_type), scheme.Key)));

        commSchemeNode.Add(schemeNode);

        // A null list still leaves an empty scheme element, so the board stays listed in the saved
        // file.
        if (scheme.Value == null) return;

        // 构建scheme内的item节点
        foreach (var item in scheme.Value.Where(i => i != null))
        {
            // Null entries are skipped, so they never reach the XML.
            BuildItemNode(schemeNode, item);
        }
    }

    /// <summary>
    /// 构建item节点
    /// </summary>
    private void BuildItemNode(XElement configNode, RelatedQuotationDefinition item)
    {


        // Color and format are stored as enum member names, with an empty string when the value
        // has no named member. On load, ParseFieldValueColor and ParseFieldValueFormat turn an
        // empty string into plain and text.
        var itemNode = new XElement(ListHeadConstStrings.Item,
            new XAttribute(ListHeadConstStrings.name, item.name ?? string.Empty),
            new XAttribute(ListHeadConstStrings.ID, item.id.ToString()),
            new XAttribute(ListHeadConstStrings.color, Enum.GetName(typeof(FieldValueColor), Convert.ToInt32(item.m_color)) ?? string.Empty),
            new XAttribute(ListHeadConstStrings.format, Enum.GetName(typeof(FieldValueFormat), Convert.ToInt32(item.m_format)) ?? string.Empty),
            new XAttribute(ListHeadConstStrings.width, item.width.ToString())
        );

        // Alignment is written only when it is not Auto. On load, a missing attribute leaves the
        // alignment the RelatedQuotationDefinition constructor gives it.
        if (item.alignment != ColumnAlignment.Auto)
        {
            itemNode.SetAttributeValue(ListHeadConstStrings.Alignment,
                Enum.GetName(typeof(ColumnAlignment), Convert.ToInt32(item.alignment)) ?? string.Empty);
        }

        // 添加itext属性
        if (!string.IsNullOrEmpty(item.itext))
        {
            // itext is written only when non-empty, matching the load code, which sets it only
            // when the attribute exists.
            itemNode.SetAttributeValue("itext", item.itext);
        }

        configNode.Add(itemNode);
    }

    /// <summary>
    /// 构建scheme_pinned_count节点
    /// </summary>
    private void BuildPinnedCountNodes(XDocument xml)
    {
        // Old pin entries are removed first, so boards dropped from _userBoardPinnedCountDic
        // disappear from the file.
        var schemePinnedCountNode = xml.Root?.Element(PinnedCountElementName);
        schemePinnedCountNode?.RemoveNodes();

        foreach (var kv in _userBoardPinnedCountDic)
        {
            // A missing scheme_pinned_count element is created only when there is at least one
            // count to write. An empty dictionary adds no element.
            if (schemePinnedCountNode == null)
            {
                schemePinnedCountNode = new XElement(PinnedCountElementName);
                xml.Root.Add(schemePinnedCountNode);
            }

            schemePinnedCountNode.Add(new XElement(ListHeadConstStrings.Item,
                new XAttribute(ListHeadConstStrings.name, Enum.GetName(typeof(board_type), kv.Key) ?? string.Empty),
                new XAttribute(ListHeadConstStrings.count, kv.Value.ToString())
            ));
        }
    }

    /// <summary>
    /// 保存配置到文件
    /// </summary>
    private async Task SaveConfigurationAsync(XDocument xml, string xmlString)
    {
        try
        {
            // The file write runs on the thread pool against the lazily resolved UserConfigPath.
            await Task.Run(() =>
            {
                XmlFileHelper.SaveDocument(UserConfigPath, xml, true);
            });

            // The upload starts only after the file write succeeds. It is not awaited, so this
            // method can return before the upload finishes.
            UploadToUGCServerAsync(xmlString).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed file write is logged, and no upload is attempted.
            APMException.AddQuoteExceptionAndLocal(ex, "SaveConfiguration failed to save file", "");
        }
    }


    /// <summary>
    /// 获取指定版块类型的表头定义列表
    /// </summary>
    /// <param name="type">版块类型</param>
    /// <returns>表头定义列表，如果类型不存在则返回空列表</returns>
    public List<RelatedQuotationDefinition> GetHeaderDefinitionListByType(board_type type)
    {
        // The user scheme wins only when it has more than one column. A missing, null, empty or
        // single-column user scheme falls back to the system defaults, so a user list holding just
        // [A] returns the system list. The key is used as given, without GetEditHeaderBoardType.
        if (_userSchemeDictionary.TryGetValue(type, out var schemes))
        {
            var filteredSchemes = new List<RelatedQuotationDefinition>();

            if (schemes != null && schemes.Count > 1)
            {
                foreach (var i in schemes)
                {
                    // The marker column is left out of the returned list.
                    if (i.id == StockClassificationMarkerFieldId)
                        continue;

                    // Duplicates are detected with List.IndexOf, which compares the source item
                    // against the copies already added using RelatedQuotationDefinition's
                    // equality.
                    if (filteredSchemes.IndexOf(i) < 0)
                    {
                        filteredSchemes.Add(i.Copy());
                    }
                }
                return filteredSchemes;
            }
        }

        // Also reached when no user scheme exists for the type. The result is never null.
        return GetSystemItemsDefs(type);
    }

    /// <summary>
    /// 判断是否包含用户自定义的版块方案
    /// </summary>
    public bool IsContainsUserDefinedBoardScheme(board_type type)
    {
        // Only tests key presence. A stored empty or single-column list still gives true, even
        // though GetHeaderDefinitionListByType would ignore it.
        return _userSchemeDictionary.ContainsKey(type);
    }

    /// <summary>
    /// 具体判断业务条件建议使用 <see cref="IsNeedReplaceHeader"/>
    /// <para/>利用替换后的公共字段id与表头对齐时，用到的替换方法
    /// <para/>若表头内涨跌amount与涨跌比，会切换基准替换字段id
    /// <para/>若切换了涨跌类型，使用此方法批量替换表头的字段id
    /// </summary>
    /// <param name="list">缓存表头数据源</param>
    /// <param name="mode">目标模式</param>
    private static void ApplyRiseFallModeMappings(List<RelatedQuotationDefinition> list, RiseFallModeType mode)
    {
        // Picks one rise-amount field and one rise-percentage field for the mode. Every column
        // whose id belongs to either family is rewritten to that field's id and display name. For
        // example, with OpenPrice, a futures_rise_amount column becomes rise_amount_byOpen.
        // Columns outside both families are left alone.
        QuoteField riseAmountField = GetRiseAmountFieldForMode(mode);
        QuoteField risePercentageField = GetRisePercentageFieldForMode(mode);

        for (var index = 0; index < list.Count; index++)
        {
            var headerFieldId = (uint)list[index].id;
            QuoteField targetField = null;

            // Membership is tested by FieldID with Any, so the match is on the numeric id rather
            // than on QuoteField equality.
            if (RiseAmountFields.Any(field => field.FieldID == headerFieldId))
            {
                targetField = riseAmountField;
            }
            else if (RisePercentageFields.Any(field => field.FieldID == headerFieldId))
            {
                targetField = risePercentageField;
            }
            if (targetField is null) continue;
            // Only id and name change. Width, color, format and the other settings of the column
            // are kept.
            if (targetField.FieldID != headerFieldId)
            {
                list[index].id = (int)targetField.FieldID;
                list[index].name = targetField.DisplayName;
            }
        }
    }

    /// <summary>
    /// 给 ApplyRiseFallModeMappings 在涨跌基准切换时替换表头用到的涨跌额字段
    /// </summary>
    private static QuoteField GetRiseAmountFieldForMode(RiseFallModeType mode)
    {
        // SettlementPrice and OpenPrice have their own fields. Every other mode falls to the
        // previous-close variant.
        return mode switch
        {
            RiseFallModeType.SettlementPrice => QuoteFields.futures_rise_amount,
            RiseFallModeType.OpenPrice => QuoteFields.rise_amount_byOpen,
            _ => QuoteFields.rise_amount_byPreClose
        };
    }

    /// <summary>
    /// 给 ApplyRiseFallModeMappings 在涨跌基准切换时替换表头用到的涨跌幅字段
    /// </summary>
    private static QuoteField GetRisePercentageFieldForMode(RiseFallModeType mode)
    {
        // Same mode split as GetRiseAmountFieldForMode, so amount and percentage columns always
        // switch together.
        return mode switch
        {
            RiseFallModeType.SettlementPrice => QuoteFields.futures_rise_percentage,
            RiseFallModeType.OpenPrice => QuoteFields.rise_percentage_byOpen,
            _ => QuoteFields.rise_percentage_byPreClose
        };
    }


    /// <summary>
    /// 具体是否应根据表头要用到的判断
    /// </summary>
    public bool IsNeedReplaceHeader(board_type boardType)
    {
        // True only for boards in _needReplaceHeaderSet. Membership is by exact board type, with
        // no GetEditHeaderBoardType mapping.
        return _needReplaceHeaderSet.Contains(boardType);
    }

    /// <summary>
    /// 替换表头方法
    /// </summary>
    public List<RelatedQuotationDefinition> ReplacePercentageHeaders(List<RelatedQuotationDefinition> list, board_type boardType)
    {
        // Boards outside the set get the same list back untouched.
        if (!IsNeedReplaceHeader(boardType))
        {
            return list;
        }

        // The mode comes from RiseType.ShowRiseType at call time. The list's items are rewritten
        // in place, and the same list object is returned.
        ApplyRiseFallModeMappings(list, RiseType.ShowRiseType);
        return list;
    }

    /// <summary>
    /// 插入自定义Saved版块方案
    /// </summary>
    /// <param name="type"></param>
    /// <param name="columnArray"></param>
    public void InsertData(board_type type, List<RelatedQuotationDefinition> columnArray)
    {
        // Stores copies of the non-null entries as the user scheme for the mapped edit board type,
        // then schedules a debounced save.
        var items = new List<RelatedQuotationDefinition>();
        // A null columnArray changes nothing and schedules no save.
        if (columnArray == null) return;

        foreach (var i in columnArray)
        {
            if (i != null)
                items.Add(i.Copy());
        }

        // all_type is never stored or saved. The built list is simply discarded.
        if (type != board_type.all_type)
        {
            var config_type = GetEditHeaderBoardType(type);
            // Replaces any earlier scheme under this key. Boards that map to the same edit type
            // overwrite each other.
            _userSchemeDictionary[config_type] = items;
            SaveScheme();
        }
    }
    /// <summary>
    /// Builds a new list of the system columns for the type, skipping the marker id. Unknown types
    /// give an empty list, never null.
    /// </summary>
    public List<RelatedQuotationDefinition> GetSystemItemsDefs(board_type type)
    {
        List<RelatedQuotationDefinition> sysdefs = null;
        _systemSchemeDictionary.TryGetValue(type, out sysdefs);
        List<RelatedQuotationDefinition> schemes = new List<RelatedQuotationDefinition>();

        if (sysdefs != null)
        {
            foreach (var scheme in sysdefs)
            {
                if (scheme.id == StockClassificationMarkerFieldId)
                    continue;

                var copy = scheme.Copy();
                copy.width = Convert.ToInt32(copy.width);
                schemes.Add(copy);
            }
        }
        return schemes;
    }


    /// <summary>
    /// Adds the DDE field ids to UnSupportFieldIds only when the user is not level-2 and the
    /// HSL2DDE operation config exists with IsAvailable equal to 1. A level-2 user, or a missing or
    /// disabled config, leaves the list unchanged.
    /// </summary>
    public async Task LoadHSL2OperationAsync()
    {
        try
        {
            bool isLevel2 = CurrentUser.UserPermission.IsLevel2;
            var config = await OperationManager.Getinstance().GetOperationConfig(FutureOperationType.HSL2DDE);
            bool isAvailable = config != null && config.IsAvailable == 1;
            if (isLevel2 || !isAvailable)
                return;

            lock (GridHeaderSchemeManager._unSupportFieldObjLock)
            {
                // Checking only the DDE id guards all three additions, so repeated calls do not
                // add duplicates.
                if (!GridHeaderSchemeManager.UnSupportFieldIds.Contains(QuoteFields.DDE.FieldID))
                {
                    GridHeaderSchemeManager.UnSupportFieldIds.Add(QuoteFields.DDE.FieldID);
                    GridHeaderSchemeManager.UnSupportFieldIds.Add(QuoteFields.DDE_MONEY.FieldID);
                    GridHeaderSchemeManager.UnSupportFieldIds.Add(QuoteFields.BLOCK_DDE.FieldID);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures, including a failed config request, are only logged.
            LogHelper.Quote.LogError($"{nameof(GridHeaderSchemeManager)}.{nameof(LoadHSL2OperationAsync)} error: " + ex);
        }
    }
    /// <summary>
    /// Returns the shared static list itself, not a copy. The lock covers only reading the
    /// reference.
    /// </summary>
    public static List<uint> GetUnSupportIds()
    {
        lock (_unSupportFieldObjLock)
        {
            return UnSupportFieldIds;
        }
    }

    /// <summary>
    /// 尝试获取版块方案的固定列数
    /// </summary>
    /// <param name="boardType"></param>
    /// <param name="isUser">对应表头配置 </param>
    /// <param name="count"></param>
    /// <returns>默认3 </returns>
    public bool TryGetBoardFrozonCount(board_type boardType, bool isUser, out int count)
    {
        // With isUser, the user count wins and the system count is the fallback. Without it, only
        // the system count is checked. If neither has the board, count becomes 3 and the method
        // returns false. For example, a board with system pin 2 and no user entry gives count 2
        // and true.
        if (isUser)
        {
            if (_userBoardPinnedCountDic.TryGetValue(boardType, out count))
            {
                return true;
            }
            else
            {
                if (_systemBoardPinnedCountDic.TryGetValue(boardType, out count))
                {
                    return true;
                }
            }
        }
        else
        {
            if (_systemBoardPinnedCountDic.TryGetValue(boardType, out count))
            {
                return true;
            }
        }

        count = 3;
        return false;
    }

    public void UpdateUserFrozonCount(board_type boardType, int count)
    {
        // Changes memory only. The value reaches the file at the next SaveScheme.
        _userBoardPinnedCountDic[boardType] = count;
    }

    /// <summary>
    /// 重置当前用户对应版块方案配置
    /// </summary>
    /// <param name="boardType"></param>
    public void ResetUserBoardTypeDefinition(board_type boardType)
    {
        // Removes both the scheme and the pin count for this exact key. No save is scheduled.
        _userSchemeDictionary.TryRemove(boardType, out _);
        _userBoardPinnedCountDic.Remove(boardType);
    }

    public async Task InitConfigAsync()
    {
        // The cloud fetch has to finish first, because LoadUserConfig reads _cloudHeaderXmlStr.
        // When that string is empty, LoadUserConfig loads the local file instead.
        await RequestCloudHeaderDataAsync();
        var systemSchemeNotesXml = GetSystemConfigDocument();
        // If the template cannot be loaded, neither layer is cleared or reloaded. Whatever they
        // held before stays.
        if (systemSchemeNotesXml != null)
        {
            this._systemSchemeDictionary.Clear();
            _systemBoardPinnedCountDic.Clear();
            LoadSystemConfig(systemSchemeNotesXml);
            LoadUserConfig(_cloudHeaderXmlStr);
        }
        // The ??= makes the subscription happen once, so calling InitConfigAsync again does not
        // stack handlers.
        _gridHeaderPushSubscription ??= GalvaRiaEventBus.Shared.Subscribe<GridHeaderSchemePushedEvent>(e => 
        { 
            // The handler is async void and is not awaited. Its own try block catches its
            // failures.
            HandleGridHeaderPushAsync(e.Data);
        });
    }
    public void Dispose()
    {
        // Also disposes the static debouncer that every SaveScheme call goes through.
        _gridHeaderPushSubscription?.Dispose();
        _gridHeaderPushSubscription = null;

        _debouncer?.Dispose();
    }

    /// <summary>
    /// Walks the scheme elements under comm_scheme. A scheme whose name does not parse as a
    /// board_type is skipped. Each item needs name, color and format attributes, while id and width
    /// become 0 when missing or non-numeric.
    /// </summary>
    void LoadSystemConfig(XDocument xml)
    {
        foreach (var scheme in xml.Root?.Element(CommSchemeElementName)?.Elements() ?? System.Linq.Enumerable.Empty<XElement>())
        {
            if (Enum.TryParse(typeof(board_type), scheme.Attribute(ListHeadConstStrings.name)?.Value, out var schemeKey))
            {
                var boardType = (board_type)schemeKey;

                List<RelatedQuotationDefinition> items = [];
                foreach (var item in scheme.Elements())
                {
                    string name = item.Attribute(ListHeadConstStrings.name).Value;
                    int id = 0;
                    FieldValueColor qcolor = ParseFieldValueColor(item.Attribute(ListHeadConstStrings.color).Value);
                    FieldValueFormat qformat = ParseFieldValueFormat(item.Attribute(ListHeadConstStrings.format).Value);

                    int qwidth = 0;
                    int.TryParse(item.Attribute(ListHeadConstStrings.ID)?.Value, out id);
                    int.TryParse(item.Attribute(ListHeadConstStrings.width)?.Value, out qwidth);
                    var header = new RelatedQuotationDefinition(name, id, qcolor, qformat, qwidth);

                    // 处理itext属性
                    if (item.Attribute("itext") != null)
                    {
                        header.itext = item.Attribute("itext").Value;
                    }
                    // 处理fontsize属性
                    if (item.Attribute("fontsize") != null)
                    {
                        // fontsize is read only from the template. BuildItemNode never writes it,
                        // so user schemes do not keep it.
                        header.fontsize = item.Attribute("fontsize").Value;
                    }
                    var alignment = item.Attribute(ListHeadConstStrings.Alignment);
                    if (alignment != null)
                    {
                        // Enum.Parse throws on an unknown alignment name, and nothing in this
                        // method catches it.
                        var att = (ColumnAlignment)Enum.Parse(typeof(ColumnAlignment), alignment.Value);
                        header.alignment = att;
                    }
                    items.Add(header);
                }
                // If two scheme elements share a name, the later one replaces the earlier one.
                _systemSchemeDictionary[boardType] = items;
            }
        }

        var schemePinnedCountEle = xml.Root?.Element(PinnedCountElementName);
        if (schemePinnedCountEle == null)
            return;

        foreach (var sche in schemePinnedCountEle.Elements())
        {
            if (sche.Attribute(ListHeadConstStrings.name) != null && sche.Attribute(ListHeadConstStrings.count) != null)
            {
                // A pin entry needs both attributes. A non-numeric count becomes 0, but an unknown
                // board name makes Enum.Parse throw.
                var boardType = (board_type)Enum.Parse(typeof(board_type), sche.Attribute(ListHeadConstStrings.name).Value);
                int pinCount = 0;
                int.TryParse(sche.Attribute(ListHeadConstStrings.count).Value, out pinCount);
                _systemBoardPinnedCountDic[boardType] = pinCount;

            }
        }
    }

    /// <summary>
    /// Normalizes ids read from user schemes. On hot_block_industry_type, a column whose name
    /// exactly equals the fixed literal becomes futures_rise_one_minutes whatever its id.
    /// foreign_exchange_type maps bid_price_1 and ask_price_1 to buy_in and buy_out, and every
    /// other board maps the other way. For example, on default_type, a buy_in id becomes
    /// bid_price_1.
    /// </summary>
    private int GetReplaceID(board_type type, int fieldID, string name)
    {
        if (type == board_type.hot_block_industry_type && string.Equals(name, "1分钟涨速", StringComparison.Ordinal))
        {
            return (int)QuoteFields.futures_rise_one_minutes.FieldID;
        }


        if (type == board_type.foreign_exchange_type)
        {

            if (fieldID == QuoteFields.bid_price_1.FieldID)
            {
                return (int)QuoteFields.buy_in.FieldID;
            }
            else if (fieldID == QuoteFields.ask_price_1.FieldID)
            {
                return (int)QuoteFields.buy_out.FieldID;
            }
            return fieldID;
        }

        if (fieldID == QuoteFields.buy_in.FieldID)
        {
            return (int)QuoteFields.bid_price_1.FieldID;
        }
        else if (fieldID == QuoteFields.buy_out.FieldID)
        {
            return (int)QuoteFields.ask_price_1.FieldID;
        }

        return fieldID;
    }

    private bool TryGetReplaceName(int fieldId, ref string name)
    {
        // Resets the stored name of a volume or amount column to the field's current display name.
        // Any other column keeps its name, and the method returns false.
        if (fieldId == QuoteFields.TransactionVolume.FieldID)
        {
            name = QuoteFields.TransactionVolume.DisplayName;
            return true;
        }

        if (fieldId == QuoteFields.transaction_amount.FieldID)
        {
            name = QuoteFields.transaction_amount.DisplayName;
            return true;
        }

        return false;
    }

    /// <summary>
    /// 加载本地配置文件
    /// </summary>
    private void LoadUserConfig(string xmlString = null)
    {
        // Clearing first means a parse failure below leaves the user layer empty rather than
        // stale.
        _userSchemeDictionary.Clear();
        _userBoardPinnedCountDic.Clear();
        XDocument xml = null;

        // 如果传递了字符串，直接解析字符串
        if (!string.IsNullOrEmpty(xmlString))
        {
            try
            {
                // Cloud text is parsed but not cached. The next save still rebuilds the cached
                // file document from the dictionaries, which is how cloud content reaches disk.
                xml = XmlFileHelper.ParseDocument(xmlString);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Failed to load XML from string: {ex}");
                return;
            }
        }
        else
        {
            // 否则从文件加载
            xml = GetUserConfigDocument();
        }

        if (xml?.Root == null)
            return;

        var commSchemeEle = xml.Root.Element(CommSchemeElementName);
        if (commSchemeEle != null)
        {
            foreach (var scheme in commSchemeEle.Elements())
            {
                // Each scheme has its own try, so one bad scheme is logged and skipped while the
                // others still load.
                try
                {
                    var boardType = (board_type)Enum.Parse(typeof(board_type), scheme.Attribute(ListHeadConstStrings.name).Value);
                    var config_type = GetEditHeaderBoardType(boardType);
                    // The volume rename depends on the mapped type. For example, index_futures
                    // maps to futures_stock_type, which is in _renameVolumeHashSet.
                    var bChangeVolumeName = _renameVolumeHashSet.Contains(config_type);

                    var items = new List<RelatedQuotationDefinition>();
                    foreach (var item in scheme.Elements())
                    {
                        var name = item.Attribute(ListHeadConstStrings.name).Value;
                        int id = 0;
                        FieldValueColor qcolor = ParseFieldValueColor(item.Attribute(ListHeadConstStrings.color).Value);
                        FieldValueFormat qformat = ParseFieldValueFormat(item.Attribute(ListHeadConstStrings.format).Value);

                        int qwidth = 0;
                        int.TryParse(item.Attribute(ListHeadConstStrings.ID)?.Value, out id);
                        int.TryParse(item.Attribute(ListHeadConstStrings.width)?.Value, out qwidth);

                        // Id replacement uses the unmapped board type, so the
                        // foreign_exchange_type rules apply only to schemes saved under that exact
                        // name.
                        id = GetReplaceID(boardType, id, name);

                        if (bChangeVolumeName)
                        {
                            TryGetReplaceName(id, ref name);
                        }

                        var header = new RelatedQuotationDefinition(name, id, qcolor, qformat, qwidth);

                        // 处理itext属性
                        if (item.Attribute("itext") != null)
                        {
                            header.itext = item.Attribute("itext").Value;
                        }

                        var alignment = item.Attribute(ListHeadConstStrings.Alignment);
                        if (alignment != null)
                        {
                            var att = (ColumnAlignment)Enum.Parse(typeof(ColumnAlignment), alignment.Value);
                            header.alignment = att;

                        }
                        items.Add(header);
                    }
                    // Keyed by the mapped type. When futures_stock_type_tl and index_futures both
                    // appear, whichever comes later in the document wins.
                    _userSchemeDictionary[config_type] = items;
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError(ex.ToString());
                }
            }
        }

        // Pin counts are keyed by the raw board name, without GetEditHeaderBoardType. This loop
        // has no per-entry try, so an unknown name makes Enum.Parse throw out of LoadUserConfig
        // after the schemes are already loaded.
        var schemePinnedCountEle = xml.Root.Element(PinnedCountElementName);
        if (schemePinnedCountEle == null)
            return;

        foreach (var sche in schemePinnedCountEle.Elements())
        {
            if (sche.Attribute(ListHeadConstStrings.name) != null && sche.Attribute(ListHeadConstStrings.count) != null)
            {
                var boardType = (board_type)Enum.Parse(typeof(board_type), sche.Attribute(ListHeadConstStrings.name).Value);
                int pinCount = 0;
                int.TryParse(sche.Attribute(ListHeadConstStrings.count).Value, out pinCount);
                _userBoardPinnedCountDic[boardType] = pinCount;

            }
        }
    }

    /// <summary>
    /// The legacy color name is matched case-insensitively and mapped to rise_fall_by_preclose.
    /// Other text goes through Enum.TryParse, which is case-sensitive and also accepts numeric
    /// strings. Anything unparsable is logged and becomes plain.
    /// </summary>
    private static FieldValueColor ParseFieldValueColor(string rawColor)
    {
        // 配置仍沿用旧枚举名；这里显式映射到语义更明确的枚举值。
        if (string.Equals(rawColor, "rise_fall_by_pre_settlement", StringComparison.OrdinalIgnoreCase))
        {
            return FieldValueColor.rise_fall_by_preclose;
        }

        if (Enum.TryParse<FieldValueColor>(rawColor, out var color))
        {
            return color;
        }


        LogHelper.Quote.LogError("[GridHeaderSchemeManager] Unknown field color '" + rawColor + "', fallback to plain.");
        return FieldValueColor.plain;
    }

    private static FieldValueFormat ParseFieldValueFormat(string rawFormat)
    {
        // Unparsable text, including an empty string written for an unnamed value, is logged and
        // becomes text.
        if (Enum.TryParse<FieldValueFormat>(rawFormat, out var format))
        {
            return format;
        }

        LogHelper.Quote.LogError("[GridHeaderSchemeManager] Unknown field format '" + rawFormat + "', fallback to text.");
        return FieldValueFormat.text;
    }


    /// <summary>
    /// Reached after a failed load. It caches the empty default document and tries to write it to
    /// UserConfigPath. If that write fails, the failure is only logged and the in-memory default is
    /// still returned.
    /// </summary>
    private XDocument CreateConfigDocument()
    {
        if (_userSchemeNotesXml is not null)
        {
            return _userSchemeNotesXml;
        }
        _userSchemeNotesXml = CreateDefaultConfigDocument();

        try
        {
            XmlFileHelper.SaveDocument(UserConfigPath, _userSchemeNotesXml, true);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(ex.ToString());
        }
        return _userSchemeNotesXml;
    }

    /// <summary>
    /// Loads once and caches. LoadOrCreateDocument gets CreateDefaultConfigDocument as its factory.
    /// If loading throws, the cache is reset and CreateConfigDocument supplies a default, so
    /// callers get a document even when the file is unreadable.
    /// </summary>
    private XDocument GetUserConfigDocument()
    {
        if (_userSchemeNotesXml is null)
        {
            try
            {
                _userSchemeNotesXml = XmlFileHelper.LoadOrCreateDocument(UserConfigPath, CreateDefaultConfigDocument);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(ex.ToString());
                _userSchemeNotesXml = null;
                return CreateConfigDocument();
            }
        }
        return _userSchemeNotesXml;
    }

    /// <summary>
    /// Can return null, which InitConfigAsync checks before touching the system layer.
    /// </summary>
    private XDocument GetSystemConfigDocument()
    {
        if (_systemSchemeNotesXml is null)
        {
            var gridTemplatePath = AppPaths.GetGridTemplatePath();
            if (File.Exists(gridTemplatePath))
            {
                try
                {
                    _systemSchemeNotesXml = XmlFileHelper.LoadDocument(gridTemplatePath);
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError(ex.ToString());
                }
            }
        }
        return _systemSchemeNotesXml;
    }

    /// <summary>
    /// Root with empty comm_scheme and scheme_pinned_count children, so BuildConfigurationXml finds
    /// both elements on its first save.
    /// </summary>
    private static XDocument CreateDefaultConfigDocument()
    {
        return new XDocument(
            new XElement("privotec",
                new XElement(CommSchemeElementName),
                new XElement(PinnedCountElementName)));
    }

    #region 行情网推送表头数据

    /// <summary>
    /// Holds the last cloud XML whose server version beat the local one. A fetch that finds nothing
    /// newer leaves it as it was.
    /// </summary>
    private string _cloudHeaderXmlStr = string.Empty;
    private IDisposable? _gridHeaderPushSubscription;
    /// <summary>
    /// Expects a JSON array of entries with module and ver. It stops at the first entry for the
    /// header module, and after a reload it returns without looking at later entries.
    /// </summary>
    private async void HandleGridHeaderPushAsync(string pushDataStr)
    {
        try
        {
            var jsonArray = JsonHelper.ParseArray(pushDataStr);
            if (jsonArray == null)
                return;

            foreach (var jsonNode in jsonArray)
            {
                if (jsonNode == null) continue;

                var moduleStr = jsonNode["module"]?.ToString();
                var verStr = jsonNode["ver"]?.ToString();
                // Only the header-data module triggers a reload. A non-numeric version, or one
                // not newer than the stored one, stops the scan of the remaining entries.
                if (moduleStr == UgcBizTypes.SecurityGridHeaderDataModule)
                {
                    if (!int.TryParse(verStr, out int ver))
                        break;
                    if (UgcVersionConfigManager.Instance.GetVersion(UgcBizTypes.SecurityGridHeaderSettingBizType, UgcBizTypes.SecurityGridHeaderDataModule) >= ver)
                        break;
                    // The reload reads _cloudHeaderXmlStr, which the fetch updates only when the
                    // server version is higher than the local version.
                    await RequestCloudHeaderDataAsync();
                    LoadUserConfig(_cloudHeaderXmlStr);
                    return;
                }
            }
        }
        catch (Exception e)
        {
            APMException.AddTradeExceptionAndLocal(e, nameof(GridHeaderSchemeManager) + "." + nameof(HandleGridHeaderPushAsync));
        }
    }

    private async Task RequestCloudHeaderDataAsync()
    {
        // An error, an empty result or a missing header module leaves _cloudHeaderXmlStr
        // unchanged. The local version is read but not advanced here.
        var res = await UgcWebHelper.QueryAsync(UgcBizTypes.SecurityGridHeaderSettingBizType, [UgcBizTypes.SecurityGridHeaderDataModule]);
        if (res.IsError || res.Data.Count == 0)
            return;
        var cloudHeaderRsp = res.Data.Find(r => r.Module == UgcBizTypes.SecurityGridHeaderDataModule);
        if (cloudHeaderRsp == null)
            return;

        var localVersion = UgcVersionConfigManager.Instance.GetVersion(UgcBizTypes.SecurityGridHeaderSettingBizType, UgcBizTypes.SecurityGridHeaderDataModule);
        if (cloudHeaderRsp.Version > localVersion)
        {
            // The XML text is the value property of the first element of the JSON array in the
            // response. A null parse result or a missing value leaves the field unchanged.
            var cloudHeaderObj = JsonHelper.ParseArray(cloudHeaderRsp.JsonString)?[0]?["value"];
            if (cloudHeaderObj != null)
                _cloudHeaderXmlStr = cloudHeaderObj.ToString();
        }
    }

    /// <summary>
    /// Sends the XML tagged with the current local version. On success, the version returned in
    /// Data is stored. On error, the local version is still raised by one, so a local version of 5
    /// becomes 6.
    /// </summary>
    private async Task UploadToUGCServerAsync(string xmlString)
    {
        var localVersion = UgcVersionConfigManager.Instance.GetVersion(UgcBizTypes.SecurityGridHeaderSettingBizType, UgcBizTypes.SecurityGridHeaderDataModule);
        Dictionary<string, string> dataDic = [];
        dataDic[UgcBizTypes.SecurityGridHeaderDataModule] = xmlString;
        var modifyRes = await UgcWebHelper.ModifyAsync(UgcBizTypes.SecurityGridHeaderSettingBizType, UgcBizTypes.SecurityGridHeaderDataModule, localVersion, dataDic);
        if (modifyRes.IsError)
        {
            UgcVersionConfigManager.Instance.SetVersion(UgcBizTypes.SecurityGridHeaderSettingBizType, UgcBizTypes.SecurityGridHeaderDataModule, localVersion + 1);
            return;
        }
        UgcVersionConfigManager.Instance.SetVersion(UgcBizTypes.SecurityGridHeaderSettingBizType, UgcBizTypes.SecurityGridHeaderDataModule, modifyRes.Data);
    }

    #endregion  

    /// <summary>
    /// 涨跌额的所有种类
    /// </summary>
    public static readonly HashSet<QuoteField> RiseAmountFields =
    [
        QuoteFields.rise_amount,
        QuoteFields.futures_rise_amount,
        QuoteFields.rise_amount_byPreClose,
        QuoteFields.rise_amount_byOpen
    ];

    /// <summary>
    /// 涨跌幅的所有种类
    /// </summary>
    public static readonly HashSet<QuoteField> RisePercentageFields =
    [
        QuoteFields.rise_percentage,
        QuoteFields.futures_rise_percentage,
        QuoteFields.rise_percentage_byPreClose,
        QuoteFields.rise_percentage_byOpen
    ];

    /// <summary>
    /// Any rise-amount variant is replaced by the resolver's default amount field, and any
    /// rise-percentage variant by its default percentage field, returning true. Other ids leave
    /// quoteField untouched and return false.
    /// </summary>
    public bool GetRiseQuoteField(uint fieldId, ref QuoteField quoteField)
    {
        if (RiseAmountFields.Any(f => f.FieldID == fieldId))
        {
            quoteField = RiseFallReferenceResolver.GetDefaultRiseAmountField();
            return true;
        }
        if (RisePercentageFields.Any(f => f.FieldID == fieldId))
        {
            quoteField = RiseFallReferenceResolver.GetDefaultRisePercentageField();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Gets the default quote field mapping for a given field ID.
    /// Maps RiseAmount/RisePercentage variants to their default counterparts.
    /// If no mapping exists, returns the original field ID.
    /// </summary>
    /// <param name="fieldId">The field ID to get default mapping for.</param>
    /// <returns>The mapped default field ID, or the original field ID if no mapping exists.</returns>
    public uint GetDefaultRiseQuoteField(uint fieldId)
    {
        // Unlike GetRiseQuoteField, this uses fixed targets. For example, the id of
        // rise_amount_byOpen returns the id of futures_rise_amount, whatever the current mode is.
        if (RiseAmountFields.Any(f => f.FieldID == fieldId))
        {
            return QuoteFields.futures_rise_amount.FieldID;
        }
        if (RisePercentageFields.Any(f => f.FieldID == fieldId))
        {
            return QuoteFields.rise_percentage.FieldID;
        }
        return fieldId;
    }

}
