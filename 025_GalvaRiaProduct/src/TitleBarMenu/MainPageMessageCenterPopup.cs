/*
 * Shows a popup listing message-center messages, with a clear-all button, a remove button on each
 * message and optional opening of a message. The constructor builds the control tree once,
 * subscribes to the service's StateChanged event and calls RefreshState, which reads a snapshot
 * and rebuilds every card from it. Change notifications are posted to the UI thread instead of
 * being handled inline, so the list is always rebuilt there. Clear and remove clicks only call the
 * service, and the list is redrawn only by RefreshState, so removed messages disappear only once
 * the service raises StateChanged. Dispose unsubscribes, and any refresh still queued after that
 * returns without touching the controls.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Interface.MessageCenter;
using GalvaRia.Model.MessageCenter;
using GalvaRia.UI;

namespace GalvaRia.Product.TitleBarMenu;

/// <summary>
/// 消息中心弹窗，展示消息列表与清空入口。
/// </summary>
internal sealed class MainPageMessageCenterPopup : UserControl, IDisposable
{
    /// <summary>
    /// Layout sizes are in device-independent pixels; PopupCardCornerRadius (12) is also reused as
    /// the summary bottom margin, the card padding and the close-icon size, so changing it moves
    /// all of these together.
    /// </summary>
    private const double PopupWidth = 360;
    private const double PopupMinHeight = 620;
    private const double PopupBodyMinHeight = 540;
    private const double PopupBodyMaxHeight = 640;
    private const double PopupCardCornerRadius = 12;
    private const double PopupCardSpacing = 8;
    private const double PopupItemIconSize = 14;
    private const double PopupItemActionButtonSize = 28;
    private const double PopupItemContentMaxWidth = 244;
    private const double PopupItemMetaSpacing = 8;
    /// <summary>
    /// This is where snapshots are read and where Clear and RemoveMessage are sent; it is kept for
    /// the popup's lifetime because Dispose removes the event handler through it.
    /// </summary>
    private readonly IMessageCenterService _messageCenterService;
    /// <summary>
    /// When this is null, no card becomes clickable, whatever the message's HasAction says.
    /// </summary>
    private readonly Action<MessageCenterMessage>? _openMessageAction;
    private readonly TextBlock _summaryText;
    private readonly Button _clearButton;
    private readonly ScrollViewer _listScrollViewer;
    private readonly StackPanel _listPanel;
    private readonly Border _emptyStateHost;
    /// <summary>
    /// Set by Dispose; RefreshState checks it because refreshes posted to the dispatcher before
    /// Dispose can still run afterwards.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 初始化消息中心弹窗。
    /// </summary>
    public MainPageMessageCenterPopup(
        IMessageCenterService messageCenterService,
        Action<MessageCenterMessage>? openMessageAction)
    {
        // A null service fails here, before any event subscription exists.
        _messageCenterService = messageCenterService ?? throw new ArgumentNullException(nameof(messageCenterService));
        _openMessageAction = openMessageAction;
        // These parts are created before BuildRoot, which places these same instances into the
        // tree; RefreshState later changes them in place.
        _summaryText = CreateSummaryTextBlock();
        _clearButton = CreateClearButton();
        _listPanel = new FxStackPanel
        {
            Spacing = PopupCardSpacing,
        };
        // Height is held between 540 and 640 so long lists scroll vertically, while horizontal
        // scrolling is disabled so cards are laid out at the popup's width.
        _listScrollViewer = new FxScrollViewer
        {
            MinHeight = PopupBodyMinHeight,
            MaxHeight = PopupBodyMaxHeight,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            Content = _listPanel,
        };
        _listScrollViewer.SetBackgroundKey("Brush.Transparent");
        _listScrollViewer.SetControl(
            name: "消息列表",
            helpText: "展示收到的系统消息和业务通知",
            controlType: AutomationControlType.List);
        _emptyStateHost = BuildEmptyState();
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        this.SetControl(
            name: "消息中心",
            helpText: "查看、打开或清空系统消息",
            controlType: AutomationControlType.Pane);
        Content = BuildRoot();
        // Subscribing before the first RefreshState means a change raised after that snapshot
        // still queues another refresh.
        _messageCenterService.StateChanged += OnMessageCenterStateChanged;
        // The first fill runs right away on the constructing thread, so the popup holds current
        // content as soon as it is constructed.
        RefreshState();
    }

    /// <summary>
    /// 取消消息中心订阅。
    /// </summary>
    public void Dispose()
    {
        // Repeated calls return here, so the handler is removed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Removing the handler stops the service from keeping this popup reachable through its
        // event and from queuing further refreshes.
        _messageCenterService.StateChanged -= OnMessageCenterStateChanged;
    }

    private Control BuildRoot()
    {
        var root = new FxBorder
        {
            Width = PopupWidth,
            MinHeight = PopupMinHeight,
            Padding = new Thickness(16),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(PopupCardCornerRadius),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            ClipToBounds = true,
        };
        root.SetBackgroundKey("Brush.SurfaceTertiary");
        root.SetBorderBrushKey("Brush.Border12");
        // Three rows: the header, the summary text, and a body that takes the remaining height.
        var content = new FxGrid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
        };
        content.Children.Add(BuildHeader());
        _summaryText.Margin = new Avalonia.Thickness(0, 6, 0, PopupCardCornerRadius);
        Grid.SetRow(_summaryText, 1);
        content.Children.Add(_summaryText);
        // The empty state and the list share the single cell of bodyHost and overlap; RefreshState
        // shows exactly one of them at a time.
        var bodyHost = new FxGrid
        {
            MinHeight = PopupBodyMinHeight,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
        };
        bodyHost.Children.Add(_emptyStateHost);
        bodyHost.Children.Add(_listScrollViewer);
        Grid.SetRow(bodyHost, 2);
        content.Children.Add(bodyHost);
        root.Child = content;
        return root;
    }

    private Control BuildHeader()
    {
        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        var headerContent = new FxStackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = PopupCardSpacing,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        headerContent.Children.Add(new GalvaRiaIcon(FigmaIconKeys.CommonMessage24, "Brush.IconSecondary", "Brush.IconSecondary")
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsHitTestVisible = false,
        });
        var titleText = new FxTextBlock
        {
            Text = "消息中心",
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        titleText.SetForegroundKey("Brush.TextPrimary");
        headerContent.Children.Add(titleText);
        grid.Children.Add(headerContent);
        Grid.SetColumn(_clearButton, 1);
        grid.Children.Add(_clearButton);
        return grid;
    }

    private static TextBlock CreateSummaryTextBlock()
    {
        var text = new FxTextBlock
        {
            Text = "暂无消息",
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        text.SetForegroundKey("Brush.TextSecondary");
        return text;
    }

    private Button CreateClearButton()
    {
        var button = new FxButton
        {
            Content = "清空",
            Variant = GalvaRiaButtonVariant.TextPrimary,
            Size = GalvaRiaControlSize.Medium,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        // A dynamic resource binding makes the background follow later changes to that resource,
        // such as a theme switch.
        button.Bind(BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));
        button.SetControl(
            name: "清空消息",
            helpText: "清空消息中心当前全部消息",
            controlType: AutomationControlType.Button);
        // This only tells the service to clear; the visible list changes when the refresh that
        // follows a StateChanged runs.
        button.Click += (_, _) => _messageCenterService.Clear();
        return button;
    }

    private Border BuildEmptyState()
    {
        var host = new FxBorder
        {
            MinHeight = PopupBodyMinHeight,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
        };
        host.SetContent(
            name: "暂无消息",
            helpText: "消息中心当前没有消息",
            controlType: AutomationControlType.Text);
        var content = new FxStackPanel
        {
            Spacing = PopupCardSpacing,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        content.Children.Add(new GalvaRiaIcon(FigmaIconKeys.CommonMessageSquare24, "Brush.IconSecondary", "Brush.IconSecondary")
        {
            Width = 24,
            Height = 24,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            IsHitTestVisible = false,
        });
        var emptyText = new FxTextBlock
        {
            Text = "暂时还没有消息",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        emptyText.SetForegroundKey("Brush.TextPrimary");
        content.Children.Add(emptyText);
        host.Child = content;
        return host;
    }

    private void OnMessageCenterStateChanged(object? sender, EventArgs e)
    {
        // Post queues RefreshState on the UI thread at Input priority instead of running it here,
        // so the controls are only touched from that thread; several quick changes each queue
        // their own rebuild.
        Dispatcher.UIThread.Post(RefreshState, DispatcherPriority.Input);
    }

    private void RefreshState()
    {
        if (_disposed)
        {
            return;
        }

        // Every value set below comes from this one snapshot.
        var snapshot = _messageCenterService.GetSnapshot();
        // Example: 0 messages gives the no-messages text, 1 gives the singular form, and 5 gives
        // the count text with 5 inserted.
        _summaryText.Text = snapshot.Messages.Count switch
        {
            0 => "暂无消息",
            1 => "共 1 条消息",
            _ => $"共 {snapshot.Messages.Count} 条消息",
        };
        // The clear button and list are shown only when there is at least one message; the
        // empty-state panel is shown only when there are none.
        _clearButton.IsVisible = snapshot.Messages.Count > 0;
        _emptyStateHost.IsVisible = snapshot.Messages.Count == 0;
        _listScrollViewer.IsVisible = snapshot.Messages.Count > 0;
        // Each refresh throws away all cards and rebuilds them in snapshot order, so no card
        // instance survives a refresh.
        _listPanel.Children.Clear();
        foreach (var message in snapshot.Messages)
        {
            _listPanel.Children.Add(CreateMessageCard(message));
        }
    }

    private Control CreateMessageCard(MessageCenterMessage message)
    {
        // A card can be opened only when the message has an action and the popup was given an open
        // callback.
        var canOpenMessage = message.HasAction && _openMessageAction is not null;
        var messageCard = new FxBorder
        {
            Padding = new Thickness(PopupCardCornerRadius),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(PopupCardCornerRadius),
        };
        // For openable cards, this hint is appended to the automation help text after the
        // formatted time.
        var messageCardHint = canOpenMessage ? "，可打开查看详情" : string.Empty;
        messageCard.SetControl(
            name: "消息 " + message.Title,
            helpText: FormatReceivedAt(message.ReceivedAt) + messageCardHint,
            controlType: AutomationControlType.ListItem);
        messageCard.SetBackgroundKey("Brush.SurfaceSecondary");
        messageCard.SetBorderBrushKey("Brush.Border04");
        messageCard.Child = BuildMessageCardContent(message, canOpenMessage);
        return messageCard;
    }

    private Control BuildMessageCardContent(MessageCenterMessage message, bool canOpenMessage)
    {
        var content = new FxStackPanel
        {
            Spacing = PopupCardSpacing,
            MaxWidth = PopupItemContentMaxWidth,
            Margin = new Thickness(0, 0, PopupItemMetaSpacing, 0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        // Only openable cards get the hand cursor and the press handler.
        if (canOpenMessage)
        {
            content.Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
            content.PointerPressed += (_, e) =>
            {
                // Right and middle presses are ignored; only a left press opens the message.
                if (!e.GetCurrentPoint(content).Properties.IsLeftButtonPressed)
                {
                    return;
                }

                _openMessageAction?.Invoke(message);
                // Marking the event handled stops the press from bubbling further up the tree.
                e.Handled = true;
            };
        }

        // Columns: the title area takes the remaining width, and the time and close button take
        // their natural width.
        var summaryRow = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
        };
        var summaryContent = new FxStackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = PopupCardSpacing,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        summaryContent.Children.Add(new GalvaRiaIcon(FigmaIconKeys.CommonMessage24, "Brush.IconSecondary", "Brush.IconSecondary")
        {
            Width = PopupItemIconSize,
            Height = PopupItemIconSize,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsHitTestVisible = false,
        });
        var titleText = new FxTextBlock
        {
            Text = message.Title,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        titleText.SetForegroundKey("Brush.TextPrimary");
        summaryContent.Children.Add(titleText);
        summaryRow.Children.Add(summaryContent);
        var timeText = new FxTextBlock
        {
            Text = FormatReceivedAt(message.ReceivedAt),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        timeText.SetForegroundKey("Brush.TextSecondary");
        Grid.SetColumn(timeText, 1);
        summaryRow.Children.Add(timeText);
        // The close button captures only the message id, which is passed to RemoveMessage when it
        // is clicked.
        var closeButton = CreateCloseButton(message.Id);
        Grid.SetColumn(closeButton, 2);
        summaryRow.Children.Add(closeButton);
        content.Children.Add(summaryRow);
        // Source and content lines are added only when they hold non-whitespace text, so a bare
        // message shows just the summary row.
        if (!string.IsNullOrWhiteSpace(message.Source))
        {
            var sourceText = new FxTextBlock
            {
                Text = $"来源：{message.Source}",
                TextWrapping = TextWrapping.Wrap,
            };
            sourceText.SetForegroundKey("Brush.TextSecondary");
            content.Children.Add(sourceText);
        }

        if (!string.IsNullOrWhiteSpace(message.Content))
        {
            var contentText = new FxTextBlock
            {
                Text = message.Content,
                TextWrapping = TextWrapping.Wrap,
            };
            contentText.SetForegroundKey("Brush.TextSecondary");
            content.Children.Add(contentText);
        }

        return content;
    }

    private Control CreateCloseButton(string messageId)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = FigmaIconKeys.CommonClose24,
            IconSize = PopupCardCornerRadius,
            Width = PopupItemActionButtonSize,
            Height = PopupItemActionButtonSize,
            MinWidth = PopupItemActionButtonSize,
            MinHeight = PopupItemActionButtonSize,
            Margin = new Thickness(PopupItemMetaSpacing, 0, 0, 0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Padding = new Thickness(0),
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
            Focusable = false,
        };
        button.SetControl(
            name: "移除消息",
            helpText: "从消息中心移除此条消息",
            controlType: AutomationControlType.Button);
        // Removal goes through the service by id; the card itself is dropped only on the next
        // rebuild.
        button.Click += (_, _) => _messageCenterService.RemoveMessage(messageId);
        return button;
    }

    /// <summary>
    /// Converts to local time and compares its date with today's: a message received today at 14:05
    /// shows 14:05, while one from another day also shows month and day in front, as MM-dd HH:mm.
    /// </summary>
    private static string FormatReceivedAt(DateTimeOffset receivedAt)
    {
        var local = receivedAt.ToLocalTime();
        return local.Date == DateTimeOffset.Now.Date
            ? local.ToString("HH:mm")
            : local.ToString("MM-dd HH:mm");
    }
}
