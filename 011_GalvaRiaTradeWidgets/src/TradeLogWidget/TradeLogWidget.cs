/*
 * Shows the user trade log entries published by a log service, filtered to the selected broker
 * account. Entries arrive on a background thread and are moved to the UI thread. Entries for every
 * account are kept in one list, but only those for the current account are appended to the text.
 * When the account switches, the text is rebuilt from the stored entries for that account, sorted
 * by AddTime. A flag decides whether an empty rebuild replaces the placeholder. A panel menu item
 * clears everything, offered only while trade callers exist.
 */
using System.Collections.Concurrent;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.TradeLogWidget;

public sealed class TradeLogWidget : TradeWidgetBase, IDiyPanelMenuContributor
{
    /// <summary>
    /// Placeholder shown while nothing has been displayed; AppendEntryOnUiThread compares the text
    /// against it to know when to blank it before the first line.
    /// </summary>
    private const string DefaultLogText = "暂无交易记录";

    IUserTradeLogService? _userTradeLogService;
    /// <summary>
    /// Looked up on first access and cached; a null result is not cached, so the lookup is retried
    /// on the next access.
    /// </summary>
    IUserTradeLogService? UserTradeLogService => _userTradeLogService ??= ServiceLocator.TryGetService<IUserTradeLogService>();

    /// <summary>
    /// Holds entries for every account, not only the current one, so a later account switch can
    /// replay them.
    /// </summary>
    private readonly List<UserTradeLogEntry> _allEntries = new();
    private SelectableTextBlock _textBlock = null!;
    private ScrollViewer _scrollViewer = null!;
    private bool _hasSwitchedOnce;

    public TradeLogWidget(ITrade trade) : base(trade)
    {
    }

    protected override bool ShowTradeContextGroupBar => false;

    protected override Control BuildContent()
    {
        _textBlock = new SelectableTextBlock
        {
            Text = DefaultLogText,
            TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(8),
        };
        _textBlock.SetFontSizeKey(FontKeys.Smaller);
        _textBlock.SetForegroundKey("Brush.TextSecondary");

        _scrollViewer = new FxScrollViewer
        {
            Content = _textBlock,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };

        return new FxBorder { Child = _scrollViewer };
    }

    protected override async Task OnAccountSwitchedAsync(BrokerAccount? account)
    {
        // With no account, return to the initial state: stored entries dropped, placeholder shown,
        // flag cleared.
        if (account is null)
        {
            _allEntries.Clear();
            _textBlock.Text = DefaultLogText;
            _hasSwitchedOnce = false;
        }
        else
        {
            var replay = BuildReplayText(account);
            // An empty replay replaces the text only after an earlier switch or append. On the
            // first switch with no entries the placeholder stays, while a later switch to an
            // account with no entries shows blank text.
            if (replay.Length > 0 || _hasSwitchedOnce)
            {
                _textBlock.Text = replay;
            }

            _hasSwitchedOnce = true;
        }

        await Task.CompletedTask;
    }

    protected override void SubscribeToDataEvents()
    {
        if (UserTradeLogService is not null)
            UserTradeLogService.EntryPublished += OnEntryPublished;
    }

    protected override void UnsubscribeFromDataEvents()
    {
        // Reads the field rather than the property, so unsubscribing never triggers a service
        // lookup; if none was resolved, no handler was attached.
        if (_userTradeLogService is not null)
            _userTradeLogService.EntryPublished -= OnEntryPublished;
    }

    private void OnEntryPublished(UserTradeLogEntry entry)
    {
        // 后台 EventLoop 线程 → 切到 UI 线程
        _ = Dispatcher.UIThread.InvokeAsync(() => AppendEntryOnUiThread(entry));
    }

    private void AppendEntryOnUiThread(UserTradeLogEntry entry)
    {
        _allEntries.Add(entry);

        // The entry is stored before this check, so entries for other accounts still appear once
        // the user switches to them.
        if (CurrentAccount is null || !entry.Account.Equals(CurrentAccount))
        {
            return;
        }

        if (_textBlock.Text == DefaultLogText)
        {
            _textBlock.Text = string.Empty;
        }

        _textBlock.Text += FormatLine(entry);
        _scrollViewer.ScrollToEnd();
        _hasSwitchedOnce = true;
    }

    private string BuildReplayText(BrokerAccount account)
    {
        var sb = new StringBuilder();
        foreach (var entry in _allEntries.Where(e => e.Account.Equals(account)).OrderBy(e => e.AddTime))
        {
            sb.Append(FormatLine(entry));
        }

        return sb.ToString();
    }

    /// <summary>
    /// An entry added at 9:05:03 renders as 09:05:03, then the label, the message and a CRLF line
    /// break.
    /// </summary>
    private static string FormatLine(UserTradeLogEntry entry)
        => $"{entry.AddTime:HH:mm:ss}(本机时间): {entry.Message}\r\n";

    private void ClearLog()
    {
        _allEntries.Clear();
        _textBlock.Text = string.Empty;
        _hasSwitchedOnce = true;
    }

    public IEnumerable<object?> GetPanelMenuItems(DiyPanelMenuContext context)
    {
        // A null Trade or caller-manager service yields a null count, which is treated as zero, so
        // no menu item is offered.
        int? count = this.Trade?.TradeCallerManagerService?.GetTradeCallersCount();
        if (count.GetValueOrDefault() <= 0)
        {
            yield break;
        }

        var clearItem = new FxMenuItem { Header = "清除交易记录" };
        clearItem.Click += (_, _) => ClearLog();
        yield return clearItem;
    }

    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }
}
