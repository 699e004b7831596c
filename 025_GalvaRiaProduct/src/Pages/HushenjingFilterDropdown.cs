/*
 * Shows a small trigger button that opens a popup for picking one item of a filter, or clearing
 * it, and reports the choice through a callback. Each open recomputes the surface size from the
 * hosting page or window and shows a loading notice. It then loads the items asynchronously and
 * builds a letter-grouped tag list with a jump bar. A revision counter is bumped on every open,
 * close and sub-item request, so async results from a superseded request are dropped. When a
 * sub-item loader is supplied, clicking a tag first loads its children into a right-hand column
 * instead of committing at once.
 */
using GalvaRia.Logging;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.VisualTree;
using Avalonia.Media;

namespace GalvaRia.Product.Pages;

sealed class HushenjingFilterDropdown : FxGrid
{
    private const double SurfaceWidth = 560;
    private const double SurfaceMaxHeight = 640;
    private const double SurfacePadding = 12;
    /// <summary>
    /// Vertical space kept for the header strip when the list's maximum height is derived from the
    /// surface height.
    /// </summary>
    private const double HeaderReserve = 40;
    private readonly HushenjingFilter _filter;
    private readonly Func<HushenjingFilter,Task<IReadOnlyList<HushenjingFilterItem>>> _loadItems;
    private readonly Func<HushenjingFilterItem,Task<IReadOnlyList<HushenjingFilterItem>>>? _loadSubItems;
    private readonly Action<HushenjingFilter,HushenjingFilterItem?> _onSelected;
    private readonly FxButton _trigger;
    private readonly FxTextBlock _triggerText;
    private readonly FxBorder _surface = new();
    private readonly FxPopup _popup;
    private FxContentControl? _subHost;
    /// <summary>
    /// Width cap for the surface, refreshed on each open as the available width minus 24. Both the
    /// 560 default width and the 760 widened width are clamped to it.
    /// </summary>
    private double _availableSurfaceWidth = SurfaceWidth;
    /// <summary>
    /// Matches the default derivation: 640 maximum height minus 24 (12 padding top and bottom)
    /// minus the 40 header reserve gives 576. It is recomputed on every open before the content is
    /// built.
    /// </summary>
    private double _contentMaxHeight = 640 - 24 - HeaderReserve;
    /// <summary>
    /// Shared token for every async load. A result is applied only while its captured value still
    /// equals this field.
    /// </summary>
    private int _openRevision;
    /// <summary>
    /// Drives the trigger text, the trigger colours and which tags are drawn as selected.
    /// </summary>
    private HushenjingFilterItem? _selected;

    internal HushenjingFilterDropdown(HushenjingFilter filter,Func<HushenjingFilter,Task<IReadOnlyList<HushenjingFilterItem>>> loadItems,
        HushenjingFilterItem? selected,Func<HushenjingFilterItem,Task<IReadOnlyList<HushenjingFilterItem>>>? loadSubItems,
        Action<HushenjingFilter,HushenjingFilterItem?> onSelected)
    {
        _filter=filter;_loadItems=loadItems;_loadSubItems=loadSubItems;_onSelected=onSelected;_selected=selected;
        _triggerText=new FxTextBlock{Text=TriggerText(),VerticalAlignment=VerticalAlignment.Center};
        _triggerText.SetFontSizeKey(FontKeys.Smaller);
        _trigger=new FxButton{Variant=GalvaRiaButtonVariant.Default,Size=GalvaRiaControlSize.Small,
            TrailingIconKey=IconKeys.FillCaretDown,IconFillColorKey="Brush.IconSecondary",Content=_triggerText,
            VerticalAlignment=VerticalAlignment.Center,Height=24,MinHeight=24,Padding=new Thickness(8,0)};
        _trigger.SetFontSizeKey(FontKeys.Smaller);
        _trigger.SetBorderBrushKey("Brush.Border12");
        ApplyTriggerAppearance(false);
        _surface.SetBackgroundKey("Brush.SurfaceTertiary");
        _surface.SetBorderBrushKey("Brush.Border12");
        _surface.BorderThickness=new Thickness(1);_surface.CornerRadius=new CornerRadius(6);
        _surface.Padding=new Thickness(SurfacePadding);_surface.Width=SurfaceWidth;
        _surface.SetShadowMetrics("ShadowSmColor",ComponentMetricKeys.ShadowSmOffsetY,ComponentMetricKeys.ShadowSmBlur,0,0);
        // Light dismiss closes the popup on an outside click. The trigger is passed through the
        // overlay so that clicking it while open reaches its toggle handler.
        _popup=new FxPopup{Child=_surface,PlacementTarget=_trigger,Placement=PlacementMode.BottomEdgeAlignedLeft,
            IsLightDismissEnabled=true,ShouldUseOverlayLayer=true,OverlayInputPassThroughElement=_trigger,
            VerticalOffset=4};
        // Must be focusable so OnOpened can focus the surface and Escape presses reach it.
        _surface.Focusable=true;
        // Tunnel routing lets the surface see Escape before descendant buttons handle it. Marking
        // the event handled stops it from travelling further.
        _surface.AddHandler(InputElement.KeyDownEvent,(_,e)=>
        {
            if(e.Key!=Key.Escape)return;
            _popup.IsOpen=false;e.Handled=true;
        },RoutingStrategies.Tunnel);
        _popup.Opened+=OnOpened;
        _popup.Closed+=(_,_)=>
        {
            // Bumping the revision makes pending loads from this session discard their results.
            // Clearing _subHost makes ShowSubHost a no-op until BuildContent creates a new column.
            _openRevision++;_subHost=null;_surface.Width=Math.Min(SurfaceWidth,_availableSurfaceWidth);
            _trigger.TrailingIconKey=IconKeys.FillCaretDown;
            ApplyTriggerAppearance(false);
            // Returns keyboard focus to the trigger after any close, including Escape or light
            // dismiss.
            _trigger.Focus();
        };
        _trigger.Click+=(_,_)=>_popup.IsOpen=!_popup.IsOpen;
        Children.Add(_trigger);
        Children.Add(_popup);
    }

