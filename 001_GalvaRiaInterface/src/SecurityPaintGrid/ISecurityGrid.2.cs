using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 行情列表表格接口
    /// </summary>
    public interface ISecurityGrid
    {
        /// <summary>
        /// Grid 对外显示名称，供其他功能控件获取当前 Grid 信息时直接使用。
        /// </summary>
        string DisplayName { get; set; }
        /// <summary>
        /// 当前表格展示的交易品种
        /// </summary>
        List<Security> DisplayedSecurities { get; set; }
        /// <summary>
        /// 设置当前表格展示的交易品种。
        /// </summary>
        /// <param name="securities">要展示的交易品种</param>
        /// <param name="deferRealtimeSubscription">
        /// <c>true</c> 此时跳过实时订阅和右键菜单状态同步；
        /// 适用于装载已有 DisplayedSecurities 集合时：BindSubscriber 中的订阅仍会装载，
        /// VipGridLayoutCheck 中的全量刷新仍会装载，这两条流程会接棒完成订阅。
        /// </param>
        void SetDisplayedSecurities(List<Security> securities, bool deferRealtimeSubscription);
        /// <summary>
        /// 获取当前表格展示的交易品种
        /// </summary>
        List<Security> LocalSecurities { get; }
        /// <summary>
        /// 表格的板块
        /// </summary>
        Block GridBlock { get; set; }
        /// <summary>
        /// 所有的交易市场
        /// </summary>
        List<Market> LocalMarkets { get; set; }

        /// <summary>
        /// 请求已经缓存的品种，用于载入整个品种集合，用在 表格不同窗口间，需要同步显示表格位置时使用
        /// 现阶段本属性是为了版块管理页而开放如果没有用到全量数据属性可以为空
        /// </summary>
        List<Security> CachedFullSecurityList { get; set; }
        /// <summary>
        /// 当前排序字段
        /// </summary>
        QuoteField SortField { get; }

        /// <summary>
        /// 表格额外的实时请求参数
        /// </summary>
        public IRealTimeReplyData ExtraRealtimeData { get; set; }

        /// <summary>
        /// 标记支持筛选的索引
        /// </summary>
        HashSet<int> CurrentFilterTagIndexSet { get; set; }
        /// <summary>
        /// 注册功能组件
        /// </summary>
        void RegisterFunction(IPaintGridFunction value);
        /// <summary>
        /// 停止请求数据
        /// </summary>
        void PushStop();
        /// <summary>
        /// 跳转品种详情页
        /// </summary>
        void GotoQuotationPage();
        /// <summary>
        /// 请求板块全部品种
        /// </summary>
        /// <param name="block">行情板块</param>
        void RequestBlockSecurities(Block block);

        /// <summary>
        /// 设置是否为滚轮表格
        /// </summary>
        /// <param name="isChecked">菜单是否选中</param>
        public void SetScrollGridProperty(bool isChecked);

        /// <summary>
        /// 对外方式可设置表格数据源
        /// </summary>
        void OutSetLocalSecurities(List<Security> securities);

        /// <summary>
        /// 对外方式用于保序刷新顺序签名
        /// </summary>
        void OutUpdateLocalSecurityOrder(List<Security> securities);

        /// <summary>
        /// 对外方式用于增量应用数据源
        /// </summary>
        void OutApplyLocalSecurities(List<Security> securities, IReadOnlyList<Security> added, IReadOnlyList<Security> removed);
    }
}
