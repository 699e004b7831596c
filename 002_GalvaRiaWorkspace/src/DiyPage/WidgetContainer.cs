/*
 * Shows a drop target for DIY widgets: an empty background, a hint and a hidden drop highlight are
 * stacked in one Grid, and the hosted widget is inserted underneath them. Drags whose data carries
 * a widget key string light the highlight; a drop stores the key in WidgetKey and raises
 * WidgetDropRequested, but builds no content itself. The host supplies content through
 * SetWidgetContent, which hides every empty-state layer, and may swap the hint for its own control
 * with SetEmptyContent. Accessibility name and description are rewritten on each state change
 * through UpdateAutomationMetadata.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// 接收自定义页面组件拖拽的容器。空组件时显示默认提示，拖入组件后记录组件标识。
/// </summary>
public class WidgetContainer : Grid
{
    /// <summary>
    /// 组件标识拖拽数据格式键。
    /// </summary>
    public const string DragDataKey = "GalvaRia.WidgetKey";

    /// <summary>
    /// 组件标识拖拽数据格式。
    /// </summary>
    public static readonly DataFormat<string> DragDataFormat = DataFormat.CreateStringApplicationFormat(DragDataKey);

    /// <summary>当前容器托管的具体组件标识。</summary>
    public static readonly StyledProperty<string> WidgetKeyProperty =
        AvaloniaProperty.Register<WidgetContainer, string>(nameof(WidgetKey), string.Empty);

    private readonly Border _emptyBackground;
    private readonly TextBlock _emptyHint;
    private readonly Border _dropHighlight;
    /// <summary>
    /// Null until SetWidgetContent runs; this null check decides both the automation text and
    /// whether host empty content is shown.
    /// </summary>
    private Control _widgetContent;
    private Control? _emptyContent;

    static WidgetContainer()
    {
        // Any WidgetKey change refreshes the accessibility name so it carries the new key.
        WidgetKeyProperty.Changed.AddClassHandler<WidgetContainer>((container, _) => container.UpdateAutomationMetadata());
    }

    public string WidgetKey
    {
        get => GetValue(WidgetKeyProperty);
        set => SetValue(WidgetKeyProperty, value);
    }

    /// <summary>组件拖入容器后向宿主回调组件标识。</summary>
    public event EventHandler<string> WidgetDropRequested;

    /// <summary>
    /// 初始化组件容器，创建空状态视觉和拖拽接收能力。
    /// </summary>
    public WidgetContainer()
    {
        ClipToBounds = true;
        GalvaRiaAutomation.SetControl(this, "自定义页面组件容器", "拖拽组件到此处", AutomationControlType.Pane);

        _emptyBackground = new FxBorder();
        GalvaRiaAutomation.SetRaw(_emptyBackground);
        // Dynamic resource bindings follow theme resource changes instead of taking one brush at
        // construction.
        _emptyBackground.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("Brush.SurfaceQuaternary"));
        Children.Add(_emptyBackground);

        _emptyHint = new FxTextBlock
        {
            Text = "拖拽组件到此处",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        GalvaRiaAutomation.SetContent(_emptyHint, "拖拽组件到此处", "空组件容器提示", AutomationControlType.Text);
        _emptyHint.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.TextTertiary"));
        Children.Add(_emptyHint);

        // Added last so it draws above all other children; not hit-testable so it does not
        // intercept pointer and drag hit testing over the content.
        _dropHighlight = new FxBorder
        {
            IsVisible = false,
            IsHitTestVisible = false,
            BorderThickness = new Thickness(2),
            Background = Brushes.Transparent
        };
        GalvaRiaAutomation.SetRaw(_dropHighlight);
        _dropHighlight.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Blue5"));
        Children.Add(_dropHighlight);

        // Drag events reach the handlers only after drops are allowed on the control.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragEnterEvent, OnDragEnter);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        AddHandler(DragDrop.DropEvent, OnDrop);

        UpdateAutomationMetadata();
    }

    /// <summary>
    /// 设置 DIY 模式构建的实际组件内容，并隐藏空状态。
    /// </summary>
    /// <param name="content">组件内容控件。</param>
    public void SetWidgetContent(Control content)
    {
        // Only one widget is hosted at a time, so the previous one is removed first.
        if (_widgetContent != null)
            Children.Remove(_widgetContent);
        // Avalonia refuses to add a control that already has a parent, so content is detached from
        // whichever parent type it has.
        if (content.Parent != null)
        {
            // 如果 content 仍然有父控件，先将其从旧父控件中移除
            if (content.Parent is Panel oldPanel)
                oldPanel.Children.Remove(content);
            else if (content.Parent is ContentControl oldContentControl)
                oldContentControl.Content = null;
            else if (content.Parent is Decorator oldDecorator)
                oldDecorator.Child = null;
            else if (content.Parent is Border oldBorder)
                oldBorder.Child = null;
            else if (content.Parent is Control ctrl)
            {
                // 尝试通过反射移除
                var contentProperty = ctrl.GetType().GetProperty("Child");
                if (contentProperty != null)
                    contentProperty.SetValue(ctrl, null);
            }
        }
        _widgetContent = content;
        _emptyHint.IsVisible = false;
        _emptyBackground.IsVisible = false;
        if (_emptyContent != null)
            _emptyContent.IsVisible = false;
        // Index 0 puts the widget beneath the hidden empty layers and the drop highlight.
        Children.Insert(0, content);
        UpdateAutomationMetadata();
    }

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        // Drags without a widget key are ignored and left unhandled for other targets.
        if (!TryGetDraggedWidgetKey(e, out string widgetKey))
            return;
        _dropHighlight.IsVisible = true;
        GalvaRiaAutomation.SetControl(this, "自定义页面组件容器", $"释放以添加组件 {widgetKey}", AutomationControlType.Pane);
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        // Always hides the highlight and restores the description replaced during drag enter.
        _dropHighlight.IsVisible = false;
        UpdateAutomationMetadata();
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        _dropHighlight.IsVisible = false;
        if (!TryGetDraggedWidgetKey(e, out string widgetKey))
            return;
        // The key is set before the event fires so handlers already see it; the explicit metadata
        // refresh also covers dropping the same key again.
        WidgetKey = widgetKey;
        WidgetDropRequested?.Invoke(this, widgetKey);
        UpdateAutomationMetadata();
        e.Handled = true;
    }

    /// <summary>
    /// 用宿主提供的空页面内容替换默认提示；放入组件后与空状态一同隐藏。
    /// </summary>
    /// <param name="content">空页面内容控件。</param>
    public void SetEmptyContent(Control content)
    {
        // A second call replaces the earlier empty content rather than stacking it.
        if (_emptyContent != null)
            Children.Remove(_emptyContent);
        _emptyContent = content;
        // The default hint stays hidden from then on.
        _emptyHint.IsVisible = false;
        // Visible only while no widget is hosted.
        content.IsVisible = _widgetContent == null;
        // Inserted just above the empty background, so the drop highlight still draws on top.
        Children.Insert(Children.IndexOf(_emptyBackground) + 1, content);
    }

    private void UpdateAutomationMetadata()
    {
        if (_widgetContent == null)
        {
            GalvaRiaAutomation.SetControl(this, "自定义页面空组件容器", "拖拽组件到此处", AutomationControlType.Pane);
            return;
        }
        string widgetName = string.IsNullOrWhiteSpace(WidgetKey) ? "已添加组件" : $"组件 {WidgetKey}";
        GalvaRiaAutomation.SetControl(this, $"自定义页面{widgetName} 容器", "承载自定义页面中的业务组件", AutomationControlType.Pane);
    }

    /// <summary>
    /// 从当前拖拽数据中读取组件标识。
    /// </summary>
    /// <param name="e">拖拽事件参数。</param>
    /// <param name="widgetKey">读取到的组件标识。</param>
    /// <returns>成功读取且不为空时返回 true。</returns>
    public static bool TryGetDraggedWidgetKey(DragEventArgs e, out string widgetKey)
    {
        // A missing transfer or value becomes an empty string, so whitespace, empty and absent
        // keys all fail.
        widgetKey = e.DataTransfer?.TryGetValue(DragDataFormat) ?? string.Empty;
        return !string.IsNullOrWhiteSpace(widgetKey);
    }
}