    internal FxPopup Popup=>_popup;
    internal string FilterId=>_filter.Id;

    /// <summary>只同步当前选择与触发器标记，不关闭弹出层，面板里的选中态由 Open 每次重建自行提供。</summary>
    internal void SetSelected(HushenjingFilterItem? item)
    {
        // Items are compared by Name with ordinal rules, so an item with the same name, or null
        // against null, leaves the stored object unchanged. The trigger appearance keeps the
        // current open state.
        if(string.Equals(_selected?.Name,item?.Name,StringComparison.Ordinal))return;
        _selected=item;_triggerText.Text=TriggerText();ApplyTriggerAppearance(_popup.IsOpen);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Closing here also runs the Closed handler, which invalidates any pending load.
        _popup.IsOpen=false;
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Falls back to the filter title when nothing is selected.
    /// </summary>
    private string TriggerText()=>_selected?.Name??_filter.Title;

    private async void OnOpened(object? sender,EventArgs e)
    {
        // 每次打开都取新令牌，只有当前令牌的异步结果才回填面板
        int revision=++_openRevision;
        try
        {
            var topLevel=TopLevel.GetTopLevel(_trigger);
            // 可用宽度优先取所在行情页的宽度，取不到时退回窗口宽度
            var pane=this.FindAncestorOfType<MarketWorkspacePage>();
            // The page width is preferred, then the window client width, then 560. Example: a page
            // 500 wide gives an available width of 476 and a surface width of min(560,476) = 476.
            double availableWidth=pane is not null?pane.Bounds.Width:topLevel?.ClientSize.Width??SurfaceWidth;
            double availableHeight=topLevel is null?600:topLevel.ClientSize.Height;
            _availableSurfaceWidth=Math.Max(1,availableWidth-24);
            _surface.Width=Math.Min(SurfaceWidth,_availableSurfaceWidth);
            _subHost=null;
            // Example: a window 500 high gives MaxHeight min(640,476) = 476, and the content
            // height becomes 476-24-40 = 412. Max(1, …) keeps both values positive in very small
            // windows.
            _surface.MaxHeight=Math.Max(1,Math.Min(SurfaceMaxHeight,availableHeight-24));
            _contentMaxHeight=Math.Max(1,_surface.MaxHeight-24-HeaderReserve);
            _trigger.TrailingIconKey=IconKeys.FillCaretUp;ApplyTriggerAppearance(true);
            // Focusing the surface lets Escape close the popup even while items are still loading.
            _surface.Child=Notice("正在读取…");_surface.Focus();
            var items=await _loadItems(_filter);
            // A close or reopen during the await changes IsOpen or the revision, so this stale
            // result must not overwrite newer content.
            if(!_popup.IsOpen||revision!=_openRevision)return;
            _surface.Child=items.Count==0?Notice("暂无可选项"):BuildContent(items);
        }catch(Exception x)
        {
            LogHelper.Quote.LogError($"[HushenjingFilterBar] {_filter.Title}目录读取失败: {x}");
            // InvalidOperationException messages are shown as they are; any other failure shows a
            // generic retry notice. Both cases are logged.
            if(_popup.IsOpen&&revision==_openRevision)_surface.Child=Notice(x is InvalidOperationException?x.Message:"加载失败，请重新打开");
        }
    }

    /// <summary>
    /// With a sub-item loader, any non-null item goes through the child lookup first. Clearing
    /// (null) or having no loader commits immediately.
    /// </summary>
    private void Choose(HushenjingFilterItem? item)
    {
        if(item is not null&&_loadSubItems is not null)
        {
            _ = ShowSubItemsAsync(item);
            return;
        }
        ApplySelection(item);
    }

    /// <summary>选择提交:更新触发器文本、关闭弹出层、发出选择通知。</summary>
    private void ApplySelection(HushenjingFilterItem? item)
    {
        // State and trigger text are updated before closing. The Closed handler then bumps the
        // revision and resets width, and only after that is the callback invoked.
        _selected=item;_triggerText.Text=TriggerText();ApplyTriggerAppearance(false);
        _popup.IsOpen=false;_onSelected(_filter,item);
    }

    /// <summary>读取并渲染细分行业面板；读取失败或没有细分行业时直接选中父级。</summary>
    private async Task ShowSubItemsAsync(HushenjingFilterItem parent)
    {
        // Taking a new revision makes a second tag click during loading supersede the first. The
        // loading notice appears only if the sub-host column already exists.
        var revision=++_openRevision;ShowSubHost(Notice("正在读取细分行业…"));
        IReadOnlyList<HushenjingFilterItem> children;
        try
        {
            children=await _loadSubItems!(parent);
        }catch(Exception x)
        {
            LogHelper.Quote.LogError($"[HushenjingFilterBar] {_filter.Title}细分行业读取失败: {x}");
            // A failed child lookup falls back to committing the parent, but only for the
            // still-current request.
            if(_popup.IsOpen&&revision==_openRevision)ApplySelection(parent);
            return;
        }
        if(!_popup.IsOpen||revision!=_openRevision)return;
        // A parent without children is committed directly.
        if(children.Count==0){ApplySelection(parent);return;}
        ShowSubHost(BuildSubItems(parent,children));
    }

    /// <summary>
    /// The parent is listed first so it can still be picked as a whole, followed by the children in
    /// loader order. These tags call ApplySelection directly, so they never trigger another child
    /// lookup.
    /// </summary>
    private Control BuildSubItems(HushenjingFilterItem parent,IReadOnlyList<HushenjingFilterItem> children)
    {
        var root=new FxStackPanel{Spacing=8};
        var caption=new FxTextBlock{Text="包含细分行业"};
        caption.SetFontSizeKey(FontKeys.Smaller);
        caption.SetForegroundKey("Brush.TextTertiary");
        root.Children.Add(caption);
        var tags=new FxWrapPanel();
        void Add(string label,HushenjingFilterItem item)
        {
            var button=new FxButton{Content=label,Size=GalvaRiaControlSize.Small,Variant=GalvaRiaButtonVariant.Secondary,
                Height=24,MinHeight=24,Padding=new Thickness(8,0),
                Margin=new Thickness(0,0,8,8)};
            button.SetFontSizeKey(FontKeys.Smaller);
            bool isSelected=string.Equals(_selected?.Name,item.Name,StringComparison.Ordinal);
            ApplyButtonBackground(button,isSelected);
            button.SetForegroundKey(isSelected?"Brush.TextBrand":"Brush.TextPrimary");
            button.SetBorderBrushKey(isSelected?"Brush.BorderBrand":"Brush.Transparent");
            button.Click+=(_,_)=>ApplySelection(item);
            tags.Children.Add(button);
        }
        Add(parent.Name,parent);
        foreach(var child in children)Add(child.Name,child);
        root.Children.Add(tags);
        var back=new FxButton{Content="收起",Size=GalvaRiaControlSize.Small,Variant=GalvaRiaButtonVariant.Ghost};
        // Hides the column and restores the normal width without changing the selection.
        back.Click+=(_,_)=>HideSubHost();
        root.Children.Add(back);
        return root;
    }

    private void ShowSubHost(Control content)
    {
        // _subHost is null until BuildContent runs for the current open session.
        if(_subHost is null)return;
        var border=new FxBorder{Padding=new Thickness(8),BorderThickness=new Thickness(1,0,0,0)};
        FxComponentThemeBinder.SetPreserveBackgroundBinding(border,true);
        border.Bind(Border.BackgroundProperty,new DynamicResourceExtension("Brush.SurfaceSecondary"));
        border.SetBorderBrushKey("Brush.Border12");
        border.Child=content;
        _subHost.Content=border;
        // Widens the surface to fit the fixed 320-wide column, still capped by the available
        // width.
        _subHost.IsVisible=true;_surface.Width=Math.Min(760,_availableSurfaceWidth);
    }
    private void HideSubHost()
    {
        if(_subHost is null)return;
        _subHost.Content=null;_subHost.IsVisible=false;_surface.Width=Math.Min(SurfaceWidth,_availableSurfaceWidth);
    }

    internal Control BuildContent(IReadOnlyList<HushenjingFilterItem> items)
    {
        // Items are de-duplicated by name, and the first one with a given name wins. Grouping
        // works on names only, so this map recovers the item for each tag.
        var byName=new Dictionary<string,HushenjingFilterItem>(StringComparer.Ordinal);
        foreach(var item in items)byName.TryAdd(item.Name,item);
        var groups=HushenjingNavModel.GroupByInitial(byName.Keys,HushenjingNavModel.PinyinInitial);
        var anchors=new Dictionary<string,Control>(StringComparer.Ordinal);
        var sections=new FxStackPanel{Spacing=SurfacePadding};
        foreach(var group in groups)
        {
            var label=new FxTextBlock{Text=group.Letter,Margin=new Thickness(0,0,0,4)};
            label.SetFontSizeKey(FontKeys.Smaller);
            label.SetForegroundKey("Brush.TextTertiary");
            var grid=new FxWrapPanel();
            foreach(string name in group.Items)
            {
                var item=byName[name];
                bool isSelected=string.Equals(_selected?.Name,name,StringComparison.Ordinal);
                var tag=new FxButton{Content=name,Size=GalvaRiaControlSize.Small,
                    Variant=GalvaRiaButtonVariant.Secondary,
                    Height=24,MinHeight=24,Padding=new Thickness(8,0),Margin=new Thickness(0,0,8,8)};
                tag.SetFontSizeKey(FontKeys.Smaller);
                ApplyButtonBackground(tag,isSelected);
                tag.SetForegroundKey(isSelected?"Brush.TextBrand":"Brush.TextPrimary");
                tag.SetBorderBrushKey(isSelected?"Brush.BorderBrand":"Brush.Transparent");
                // isSelected is captured when the tag is built, which holds because the panel is
                // rebuilt on every open. Without a sub loader, clicking the selected tag clears
                // the filter; with a sub loader, the item is always passed so its children load.
                tag.Click+=(_,_)=>Choose(_loadSubItems is not null||!isSelected?item:null);
                grid.Children.Add(tag);
            }
            var header=new FxStackPanel();
            header.Children.Add(label);
            header.Children.Add(grid);
            anchors[group.Letter]=header;sections.Children.Add(header);
        }
        var letterBar=new FxStackPanel{Margin=new Thickness(8,0,0,0)};
        var jumps=new Dictionary<string,FxButton>(StringComparer.Ordinal);
        // Declared before the jump handlers so they can capture it, and assigned later. The null
        // check in each handler covers clicks before that assignment.
        FxScrollViewer? listScroll=null;
        foreach(string letter in HushenjingNavModel.LetterIndex(groups))
        {
            var jump=new FxButton{Content=letter,Size=GalvaRiaControlSize.Small,Variant=GalvaRiaButtonVariant.Ghost};
            jump.Click+=(_,_)=>
            {
                if(listScroll is null)return;
                // Clamps the jump to the last scrollable position. Example: extent 1000 and
                // viewport 400 give a maximum of 600, so a section whose top is at 800 scrolls to
                // 600.
                double max=Math.Max(0,listScroll.Extent.Height-listScroll.Viewport.Height);
                listScroll.Offset=new Vector(listScroll.Offset.X,Math.Min(anchors[letter].Bounds.Top,max));
            };
            jumps[letter]=jump;letterBar.Children.Add(jump);
        }
        var clear=new FxButton{Content="不限",Size=GalvaRiaControlSize.Small,Variant=GalvaRiaButtonVariant.Ghost};
        clear.Click+=(_,_)=>Choose(null);
        var title=new FxTextBlock{Text="全部"+_filter.Title,VerticalAlignment=VerticalAlignment.Center};
        title.SetFontSizeKey(FontKeys.Normal);
        title.SetForegroundKey("Brush.TextPrimary");
        var headerStrip=new FxDockPanel();
        DockPanel.SetDock(clear,Dock.Right);headerStrip.Children.Add(clear);headerStrip.Children.Add(title);
        DockPanel.SetDock(headerStrip,Dock.Top);
        // The letter bar scrolls on its own with a hidden scroll bar, under the same height limit
        // as the list.
        var letterScroll=new FxScrollViewer{Content=letterBar,MaxHeight=_contentMaxHeight,
            VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,Background=Brushes.Transparent};
        DockPanel.SetDock(letterScroll,Dock.Right);
        listScroll=new FxScrollViewer{MaxHeight=_contentMaxHeight,Content=sections,
            VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,Background=Brushes.Transparent};
        var scroller=listScroll;
        string? active=null;
        // The active letter is the last group whose top lies at or above the offset plus a 1-pixel
        // tolerance, and the loop stops at the first group below. Example: tops 0, 120 and 300
        // with offset 150 select the second letter. When no group qualifies the first letter is
        // used, and button variants change only when the letter changes.
        void Sync()
        {
            string? current=null;
            foreach(var group in groups)
                if(anchors[group.Letter].Bounds.Top<=scroller.Offset.Y+1)current=group.Letter;else break;
            current??=groups.Count>0?groups[0].Letter:null;if(current==active)return;
            active=current;
            foreach(var(letter,button)in jumps)button.Variant=letter==active?GalvaRiaButtonVariant.Secondary:GalvaRiaButtonVariant.Ghost;
        }
        // LayoutUpdated sets the initial highlight once the sections have bounds and refreshes it
        // after size changes.
        scroller.ScrollChanged+=(_,_)=>Sync();scroller.LayoutUpdated+=(_,_)=>Sync();
        var sectionsHost=new FxDockPanel{Background=Brushes.Transparent};
        // In dock order the header docks top and the letter bar docks right, and the list, added
        // last, fills the rest.
        sectionsHost.Children.Add(headerStrip);sectionsHost.Children.Add(letterScroll);sectionsHost.Children.Add(scroller);
        // 细分行业面板放在目录右侧的独立列，默认隐藏
        _subHost=new FxContentControl{IsVisible=false,Width=320,MinWidth=320,MaxWidth=320,
            Margin=new Thickness(SurfacePadding,0,0,0)};
        // The Auto column collapses to zero width while the sub-host is hidden, so the list takes
        // the full width.
        var root=new FxGrid{ColumnDefinitions=new ColumnDefinitions("*,Auto")};
        root.Children.Add(sectionsHost);
        Grid.SetColumn(_subHost,1);
        root.Children.Add(_subHost);
        return root;
    }

    private static Control Notice(string text)
    {
        var notice=new FxTextBlock{Text=text,Margin=new Thickness(4)};
        notice.SetFontSizeKey(FontKeys.Smaller);
        notice.SetForegroundKey("Brush.TextTertiary");
        return notice;
    }

    private void ApplyTriggerAppearance(bool open)
    {
        // Selected filters use the primary text colour and unset ones the secondary. The
        // accessible name follows the trigger text.
        var textKey=_selected is not null?"Brush.TextPrimary":"Brush.TextSecondary";
        _triggerText.SetForegroundKey(textKey);AutomationProperties.SetName(_trigger,TriggerText());
        _trigger.SetForegroundKey(textKey);
        _trigger.Bind(FxButton.NormalForegroundProperty,new DynamicResourceExtension(textKey));
        _trigger.Bind(FxButton.HoverForegroundProperty,new DynamicResourceExtension(textKey));
        _trigger.IconFillColorKey=open?"Brush.IconPrimary":"Brush.IconSecondary";
        // A tinted background marks the open state, and hover and pressed colours stay the same in
        // both states.
        _trigger.Bind(FxButton.NormalBackgroundProperty,new DynamicResourceExtension(open?"Brush.SurfaceActive":"Brush.Transparent"));
        _trigger.Bind(FxButton.HoverBackgroundProperty,new DynamicResourceExtension("Brush.SurfaceHover"));
        _trigger.Bind(FxButton.PressedBackgroundProperty,new DynamicResourceExtension("Brush.SurfaceActive"));
    }
    private static void ApplyButtonBackground(FxButton button,bool selected)
    {
        // A selected tag keeps its brand tint on hover, while unselected tags switch to the active
        // surface colour.
        button.Bind(FxButton.NormalBackgroundProperty,new DynamicResourceExtension(selected?"Brush.SurfaceButtonBrand10":"Brush.SurfaceButtonBase"));
        button.Bind(FxButton.HoverBackgroundProperty,new DynamicResourceExtension(selected?"Brush.SurfaceButtonBrand10":"Brush.SurfaceActive"));
        button.Bind(FxButton.PressedBackgroundProperty,new DynamicResourceExtension("Brush.SurfaceButtonBrand10"));
    }
}
