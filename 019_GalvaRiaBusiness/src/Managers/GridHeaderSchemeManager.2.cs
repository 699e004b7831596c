/*
 * Holds the quote grid's column schemes and frozen-row counts for each board type, in two layers:
 * system defaults read from the grid template XML, and user overrides read from a cloud UGC string
 * or a local user XML file. InitConfigAsync must run first. It fetches any newer cloud copy, loads
 * the system template, then loads the user layer over it, and subscribes to push events that
 * reload the user layer later. Readers get copies of column definitions and fall back to system
 * data when the user has no usable override. Edits change the in-memory dictionaries. SaveScheme
 * then debounces a rebuild of the cached user XDocument, writes it to disk and uploads it with a
 * version number that is shared with the cloud fetch and push paths.
 */
using GalvaRia.Model.Events.Grid;
using GalvaRia.ServiceBase.Events;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.FeatureSwitches;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Paths;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Ugc;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GalvaRia.Business.Managers
{
    /// <summary>
    /// Single shared instance reached through Instance, because the constructor is private. Scheme
    /// dictionaries and XML caches are instance fields, but pinned counts, unsupported ids and the
    /// debouncer are static.
    /// </summary>
    public sealed class GridHeaderSchemeManager : IDisposable
    {
        /// <summary>
        /// Guards UnSupportFieldIds when LoadHSL2OperationAsync appends to it and when
        /// GetUnSupportIds returns it. Only those two sections take the lock.
        /// </summary>
        private static readonly object _unSupportFieldObjLock = new object();

        private static CancellationTokenSource _saveCancellationToken = new CancellationTokenSource();

        /// <summary>
        /// Field id that both GetHeaderDefinitionListByType and GetSystemItemsDefs drop from the
        /// lists they return. It is also part of the starting UnSupportFieldIds.
        /// </summary>
        public const int StockClassificationMarkerFieldId = 920428;

        // 当前登录用户的配置文件行情表头保存路径
        private string? _userConfigPath;
        /// <summary>
        /// Cached user XML document. GetUserConfigDocument fills it once, and every later save
        /// rebuilds and writes this same object rather than a fresh one.
        /// </summary>
        private XDocument? _userSchemeNotesXml;
        /// <summary>
        /// Cached system template. It stays null when the template file is missing or fails to
        /// load, so each later call checks the file again.
        /// </summary>
        private XDocument? _systemSchemeNotesXml;

        /// <summary>
        /// Private so that Instance is the only way to create the manager.
        /// </summary>
        private GridHeaderSchemeManager()
        {
        }

        /// <summary>
        /// Filled only by LoadSystemConfig with Add, so a board name may appear only once in the
        /// template. InitConfigAsync clears it before each reload.
        /// </summary>
        private Dictionary<board_type, List<RelatedQuotationDefinition>> _systemSchemeDictionary = new Dictionary<board_type, List<RelatedQuotationDefinition>>();//系统的
        /// <summary>
        /// Keyed by the board type after GetEditHeaderBoardType mapping, both when loaded from XML
        /// and when written by InsertData.
        /// </summary>
        private Dictionary<board_type, List<RelatedQuotationDefinition>> _userSchemeDictionary = new Dictionary<board_type, List<RelatedQuotationDefinition>>();//用户自定义的

        /// <summary>
        /// Starting list of field ids reported as unsupported. LoadHSL2OperationAsync may append
        /// three DDE ids, and nothing in this class removes entries.
        /// </summary>
        private static List<uint> UnSupportFieldIds = new List<uint> {
            1120,
            97,
            StockClassificationMarkerFieldId,
            1121,
            13408,
            658784,
            658785,
            658786,
            13398
        };

        /// <summary>
        /// Frozen-row counts from the system template, cleared and refilled by InitConfigAsync.
        /// Read as a fallback by TryGetBoardFrozonCount.
        /// </summary>
        private static Dictionary<board_type, int> _systemBoardPinnedCountDic = new Dictionary<board_type, int>();
        /// <summary>
        /// User frozen-row counts, loaded from user XML or set by UpdateUserFrozonCount. Unlike
        /// user schemes, keys are stored without board-type mapping.
        /// </summary>
        private static Dictionary<board_type, int> _userBoardPinnedCountDic = new Dictionary<board_type, int>();
        /// <summary>
        /// Element holding one scheme child per board. The default document creates it, the loaders
        /// read it and BuildConfigurationXml rewrites it.
        /// </summary>
        private const string CommSchemeElementName = "comm_scheme";
        /// <summary>
        /// Element holding one item per board with a count attribute. BuildPinnedCountNodes creates
        /// it if it is missing.
        /// </summary>
        private const string PinnedCountElementName = "scheme_pinned_count";

        // 重命名的字段：当从系统配置文件中获取数据时，不使用这些字段对应的名称
        // 该类型的字段已经增加了买入和卖出
        private static readonly HashSet<board_type> _renameVolumeHashSet = new HashSet<board_type>
        {
            board_type.futures_stock_type,//自选股票页签
            board_type.futures_stock_type_tl,//投连产品
            board_type.future_block_sameCol_type,//旧版单证券
            board_type.recent_type,//最近合约
            board_type.multiple_futures_finance_type,//旧版页签
            board_type.multiple_futures_goods_type,//旧版页签
            board_type.multiple_futures_foreign_goods_type,// 旧版页签
            board_type.multiple_futures_exchange_type,//旧版页签
            board_type.index_futures,//旧版页签
            board_type.commodityindex_futures,//旧版页签
            board_type.futures_index_contract_type,//旧版页签
            board_type.foreign_futures_type,//开户-外汇页签
            board_type.foreign_block, // 外汇页签
            board_type.related_contract_type, // 开户-关联合约页签
            board_type.default_type, // 开户-默认页签
            board_type.contract_index_futures, // 开户-关联合约页签
            board_type.futures_small_window_type,//旧版页签
            board_type.london_gold_type, // 旧版外汇-美元离岸（欧市）页签
            board_type.shanghai_gold_type, // 旧版外汇-人民币在岸（港市）页签
            board_type.selfstock_type2 // 新版自选股
        };

        // 需要替换的Header：需要替换成当前涨跌模式下需要替换的表头
        private static readonly HashSet<board_type> _needReplaceHeaderSet = new HashSet<board_type>
        {
            board_type.futures_stock_type,          // 自选页签
            board_type.index_futures,               // 旧版页签
            board_type.multiple_futures_finance_type,// 旧版页签
            board_type.future_block_sameCol_type,    // 旧版单证券
            board_type.multiple_futures_goods_type,  // 旧版页签
            board_type.futures_small_window_type,    // 旧版页签
            board_type.futures_stock_type_tl,        // 投连产品
            board_type.commodityindex_futures,       // 旧版页签
            board_type.contract_index_futures,       // 开户-关联合约页签
            board_type.futures_index_contract_type,   // 旧版页签
            board_type.related_contract_type,        // 开户-关联合约页签
            board_type.option_rank_type,              // 期权行权
            board_type.diy_arbitrage_type            // 自定义套利
        };

        // 编辑行情列时的 boardType 与真实类型映射（原 GridHeaderEditManager.GetBoardType）
        private static readonly Dictionary<board_type, board_type> _editHeaderBoardTypeMap = new Dictionary<board_type, board_type>
        {
            { board_type.commodityindex_futures, board_type.futures_stock_type },
            { board_type.index_futures, board_type.futures_stock_type },
            { board_type.foreign_futures_type, board_type.futures_stock_type },
            { board_type.shanghai_gold_type, board_type.futures_stock_type },
            { board_type.london_gold_type, board_type.futures_stock_type },
            { board_type.futures_stock_type_tl, board_type.futures_stock_type },
            { board_type.Industry_block_type, board_type.default_type },
            { board_type.szxl_index_type, board_type.default_type },
        };

        /// <summary>
        /// 获取编辑行情列时使用的 boardType（原 GridHeaderEditManager.GetBoardType）
        /// </summary>
        public board_type GetEditHeaderBoardType(board_type boardType)
        {
            // Mapped types return their target, for example index_futures gives
            // futures_stock_type. Any other type is returned unchanged. Because user schemes are
            // stored under the mapped key, a reader must pass the mapped type to find them.
            if (_editHeaderBoardTypeMap.ContainsKey(boardType))
            {
                return _editHeaderBoardTypeMap[boardType];
            }
            return boardType;
        }

        /// <summary>
        /// Field variants treated as one rise-amount column. Callers match them by FieldID through
        /// Any, so QuoteField equality plays no part.
        /// </summary>
        public static readonly HashSet<QuoteField> RiseAmountFields = new HashSet<QuoteField>
        {
            QuoteFields.rise_amount,
            QuoteFields.futures_rise_amount,
            QuoteFields.rise_amount_byPreClose,
            QuoteFields.rise_amount_byOpen
        };

        /// <summary>
        /// Field variants treated as one rise-percentage column, matched by FieldID in the same way
        /// as RiseAmountFields.
        /// </summary>
        public static readonly HashSet<QuoteField> RisePercentageFields = new HashSet<QuoteField>
        {
            QuoteFields.rise_percentage,
            QuoteFields.futures_rise_percentage,
            QuoteFields.rise_percentage_byPreClose,
            QuoteFields.rise_percentage_byOpen
        };

        /// <summary>
        /// Lazily created singleton, published by Instance under _instanceLock.
        /// </summary>
        private static GridHeaderSchemeManager _instance = null;
        private static readonly object _instanceLock = new object();

        public static GridHeaderSchemeManager Instance
        {
            get
            {
                // First check skips the lock once the instance exists.
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        // Second check inside the lock, so two threads racing past the first check
                        // still create only one manager.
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
        /// Path of the user's grid header XML. It is resolved from the current user's storage
        /// identity on first read and then cached, so later reads return the same path until the
        /// setter replaces it.
        /// </summary>
        private string UserConfigPath
        {
            get
            {
                if (_userConfigPath != null)
                {
                    return _userConfigPath;
                }

                return _userConfigPath = AppPaths.GetGridHeadersPath(CurrentUserStorageIdentity.Require(nameof(GridHeaderSchemeManager)));
            }

            set => _userConfigPath = value;
        }

        //保存行情列配置
        public string SaveScheme(bool saveToFile = true)
        {
            // Hands the real save to the shared debouncer under SAVE_SCHEME_KEY with a 500 ms
            // delay, so it runs later on the debouncer's schedule rather than inside this call.
            _debouncer.Debounce(SAVE_SCHEME_KEY, () => ExecuteSaveSchemeAsync(saveToFile), TimeSpan.FromMilliseconds(500));
            // Always returns an empty string. The XML built by ExecuteSaveSchemeAsync does not
            // reach this caller, and with saveToFile false the rebuild only updates the cached
            // document in memory.
            return string.Empty;
        }

        private const string SAVE_SCHEME_KEY = "GridHeaderSchemeManagerSaveScheme";

        private async Task<string> ExecuteSaveSchemeAsync(bool saveToFile)
        {
            try
            {
                // Returns early if either user dictionary is null, before the cached document is
                // touched.
                if (_userSchemeDictionary == null || _userBoardPinnedCountDic == null)
                {
                    return string.Empty;
                }

                // Loads or creates the cached user document. On failure it becomes a fresh default
                // document that is also written to UserConfigPath.
                var xml = GetUserConfigDocument();
                // Without a root there is nowhere to write, so the save ends and nothing is
                // written or uploaded.
                if (xml.Root == null)
                {
                    return string.Empty;
                }

                // 在后台线程构建XML
                await Task.Run(() => BuildConfigurationXml(xml));

                // 转换为字符串
                string xmlString = XmlFileHelper.ToXmlString(xml, isIndent: false);

                // 文件IO操作：异步保存到文件
                if (saveToFile)
                {
                    // Writes the file and then starts the cloud upload with the same serialized
                    // text, so the local copy and the cloud copy match.
                    await SaveConfigurationAsync(xml, xmlString);
                }

                return xmlString;
            }
            catch (Exception e)
            {
                // Any failure in building, serializing or saving is logged and reported as an
                // empty string.
                APMException.AddQuoteExceptionAndLocal(e, "SaveScheme execution failed");
                return string.Empty;
            }
        }

        /// <summary>
        /// Replaces the scheme and pinned-count children of the document with the current user
        /// dictionaries. If comm_scheme is missing, no schemes are written, while the pinned-count
        /// element is created when it is needed.
        /// </summary>
        private void BuildConfigurationXml(XDocument xml)
        {
            // 构建方案节点
            var configNode = xml.Root?.Element(CommSchemeElementName);
            // Old children are removed first, so boards deleted by ResetUserBoardTypeDefinition do
            // not survive in the file.
            configNode?.RemoveNodes();

            if (configNode != null)
            {
                foreach (var scheme in _userSchemeDictionary)
                {
                    BuildSchemeNode(xml, configNode, scheme);
                }
            }

            // 构建冻结行数节点
            BuildPinnedCountNodes(xml);
        }

        /// <summary>
        /// Writes one scheme element, named after the board enum, with one item child per non-null
        /// definition.
        /// </summary>
        private void BuildSchemeNode(XDocument xml, XElement commSchemeNode, KeyValuePair<board_type, List<RelatedQuotationDefinition>> scheme)
        {
            XElement subCommSchemeNode = new XElement(ListHeadConstStrings.scheme,
                new XAttribute(ListHeadConstStrings.name, Enum.GetName(typeof(board_type), scheme.Key)));
            commSchemeNode.Add(subCommSchemeNode);

            // A board whose list is null still gets an empty scheme element. On reload this gives
            // a zero-column user list, and GetHeaderDefinitionListByType then falls back to the
            // system columns.
            if (scheme.Value == null)
            {
                return;
            }

            foreach (RelatedQuotationDefinition item in scheme.Value)
            {
                if (item == null)
                {
                    continue;
                }

                BuildItemNode(subCommSchemeNode, item);
            }
        }

        /// <summary>
        /// Serializes one column. Color, format and alignment are converted to int and then written
        /// as enum names, and a value with no name is written as an empty string. On reload,
        /// ParseFieldValueColor turns an empty color into plain and ParseFieldValueFormat turns an
        /// empty format into text.
        /// </summary>
        private void BuildItemNode(XElement configNode, RelatedQuotationDefinition item)
        {
            XElement itemNode = new XElement(ListHeadConstStrings.Item,
                new XAttribute(ListHeadConstStrings.name, item.name ?? string.Empty),
                new XAttribute(ListHeadConstStrings.ID, item.id.ToString()),
                new XAttribute(ListHeadConstStrings.color, Enum.GetName(typeof(FieldValueColor), Convert.ToInt32(item.m_color)) ?? string.Empty),
                new XAttribute(ListHeadConstStrings.format, Enum.GetName(typeof(FieldValueFormat), Convert.ToInt32(item.m_format)) ?? string.Empty),
                new XAttribute(ListHeadConstStrings.width, item.width.ToString()));

            // Left alignment is written by leaving the attribute out. The loaders set alignment
            // only when the attribute is present.
            if (item.alignment != ColumnAlignment.left)
            {
                itemNode.SetAttributeValue(ListHeadConstStrings.Alignment, Enum.GetName(typeof(ColumnAlignment), Convert.ToInt32(item.alignment)) ?? string.Empty);
            }

            // itext is written only when it is non-empty, and the loaders set it only when the
            // attribute exists.
            if (!string.IsNullOrEmpty(item.itext))
            {
                itemNode.SetAttributeValue("itext", item.itext);
            }

            // Items are appended in list order, which LoadUserConfig reads back as column order.
            configNode.Add(itemNode);
        }

        /// <summary>
        /// Rewrites the pinned-count element from _userBoardPinnedCountDic. With an empty
        /// dictionary, an existing element is left empty and a missing one is not created.
        /// </summary>
        private void BuildPinnedCountNodes(XDocument xml)
        {
            var pinnedCountNode = xml.Root?.Element(PinnedCountElementName);
            pinnedCountNode?.RemoveNodes();

            foreach (var boardPinnedCount in _userBoardPinnedCountDic)
            {
                if (pinnedCountNode == null)
                {
                    pinnedCountNode = new XElement(PinnedCountElementName);
                    // Root is known to be non-null here because ExecuteSaveSchemeAsync returned
                    // early when it was null.
                    xml.Root!.Add(pinnedCountNode);
                }

                pinnedCountNode.Add(new XElement(ListHeadConstStrings.Item,
                    new XAttribute(ListHeadConstStrings.name, Enum.GetName(typeof(board_type), boardPinnedCount.Key) ?? string.Empty),
                    new XAttribute(ListHeadConstStrings.count, boardPinnedCount.Value.ToString())));
            }
        }

        /// <summary>
        /// Writes the document on a thread-pool thread and creates the directory if needed. The
        /// upload starts only after the write finishes, because a write exception jumps straight to
        /// the catch.
        /// </summary>
        private async Task SaveConfigurationAsync(XDocument xml, string xmlString)
        {
            try
            {
                // 本地保存
                await Task.Run(() =>
                {
                    XmlFileHelper.SaveDocument(
                        UserConfigPath,
                        xml,
                        ensureDirectory: true);
                });

                // 云端保存
                UploadToUGCServerAsync(xmlString).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "SaveConfiguration failed to save file");
            }
        }

        //获取行情列定义
        public List<RelatedQuotationDefinition> GetHeaderDefinitionListByType(board_type type)
        {
            // A user list is used only when it has more than one entry. A zero- or one-column
            // override falls through to the system definitions.
            List<RelatedQuotationDefinition>? list;
            if (_userSchemeDictionary.TryGetValue(type, out list))
            {
                List<RelatedQuotationDefinition> retlist = new List<RelatedQuotationDefinition>();
                // Items are deduplicated with IndexOf against copies already added, so
                // RelatedQuotationDefinition's equality decides what counts as a duplicate.
                // Example: a user list of A, A and the marker field returns one copy of A.
                if (list != null && list.Count > 1)
                {
                    // 同一列只保留一个
                    foreach (var item in list)
                    {
                        // 将追风详情的表头用户自选行情不支持展示，直接过滤清理掉
                        if (item.id != GridHeaderSchemeManager.StockClassificationMarkerFieldId && retlist.IndexOf(item) < 0)
                        {
                            // Copies are returned so that callers can edit widths or names without
                            // changing the stored scheme.
                            retlist.Add(item.Copy());
                        }
                    }
                    return retlist;
                }
            }

            // 从系统配置文件中获取对应列
            return GetSystemItemsDefs(type);
        }

        //判断是否包含用户设置的指定页签样式
        public bool IsContainsUserDefinedBoardScheme(board_type type)
        {
            // Checks the user dictionary only, under the key exactly as given, with no board-type
            // mapping.
            return _userSchemeDictionary.ContainsKey(type);
        }

        /// <summary>
        /// 判断是否需要替换行情页签的Header
        /// </summary>
        /// <param name="boardType"></param>
        /// <returns></returns>
        public bool IsNeedReplaceHeader(board_type boardType)
        {
            // Membership in _needReplaceHeaderSet decides whether ReplacePercentageHeaders
            // rewrites rise columns.
            return _needReplaceHeaderSet.Contains(boardType);
        }

        /// <summary>
        /// 替换行情页签的Header
        /// </summary>
        public List<RelatedQuotationDefinition> ReplacePercentageHeaders(List<RelatedQuotationDefinition> list, board_type boardType)
        {
            // Boards outside the set get the same list back untouched.
            if (!IsNeedReplaceHeader(boardType))
            {
                return list;
            }

            // Rewrites the rise columns in place to the fields for RiseType.ShowRiseType. The list
            // returned is the caller's own list, not a copy.
            ApplyRiseFallModeMappings(list, RiseType.ShowRiseType);
            return list;
        }

        /// <summary>
        /// 插入行情列数据
        /// </summary>
        public void InsertData(board_type type, List<RelatedQuotationDefinition> columnArray)
        {
            // Copies are collected before the null check, but a null columnArray returns before
            // anything is stored or saved.
            List<RelatedQuotationDefinition> temList = new List<RelatedQuotationDefinition>();

            // A null input leaves the user scheme unchanged and schedules no save.
            if (columnArray == null)
            {
                return;
            }

            // Null entries are dropped, and each kept entry is copied so that later edits by the
            // caller do not change the stored scheme.
            foreach (var item in columnArray)
            {
                if (item != null)
                {
                    temList.Add(item.Copy());
                }
            }

            // 当页签类型为“全部类型”时，只能还原到列表中属性列表的默认值，并不会从系统配置文件中获取指定的列属性列表
            if (type != board_type.all_type)
            {
                // 部分card的boardType需要转换为实际的类型
                board_type boardType = GetEditHeaderBoardType(type);
                // Replaces the whole user list for the mapped board. Example: InsertData for
                // index_futures stores under futures_stock_type.
                _userSchemeDictionary[boardType] = temList;
                // Schedules the debounced save, which also writes any pending frozen-count
                // changes.
                SaveScheme();
            }
        }

        /// <summary>
        /// 从系统配置中获取 行情列定义
        /// </summary>
        public List<RelatedQuotationDefinition> GetSystemItemsDefs(board_type type)
        {
            // An unknown board type leaves list null, and the method then returns an empty list,
            // never null.
            List<RelatedQuotationDefinition>? list = null;
            // TryGetValue leaves list null when the board type has no system entry.
            _systemSchemeDictionary.TryGetValue(type, out list);

            // New list so that callers never hold the dictionary's own list.
            List<RelatedQuotationDefinition> retlist = new List<RelatedQuotationDefinition>();
            if (list != null)
            {
                foreach (RelatedQuotationDefinition item in list)
                {
                    // 将追风详情的表头用户自选行情不支持展示，直接过滤清理掉
                    if (item.id != StockClassificationMarkerFieldId)
                    {
                        // 不能直接使用同一个引用传出去
                        RelatedQuotationDefinition qDef = item.Copy();
                        qDef.width = Convert.ToInt32(qDef.width); ;
                        retlist.Add(qDef);
                    }
                }
            }

            // Contains copies of the system columns for this board, without the marker field.
            return retlist;
        }

        /// <summary>
        /// 加载HSL2相关业务开关
        /// </summary>
        public async Task LoadHSL2OperationAsync()
        {
            try
            {
                // Reads the user's Level2 permission before asking the operation service for the
                // HSL2DDE switch.
                var isLevel2 = CurrentUser.UserPermission.IsLevel2;
                var conf = await OperationManager.Getinstance().GetOperationConfig(FutureOperationType.HSL2DDE);
                // The switch counts as on only when a config is returned and IsAvailable equals 1.
                var isAvailable = conf != null && conf.IsAvailable == 1;

                // DDE fields become unsupported only for users without Level2 while the switch is
                // on.
                if (!isLevel2 && isAvailable)
                {
                    // 非Level2行情且开关可用
                    lock (_unSupportFieldObjLock)
                    {
                        // Checking for the first DDE id keeps repeated calls from adding the three
                        // ids twice.
                        if (!UnSupportFieldIds.Contains(QuoteFields.DDE.FieldID))
                        {
                            UnSupportFieldIds.Add(QuoteFields.DDE.FieldID);
                            UnSupportFieldIds.Add(QuoteFields.DDE_MONEY.FieldID);
                            UnSupportFieldIds.Add(QuoteFields.BLOCK_DDE.FieldID);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures from the permission or switch lookup are logged only, so
                // UnSupportFieldIds keeps its current contents.
                LogHelper.Quote.LogError($"GridHeaderSchemeManager.LoadHSL2OperationAsync error: {e}");
            }
        }

        /// <summary>
        /// 获取行情不支持的ID
        /// </summary>
        public static List<uint> GetUnSupportIds()
        {
            // Returns the shared list itself, so callers see DDE ids added later by
            // LoadHSL2OperationAsync.
            lock (_unSupportFieldObjLock)
            {
                return UnSupportFieldIds;
            }
        }

        /// <summary>
        /// 尝试获取行情页签的冻结行数
        /// </summary>
        public bool TryGetBoardFrozonCount(board_type boardType, bool isUser, out int count)
        {
            // With isUser true, a user count wins. Otherwise the system count is used, and 3 is
            // the fallback. Example: no user entry and a system count of 2 gives 2 and true. No
            // entry in either gives 3 and false.
            if (isUser)
            {
                if (_userBoardPinnedCountDic.TryGetValue(boardType, out count))
                {
                    return true;
                }
            }

            if (_systemBoardPinnedCountDic.TryGetValue(boardType, out count))
            {
                return true;
            }

            // 特殊处理：默认冻结前3行
            count = 3;
            return false;
        }

        /// <summary>
        /// Changes memory only. The value reaches disk and the cloud at the next SaveScheme.
        /// </summary>
        public void UpdateUserFrozonCount(board_type boardType, int count)
        {
            _userBoardPinnedCountDic[boardType] = count;
        }

        public void ResetUserBoardTypeDefinition(board_type boardType)
        {
            // Removes both user entries so that later reads fall back to system data. The removal
            // is not saved until SaveScheme runs.
            _userSchemeDictionary.Remove(boardType);
            _userBoardPinnedCountDic.Remove(boardType);
        }

        /// <summary>
        /// Order matters: the cloud string must be fetched before LoadUserConfig uses it, and the
        /// system layer is loaded first. An exception from the cloud query is not caught here, so
        /// it ends the call before any XML is loaded.
        /// </summary>
        public async Task InitConfigAsync()
        {
            await RequestCloudHeaderDataAsync();
            var systemXml = GetSystemConfigDocument(); // 优先拿系统的
            // Without a system template, neither layer is reloaded, and the user dictionaries keep
            // whatever they held before.
            if (systemXml != null)
            {
                _systemSchemeDictionary.Clear();
                _systemBoardPinnedCountDic.Clear();
                LoadSystemConfig(systemXml);

                // An empty cloud string makes LoadUserConfig read the local user file instead.
                LoadUserConfig(_cloudHeaderXmlStr); // 再拿用户的
            }

            // The ??= means repeated InitConfigAsync calls subscribe only once.
            _gridHeaderPushSubscription ??= GalvaRia.ServiceBase.Events.GalvaRiaEventBus.Shared.Subscribe<GridHeaderSchemePushedEvent>(e =>
            {
                // The handler is async void, so the event bus does not wait for the reload to
                // finish.
                HandleGridHeaderPushAsync(e.Data);
            });
        }

        /// <summary>
        /// Builds the system layer. Scheme elements whose name is not a board_type are skipped.
        /// Each item must carry name, color and format attributes, while a missing or non-numeric
        /// id or width becomes 0.
        /// </summary>
        private void LoadSystemConfig(XDocument xml)
        {
            foreach (var node in xml.Root?.Element(CommSchemeElementName)?.Elements()
                                 ?? Enumerable.Empty<XElement>())
            {
                // Enum.TryParse also accepts numeric strings, so a numeric scheme name is taken as
                // the board with that value.
                if (Enum.TryParse(typeof(board_type), node.Attribute(ListHeadConstStrings.name)?.Value, out object enumValue)) // 是合法枚举
                {
                    board_type boardType = (board_type)enumValue;
                    List<RelatedQuotationDefinition> definitions = new List<RelatedQuotationDefinition>();
                    foreach (var item in node.Elements())
                    {
                        string name = item.Attribute(ListHeadConstStrings.name).Value;
                        int id = 0;
                        FieldValueColor color = ParseFieldValueColor(item.Attribute(ListHeadConstStrings.color).Value);
                        FieldValueFormat format = ParseFieldValueFormat(item.Attribute(ListHeadConstStrings.format).Value);
                        int width = 0;
                        int.TryParse(item.Attribute(ListHeadConstStrings.ID)?.Value, out id);
                        int.TryParse(item.Attribute(ListHeadConstStrings.width)?.Value, out width);
                        RelatedQuotationDefinition def = new RelatedQuotationDefinition(name, id, color, format, width);
                        if (item.Attribute("itext") != null)
                        {
                            def.itext = item.Attribute("itext").Value;
                        }
                        if (item.Attribute("fontsize") != null)
                        {
                            def.fontsize = item.Attribute("fontsize").Value;
                        }
                        // Alignment is set only when the attribute is present. Enum.Parse needs a
                        // valid ColumnAlignment name.
                        if (item.Attribute(ListHeadConstStrings.Alignment) is { } attr)
                        {
                            def.alignment = (ColumnAlignment)Enum.Parse(typeof(ColumnAlignment), attr.Value);
                        }

                        definitions.Add(def);
                    }

                    // Add throws if the template repeats a board name.
                    _systemSchemeDictionary.Add(boardType, definitions);
                }
            }

            // The pinned-count section is optional, and without it system counts stay empty.
            var countRoot = xml.Root?.Element(PinnedCountElementName);
            if (countRoot == null)
            {
                return;
            }

            foreach (var node in countRoot.Elements())
            {
                // Items lacking a name or count attribute are skipped.
                if (node.Attribute(ListHeadConstStrings.name) != null && node.Attribute(ListHeadConstStrings.count) != null)
                {
                    // The name must parse to a board_type. A non-numeric count becomes 0, and a
                    // repeated name overwrites the earlier count.
                    board_type boardType = (board_type)Enum.Parse(typeof(board_type), node.Attribute(ListHeadConstStrings.name).Value);
                    int count = 0;
                    int.TryParse(node.Attribute(ListHeadConstStrings.count).Value, out count);

                    _systemBoardPinnedCountDic[boardType] = count;
                }
            }
        }

        /// <summary>
        /// Swaps bid/ask ids between the two naming schemes. For foreign_exchange_type, bid_price_1
        /// becomes buy_in and ask_price_1 becomes buy_out. Every other board gets the reverse, and
        /// any other id passes through unchanged.
        /// </summary>
        private int GetReplaceID(board_type type, int fieldID)
        {
            if (type == board_type.foreign_exchange_type)
            {
                if (fieldID == (int)QuoteFields.bid_price_1.FieldID) return (int)QuoteFields.buy_in.FieldID;
                if (fieldID == (int)QuoteFields.ask_price_1.FieldID) return (int)QuoteFields.buy_out.FieldID;
                return fieldID;
            }

            if (fieldID == (int)QuoteFields.buy_in.FieldID) return (int)QuoteFields.bid_price_1.FieldID;
            if (fieldID == (int)QuoteFields.buy_out.FieldID) return (int)QuoteFields.ask_price_1.FieldID;
            return fieldID;
        }

        /// <summary>
        /// Replaces name with the current display name for the volume and amount fields and returns
        /// true. Any other id leaves name untouched and returns false.
        /// </summary>
        private bool TryGetReplaceName(int fieldId, ref string name)
        {
            if (fieldId == (int)QuoteFields.TransactionVolume.FieldID)
            {
                name = QuoteFields.TransactionVolume.DisplayName;
                return true;
            }

            if (fieldId == (int)QuoteFields.transaction_amount.FieldID)
            {
                name = QuoteFields.transaction_amount.DisplayName;
                return true;
            }

            return false;
        }

        //读取一级行情列配置文件
        private void LoadUserConfig(string xmlString = null)
        {
            // Clears both user dictionaries before parsing, so a parse failure or an empty
            // document leaves no user overrides and reads fall back to system data.
            _userSchemeDictionary.Clear();
            _userBoardPinnedCountDic.Clear();

            XDocument? xml;
            if (!string.IsNullOrEmpty(xmlString))
            {
                try
                {
                    // A non-empty string, normally the cloud copy, is parsed directly, and the
                    // local file and cached document are not read.
                    xml = XmlFileHelper.ParseDocument(xmlString);
                }
                catch (Exception e)
                {
                    LogHelper.Quote.LogError($"Failed to load XML from string: {e}");
                    return;
                }
            }
            else
            {
                // Without a string, the cached or on-disk user document is used, and it is created
                // with defaults if missing.
                xml = GetUserConfigDocument();
            }

            // A null document or a missing root leaves the user layer empty.
            if (xml?.Root == null)
            {
                return;
            }

            var commSchemeNode = xml.Root.Element(CommSchemeElementName);
            if (commSchemeNode != null)
            {
                foreach (var node in commSchemeNode.Elements())
                {
                    try
                    {
                        // An unknown board name throws and lands in the catch below, which skips
                        // only that board.
                        board_type boardType = (board_type)Enum.Parse(typeof(board_type), node.Attribute(ListHeadConstStrings.name).Value);
                        // 将原来的类型替换为实际的类型：目前只有Card会有如下的boardType
                        boardType = GetEditHeaderBoardType(boardType);

                        // 在板块类型的有效范围内，是否对指定的字段进行重新命名
                        bool isRename = _renameVolumeHashSet.Contains(boardType);
                        List<RelatedQuotationDefinition> definitions = new List<RelatedQuotationDefinition>();
                        foreach (var item in node.Elements())
                        {
                            string name = item.Attribute(ListHeadConstStrings.name).Value;
                            int id = 0;
                            // color/format 属性：兼容老行情表头配置文件里可能存在的非法枚举字符串
                            // （历史 UGC 配置用过 "rise_fall_by_pre_settlement"、"date"、"time" 等不在 enum 中的值），
                            // 直接 Enum.Parse 会因 ArgumentException 中止整次加载 → 用户表头丢失。
                            // 改走 TryParse + 日志降级：解析失败时使用默认值，后续由 FormatHelper switch default 兜底。
                            FieldValueColor color = ParseFieldValueColor(item.Attribute(ListHeadConstStrings.color).Value);
                            FieldValueFormat format = ParseFieldValueFormat(item.Attribute(ListHeadConstStrings.format).Value);
                            int width = 0;
                            int.TryParse(item.Attribute(ListHeadConstStrings.ID)?.Value, out id);
                            int.TryParse(item.Attribute(ListHeadConstStrings.width)?.Value, out width);
                            // The id is swapped before renaming, so TryGetReplaceName sees the
                            // final id.
                            id = GetReplaceID(boardType, id);
                            if (isRename)
                            {
                                // For boards in _renameVolumeHashSet, stored names of the volume
                                // and amount fields are replaced by current display names. The
                                // boolean result is not needed.
                                TryGetReplaceName(id, ref name);
                            }

                            RelatedQuotationDefinition tempDef = new RelatedQuotationDefinition(name, id, color, format, width);
                            if (item.Attribute("itext") != null)
                            {
                                tempDef.itext = item.Attribute("itext").Value;
                            }

                            if (item.Attribute(ListHeadConstStrings.Alignment) is { } attr)
                            {
                                // An invalid alignment name throws, and the catch drops the whole
                                // board's scheme.
                                tempDef.alignment = (ColumnAlignment)Enum.Parse(typeof(ColumnAlignment), attr.Value);
                            }

                            definitions.Add(tempDef);
                        }

                        // The indexer lets a later scheme for the same mapped board overwrite an
                        // earlier one.
                        _userSchemeDictionary[boardType] = definitions;
                    }
                    catch (Exception e)
                    {
                        // Logs and moves on to the next scheme element.
                        LogHelper.Quote.LogError(e.ToString());
                    }
                }
            }

            // Pinned counts are optional and are read after the schemes.
            var pinnedCountNode = xml.Root.Element(PinnedCountElementName);
            if (pinnedCountNode == null)
            {
                return;
            }

            foreach (var node in pinnedCountNode.Elements())
            {
                if (node.Attribute(ListHeadConstStrings.name) != null && node.Attribute(ListHeadConstStrings.count) != null)
                {
                    // Pinned-count names are not mapped through GetEditHeaderBoardType. This parse
                    // is outside any try, so an unknown name throws out of LoadUserConfig with the
                    // schemes already loaded.
                    board_type boardType = (board_type)Enum.Parse(typeof(board_type), node.Attribute(ListHeadConstStrings.name).Value);
                    int count = 0;
                    int.TryParse(node.Attribute(ListHeadConstStrings.count).Value, out count);

                    _userBoardPinnedCountDic[boardType] = count;
                }
            }
        }

        /// <summary>
        /// 解析行情字段颜色类型，对 enum 中不存在的旧值做向后兼容。
        /// 非法值记录日志并返回 FieldValueColor.plain 作为降级默认。
        /// </summary>
        private static FieldValueColor ParseFieldValueColor(string rawColor)
        {
            // Maps the legacy value, compared without case, to rise_fall_by_preclose before the
            // normal parse.
            if (string.Equals(rawColor, "rise_fall_by_pre_settlement", StringComparison.OrdinalIgnoreCase))
            {
                // 旧值：历史配置里用于"以昨结算价计算"的涨跌染色，等价于新 enum 的 rise_fall_by_preclose
                return FieldValueColor.rise_fall_by_preclose;
            }

            // Enum.TryParse is case-sensitive here and also accepts numeric strings. Null or empty
            // input fails and falls through to plain.
            if (Enum.TryParse<FieldValueColor>(rawColor, out var parsed))
            {
                return parsed;
            }

            LogHelper.Quote.LogError($"[GridHeaderSchemeManager] Unknown field color '{rawColor}', fallback to plain.");
            return FieldValueColor.plain;
        }

        /// <summary>
        /// 解析行情字段格式类型，对 enum 中不存在的旧值做向后兼容。
        /// </summary>
        private static FieldValueFormat ParseFieldValueFormat(string rawFormat)
        {
            // Unknown, empty or null format strings are logged and become text.
            if (Enum.TryParse<FieldValueFormat>(rawFormat, out var parsed))
            {
                return parsed;
            }

            LogHelper.Quote.LogError($"[GridHeaderSchemeManager] Unknown field format '{rawFormat}', fallback to text.");
            return FieldValueFormat.text;
        }

        /// <summary>
        /// Returns the cached user document, or builds the default one, tries to write it to
        /// UserConfigPath and keeps it in memory even if the write fails.
        /// </summary>
        private XDocument CreateConfigDocument()
        {
            if (_userSchemeNotesXml == null)
            {
                _userSchemeNotesXml = CreateDefaultConfigDocument();
                try
                {
                    XmlFileHelper.SaveDocument(
                        UserConfigPath,
                        _userSchemeNotesXml,
                        ensureDirectory: true);
                }
                catch (Exception e)
                {
                    LogHelper.Quote.LogError(e.ToString());
                }

                return _userSchemeNotesXml;
            }
            else
            {
                return _userSchemeNotesXml;
            }
        }

        /// <summary>
        /// Loads the user file or creates it with the default layout through XmlFileHelper, then
        /// caches the result.
        /// </summary>
        private XDocument GetUserConfigDocument()
        {
            if (_userSchemeNotesXml == null)
            {
                try
                {
                    _userSchemeNotesXml = XmlFileHelper.LoadOrCreateDocument(
                        UserConfigPath,
                        CreateDefaultConfigDocument,
                        ensureDirectory: true);
                }
                catch (Exception e)
                {
                    LogHelper.Quote.LogError(e.ToString());
                    _userSchemeNotesXml = null;
                    // On a load failure the default document replaces the user file on disk, which
                    // drops any content the file had.
                    return CreateConfigDocument();
                }
            }

            return _userSchemeNotesXml;
        }

        //读取系统行情列配置文件
        private XDocument GetSystemConfigDocument()
        {
            // Loaded once. While the template is missing or fails to load, the cache stays null
            // and InitConfigAsync skips both layers.
            if (_systemSchemeNotesXml == null)
            {
                var brandPath = AppPaths.GetGridTemplatePath();
                if (File.Exists(brandPath))
                {
                    try
                    {
                        _systemSchemeNotesXml = XmlFileHelper.LoadDocument(brandPath);
                    }
                    catch (Exception e)
                    {
                        LogHelper.Quote.LogError(e.ToString());
                    }
                }
            }

            return _systemSchemeNotesXml;
        }

        /// <summary>
        /// Default layout: a root with empty comm_scheme and scheme_pinned_count elements, which is
        /// what BuildConfigurationXml and the loaders look for.
        /// </summary>
        private static XDocument CreateDefaultConfigDocument()
            => new XDocument(
                new XElement("privotec",
                    new XElement(CommSchemeElementName),
                    new XElement(PinnedCountElementName)));

        /// <summary>
        /// 应用涨跌模式映射：根据涨跌模式切换涨跌总额和涨跌幅字段（原 GridHeaderEditManager 合并）
        /// </summary>
        private static void ApplyRiseFallModeMappings(List<RelatedQuotationDefinition> list, RiseFallModeType mode)
        {
            // Rewrites id and name in place on each list item whose id is a rise-amount or
            // rise-percentage variant, using the field chosen for the mode. Example: with byOpen,
            // an item with rise_amount's id becomes rise_amount_byOpen and takes its display name.
            var targetRiseAmountField = GetRiseAmountFieldForMode(mode);
            var targetRisePercentageField = GetRisePercentageFieldForMode(mode);

            for (var i = 0; i < list.Count; i++)
            {
                var fieldId = (uint)list[i].id;
                QuoteField? targetMapping = null;

                if (RiseAmountFields.Any(field => field.FieldID == fieldId))
                {
                    targetMapping = targetRiseAmountField;
                }
                else if (RisePercentageFields.Any(field => field.FieldID == fieldId))
                {
                    targetMapping = targetRisePercentageField;
                }

                // Items that are not rise fields, or already hold the target field, are left
                // alone.
                if (targetMapping == null || targetMapping.FieldID == fieldId)
                {
                    continue;
                }

                list[i].id = (int)targetMapping.FieldID;
                list[i].name = targetMapping.DisplayName;
            }
        }

        /// <summary>
        /// byRiseType and byOpen have their own fields, and every other mode uses the pre-close
        /// variant.
        /// </summary>
        private static QuoteField GetRiseAmountFieldForMode(RiseFallModeType mode)
        {
            return mode switch
            {
                RiseFallModeType.byRiseType => QuoteFields.futures_rise_amount,
                RiseFallModeType.byOpen => QuoteFields.rise_amount_byOpen,
                _ => QuoteFields.rise_amount_byPreClose
            };
        }

        /// <summary>
        /// Same mode rule as GetRiseAmountFieldForMode, applied to the percentage fields.
        /// </summary>
        private static QuoteField GetRisePercentageFieldForMode(RiseFallModeType mode)
        {
            return mode switch
            {
                RiseFallModeType.byRiseType => QuoteFields.futures_rise_percentage,
                RiseFallModeType.byOpen => QuoteFields.rise_percentage_byOpen,
                _ => QuoteFields.rise_percentage_byPreClose
            };
        }

        /// <summary>
        /// 上传到UGC服务器
        /// </summary>
        private async Task UploadToUGCServerAsync(string xmlString)
        {
            // 使用UGC的版本控制，event_type转换后约定成为bizType（业务类型），module（模块），本地缓存一份（key，version）
            var localVersion = UgcVersionConfigManager.Instance.GetVersion(
                UgcBizTypes.SecurityGridHeaderSettingBizType,
                UgcBizTypes.SecurityGridHeaderDataModule
            );

            // The payload is keyed by the module name and holds the raw XML string.
            var ugcSetting = new Dictionary<string, string>
            {
                [UgcBizTypes.SecurityGridHeaderDataModule] = xmlString
            };

            // Sends the stored local version with the update.
            var rsp = await UgcWebHelper.ModifyAsync( // 直接调用修改指定的ugc的数据情况
                UgcBizTypes.SecurityGridHeaderSettingBizType, // 表头数据设置表头数据业务类型
                UgcBizTypes.SecurityGridHeaderDataModule, // 保存的业务模块数据
                localVersion, // 对齐到本地UGC缓存配置文件中的版本
                ugcSetting
            );

            // After an error the stored version becomes local + 1, for example 4 becomes 5. After
            // success it becomes rsp.Data. The push handler and RequestCloudHeaderDataAsync
            // compare incoming versions against this stored value.
            if (rsp.IsError)
            {
                // 失败时本地版本向前推进一位
                UgcVersionConfigManager.Instance.SetVersion(
                    UgcBizTypes.SecurityGridHeaderSettingBizType,
                    UgcBizTypes.SecurityGridHeaderDataModule,
                    localVersion + 1
                );
            }
            else
            {
                // 成功时使用服务器返回的版本号
                UgcVersionConfigManager.Instance.SetVersion(
                    UgcBizTypes.SecurityGridHeaderSettingBizType,
                    UgcBizTypes.SecurityGridHeaderDataModule,
                    rsp.Data
                );
            }
        }

        /// <summary>
        /// Handle for the push subscription created in InitConfigAsync and released by Dispose.
        /// </summary>
        private IDisposable? _gridHeaderPushSubscription;

        /// <summary>
        /// Reloads the user layer when a push lists the grid-header module with a version newer
        /// than the stored one. Exceptions are caught here because callers of an async void method
        /// cannot observe them.
        /// </summary>
        private async void HandleGridHeaderPushAsync(string? pushDataStr)
        {
            try
            {
                // The push payload is a JSON array of module entries, and a null parse ends the
                // handler.
                var rootNode = JsonHelper.ParseArray(pushDataStr);
                if (rootNode == null)
                {
                    return;
                }

                foreach (var node in rootNode) // 遍历模块数据，收到模块更新后再请求这个模块的数据
                {
                    if (node == null)
                    {
                        continue;
                    }

                    var module = node["module"]?.ToString();
                    var ver = node["ver"]?.ToString();
                    // Only the first entry for the grid-header module is acted on, because every
                    // path inside this branch returns.
                    if (module == UgcBizTypes.SecurityGridHeaderDataModule)
                    {
                        // A non-numeric version, or one not above the stored one, ends the
                        // handler. Example: with a stored version of 7, ver "7" is ignored and ver
                        // "8" triggers a fetch.
                        if (!int.TryParse(ver, out var newVersion) ||
                            UgcVersionConfigManager.Instance.GetVersion(UgcBizTypes.SecurityGridHeaderSettingBizType, UgcBizTypes.SecurityGridHeaderDataModule) >= newVersion)
                        {
                            return;
                        }

                        await RequestCloudHeaderDataAsync();
                        // If the fetch did not replace _cloudHeaderXmlStr, the previous cloud
                        // string, or the local file when it is empty, is loaded again.
                        LoadUserConfig(_cloudHeaderXmlStr);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Logs any failure in parsing the push or reloading the user layer.
                GalvaRia.Logging.APMException.AddTradeExceptionAndLocal(e, nameof(GridHeaderSchemeManager) + "." + nameof(HandleGridHeaderPushAsync));
            }
        }

        /// <summary>
        /// Last downloaded cloud XML. It is empty until a newer cloud version is fetched and is
        /// never cleared afterwards.
        /// </summary>
        private string _cloudHeaderXmlStr = string.Empty;

        private async Task RequestCloudHeaderDataAsync()
        {
            var rsp = await UgcWebHelper.QueryAsync(
                UgcBizTypes.SecurityGridHeaderSettingBizType,
                new List<string> { UgcBizTypes.SecurityGridHeaderDataModule }
            );
            // An error or an empty result keeps the previous string.
            if (rsp.IsError || rsp.Data.Any() != true)
            {
                return;
            }

            var item = rsp.Data.Find(r => r.Module == UgcBizTypes.SecurityGridHeaderDataModule);
            if (item == null)
            {
                return;
            }

            // 判断版本是否更新了，没有更新不用获取数据
            var localVersion = UgcVersionConfigManager.Instance.GetVersion(
                UgcBizTypes.SecurityGridHeaderSettingBizType,
                UgcBizTypes.SecurityGridHeaderDataModule
            );
            // Only a server version above the stored one replaces the cached XML.
            if (item.Version > localVersion)
            {
                // Takes the value field of the first element of the JSON array. If any step yields
                // null, the cache is unchanged.
                var jsonValueStr = JsonHelper.ParseArray(item.JsonString)?[0]?["value"];
                if (jsonValueStr != null)
                {
                    _cloudHeaderXmlStr = jsonValueStr.ToString();
                }
            }
        }

        /// <summary>
        /// Releases the push subscription and the shared debouncer.
        /// </summary>
        public void Dispose()
        {
            _gridHeaderPushSubscription?.Dispose();
            _gridHeaderPushSubscription = null;
            _debouncer?.Dispose();
        }

        /// <summary>
        /// Static debouncer shared by every SaveScheme call. The key groups those calls together.
        /// </summary>
        private static readonly Threading.Debouncer _debouncer = new Threading.Debouncer();

        /// <summary>
        /// 判断是否为涨跌金额字段
        /// </summary>
        public bool GetRiseQuoteField(uint fieldId, ref QuoteField quoteField)
        {
            // Any rise-amount variant gives the resolver's default amount field, and any
            // rise-percentage variant gives its default percentage field. Other ids return false
            // and leave quoteField as it was.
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
        /// 获取涨跌总额默认字段
        /// </summary>
        public uint GetDefaultRiseQuoteField(uint fieldId)
        {
            // Fixed defaults. Any amount variant, for example rise_amount_byOpen, gives
            // futures_rise_amount's id, and any percentage variant gives rise_percentage's id.
            // Other ids are returned unchanged.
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
}
