using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 定制面板菜单上下文，提供当前面板的状态信息和操作回调，供扩展菜单贡献者使用。
    /// </summary>
    public sealed class DiyPanelMenuContext
    {
        /// <summary>面板唯一ID，用于 Payload 携带。</summary>
        public Guid PanelId { get; set; }

        /// <summary>面板标题（如 "个股详情"）。</summary>
        public string PanelTitle { get; set; } = string.Empty;

        /// <summary>是否为可配置的定制页面（如机会跟踪）。</summary>
        public bool IsCustomPage { get; set; }

        /// <summary>当前Widget功能键。</summary>
        public string WidgetKey { get; set; } = string.Empty;

        /// <summary>分组名称。</summary>
        public string GroupName { get; set; } = string.Empty;

        /// <summary>分窗有效Key。</summary>
        public string StorageKey { get; set; } = string.Empty;

        /// <summary>当前面板 Tab 数量，用于决定"移出分组"是否可用。</summary>
        public int PanelTabCount { get; set; }

        /// <summary>触发检测请求的回调委托。</summary>
        public Action RequestRefresh { get; set; } = () => { };

        /// <summary>替换当前面板Widget的回调委托。</summary>
        public Action<string, string> ReplaceCurrentWidget { get; set; } = (_, _) => { };
    }

    /// <summary>
    /// 定制面板菜单贡献者接口。
    /// 允许业务模块在 DIY 面板的右键菜单中注入自定义菜单项。
    /// 全局注册，标题同时匹配 "个股详情" 和 "品类详情" 的面板均会触发获取。
    /// </summary>
    public interface IDiyPanelMenuContributor
    {
        /// <summary>
        /// 根据面板上下文返回要追加到右键菜单中的菜单项集合。
        /// 返回 null 或空集合表示不贡献菜单项，框架将跳过此条目。
        /// </summary>
        /// <param name="context">当前面板的菜单上下文。</param>
        /// <returns>菜单项集合，每项应为 Avalonia MenuItem 或 NativeMenuItem。</returns>
        IEnumerable<object> GetPanelMenuItems(DiyPanelMenuContext context);

        /// <summary>
        /// 可选的定制页面右上角叠放控件。
        /// 默认不叠放；仅全局注册后对所有定制页面生效，由调用方显式返回控件以浮动显示于右上角，不占用表格高度。
        /// </summary>
        Avalonia.Controls.Control? GetPanelTopRightOverlay(DiyPanelMenuContext context) => null;
    }

    /// <summary>
    /// 定制面板标题叠放控件提供者。
    /// 调用方应自行判断当前 DIY 窗格类型，仅对需要的定制页面返回控件。
    /// </summary>
    public interface IDiyPanelTitleOverlayProvider
    {
        /// <summary>当前叠放控件是否需要接收鼠标交互。</summary>
        bool IsPanelTitleOverlayHitTestVisible => false;

        /// <summary>返回作为标题栏叠放控件展示的元素，不需要叠放时返回 null。</summary>
        Avalonia.Controls.Control? GetPanelTitleOverlay() => null;
    }

    /// <summary>
    /// 定制面板标题提供者。
    /// DIY Tab Header 标题通常由父窗口注入；需要由内容区决定标题的定制页面可实现此接口。
    /// </summary>
    public interface IDiyPanelTitleProvider
    {
        /// <summary>标题发生变化时触发。标题为空时，父级会回退到框架注入的本地化默认标题。</summary>
        event Action<string> TitleChanged;

        /// <summary>当前面板标题；返回空字符串时交给父级 DIY Header 回退。</summary>
        string CurrentTitle { get; }

        /// <summary>父级 DIY Header 是否已显示本次标题来源；为 false 时由定制页负责展示。</summary>
        bool IsRuntimeTitleDisplayedByHost { get => true; set { } }
    }

    /// <summary>
    /// 定制面板内容区高度调整事件参数。
    /// 父级 Layout 绑定当前内容区宽高后，定制页可通过此事件通知外层窗口跟随内容区渲染尺寸调整。
    /// </summary>
    public sealed class DiyPanelHeightAdjustmentEventArgs : EventArgs
    {
        /// <summary>
        /// The value is stored unchecked; receivers are expected to ignore NaN and non-finite
        /// heights.
        /// </summary>
        public DiyPanelHeightAdjustmentEventArgs(double desiredPanelHeight)
        {
            DesiredPanelHeight = desiredPanelHeight;
        }

        /// <summary>建议的内容区渲染高度；NaN 或非有限值时内层忽略本次请求。</summary>
        public double DesiredPanelHeight { get; }
    }

    /// <summary>
    /// 定制面板内容区高度请求事件参数。
    /// 父级将当前绑定的高度当作内容区实际渲染高度，再叠加自身的非表格区域高度，最终调整窗口外框高度。
    /// </summary>
    public sealed class DiyPanelHeightRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Likewise unvalidated; handlers must skip NaN or invalid heights rather than resize the
        /// window.
        /// </summary>
        public DiyPanelHeightRequestEventArgs(double desiredContentHeight)
        {
            DesiredContentHeight = desiredContentHeight;
        }

        /// <summary>期望的内容区渲染高度；NaN 或非法值时不调整窗口。</summary>
        public double DesiredContentHeight { get; }
    }
}
