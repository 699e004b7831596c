/*
 * Feeds realtime quotes to a bottom index bar and backs a settings dialog that picks which
 * securities the bar shows. BottomIndexRealtimeFeed first requests a realtime snapshot, then
 * subscribes push jobs and registers them in a WidgetFeedScope. A version counter lets a newer
 * StartAsync or Stop make an older, still-running request drop its work.
 * BottomIndexSettingsViewModel keeps a selected list capped at a maximum, plus an available list
 * for the current category that leaves out securities already selected, and raises PropertyChanged
 * for its count and error text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

internal sealed class BottomIndexRealtimeFeed : IDisposable
{
    private const string RealtimeFeedKeyPrefix = "bottom-index:realtime";

    private readonly GalvaRia.Interface.Quote.IQuoteDataCore _quoteDataCore;
    private readonly ICollection<QuoteField> _fields;
    private readonly WidgetFeedScope _feedScope;
    /// <summary>
    /// Each StartAsync and each Stop increments this counter. A request compares the value it
    /// captured with the current one to tell whether it has been superseded.
    /// </summary>
    private int _requestVersion;

    public BottomIndexRealtimeFeed(
        GalvaRia.Interface.Quote.IQuoteDataCore quoteDataCore,
        ICollection<QuoteField> fields)
    {
        _quoteDataCore = quoteDataCore;
        _fields = fields;
        _feedScope = new WidgetFeedScope(this);
    }

    public event Action<GalvaRia.Interface.QuoteResponse.IRealTimePushData>? PushArrived;

    public async Task<GalvaRia.Interface.QuoteResponse.IRealTimeReplyData> StartAsync(List<Security> securities)
    {
        // Stops the previous subscriptions first, so a restart never leaves old push jobs
        // delivering data.
        Stop();

        // Example: Stop raises the counter from 0 to 1, and this increment takes it to 2. If
        // another Start or Stop runs during the await, the counter reaches 3 or more and this call
        // skips subscribing.
        int requestVersion = Interlocked.Increment(ref _requestVersion);
        var realTimeReply = await _quoteDataCore.RequestRealtimeV2(securities, _fields);

        if (requestVersion != Volatile.Read(ref _requestVersion))
            return realTimeReply;

        var pushJobs = _quoteDataCore.SubscribeRealtimeV2(securities, _fields);
        int pushJobIndex = 0;

        foreach (var pushJob in pushJobs)
        {
            // The version is checked per job because Stop can run while the loop is in progress.
            // Jobs from a superseded request are stopped at once and never registered.
            if (requestVersion != Volatile.Read(ref _requestVersion))
            {
                pushJob.Stop();
                continue;
            }

            // Push jobs are matched to securities by position. Extra jobs beyond the list fall
            // back to BadSecurity for the key.
            var security = ResolveDiagnosticSecurity(securities, pushJobIndex);
            _feedScope.TryRegisterPushJob(BuildFeedKey(security, pushJobIndex), security, pushJob, OnPushJobPushed);
            pushJobIndex++;
        }

        return realTimeReply;
    }

    public void Stop()
    {
        Interlocked.Increment(ref _requestVersion);
        _feedScope.StopAll();
    }

    public void Dispose()
    {
        Stop();
        _feedScope.Dispose();
    }

    private static string BuildFeedKey(Security security, int index)
    {
        // Example: index 0 gives "bottom-index:realtime:0:" followed by the security's string
        // form. Because the index is part of the key, repeated securities still get distinct keys.
        return $"{RealtimeFeedKeyPrefix}:{index}:{security}";
    }

    private static Security ResolveDiagnosticSecurity(IReadOnlyList<Security> securities, int index)
    {
        return index >= 0 && index < securities.Count ? securities[index] : Security.BadSecurity;
    }

    private void OnPushJobPushed(
        GalvaRia.Interface.QuoteResponse.IPushJob<GalvaRia.Interface.QuoteResponse.IRealTimePushData> pushJob,
        GalvaRia.Interface.QuoteResponse.IRealTimePushData pushData)
    {
        try
        {
            // Null or empty pushes are dropped. Exceptions from subscribers are logged instead of
            // propagating into the push job.
            if (pushData == null || pushData.data.Count == 0)
                return;

            PushArrived?.Invoke(pushData);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[BottomIndexWidget] 底部指数栏推送转换失败: {ex}");
        }
    }
}
internal readonly record struct BottomIndexSelectionItem(Security Security, string Name)
{
    /// <summary>
    /// Used as display text: the name, two spaces, then the code, or just the name when the code is
    /// blank.
    /// </summary>
    public override string ToString()
    {
        var code = Security.Code.ToString();
        return string.IsNullOrWhiteSpace(code) ? Name : $"{Name}  {code}";
    }
}

internal sealed record BottomIndexPresetCategory(string Name, IReadOnlyList<BottomIndexSelectionItem> Items)
{
    public override string ToString()
    {
        return Name;
    }
}

/// <summary>
/// Edits a working copy of the selection. The caller reads the result through SnapshotSelectedItems
/// after CanSave succeeds.
/// </summary>
internal sealed class BottomIndexSettingsViewModel : INotifyPropertyChanged
{
    private readonly int _maxSelectedCount;
    private readonly IReadOnlyList<BottomIndexSelectionItem> _defaultItems;
    private readonly ObservableCollection<BottomIndexSelectionItem> _availableItems = new();
    private readonly ObservableCollection<BottomIndexSelectionItem> _selectedItems;
    private BottomIndexPresetCategory? _selectedCategory;
    private string _countText = string.Empty;
    private string _countBrushKey = "Brush.TextSecondary";
    private string _errorMessage = string.Empty;
    private bool _hasError;

    public event PropertyChangedEventHandler? PropertyChanged;

    public BottomIndexSettingsViewModel(
        IReadOnlyList<BottomIndexSelectionItem> currentItems,
        IReadOnlyList<BottomIndexSelectionItem> defaultItems,
        int maxSelectedCount)
    {
        // Copies currentItems, so edits don't touch the caller's list. AvailableItems stays empty
        // until SetCategory is called.
        _selectedItems = new(currentItems);
        _defaultItems = defaultItems;
        _maxSelectedCount = maxSelectedCount;
        UpdateSelectionStatus();
    }

    public ObservableCollection<BottomIndexSelectionItem> AvailableItems => _availableItems;
    public ObservableCollection<BottomIndexSelectionItem> SelectedItems => _selectedItems;
    public string CountText
    {
        get => _countText;
        private set => SetProperty(ref _countText, value);
    }
    public string CountBrushKey
    {
        get => _countBrushKey;
        private set => SetProperty(ref _countBrushKey, value);
    }
    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }
    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public void SetCategory(BottomIndexPresetCategory category)
    {
        _selectedCategory = category;
        RefreshAvailableItems();
    }

    public bool Add(BottomIndexSelectionItem item)
    {
        ClearError();

        // Duplicates are detected by Security alone, so the same security under another name is
        // still rejected. This check runs before the capacity check.
        if (_selectedItems.Any(existing => existing.Security == item.Security))
        {
            ShowError("该合约已在当前显示列表中。");
            return false;
        }

        if (_selectedItems.Count >= _maxSelectedCount)
        {
            ShowError($"最多只能显示 {_maxSelectedCount} 个合约。");
            return false;
        }

        _selectedItems.Add(item);
        RefreshAvailableItems();
        UpdateSelectionStatus();
        return true;
    }

    public bool Remove(BottomIndexSelectionItem item)
    {
        ClearError();

        // Removal uses record equality, so both Security and Name must match.
        if (!_selectedItems.Remove(item))
            return false;

        RefreshAvailableItems();
        UpdateSelectionStatus();
        return true;
    }

    public bool Move(BottomIndexSelectionItem item, int delta)
    {
        ClearError();

        var index = _selectedItems.IndexOf(item);
        if (index < 0)
            return false;

        // Example: with 3 items, moving index 0 by -1 clamps the target to 0, which equals the
        // index, so the call returns false. Moving changes no membership, so the available list is
        // not refreshed.
        var target = Math.Clamp(index + delta, 0, _selectedItems.Count - 1);
        if (target == index)
            return false;

        _selectedItems.Move(index, target);
        return true;
    }

    public void ResetToDefault()
    {
        ClearError();
        // Replaces the whole selection with the defaults, keeping their order.
        _selectedItems.Clear();
        foreach (var item in _defaultItems)
            _selectedItems.Add(item);
        RefreshAvailableItems();
        UpdateSelectionStatus();
    }

    public bool CanSave()
    {
        // Only an empty selection blocks saving. Success leaves any earlier error message as it
        // is.
        if (_selectedItems.Count > 0)
            return true;

        ShowError("请至少保留一个底部显示项。");
        return false;
    }

    public IReadOnlyList<BottomIndexSelectionItem> SnapshotSelectedItems()
    {
        return _selectedItems.ToList();
    }

    private void RefreshAvailableItems()
    {
        // With no category chosen, the list becomes empty. Otherwise it is the category's items
        // minus selected securities, in category order.
        var availableItems = (_selectedCategory?.Items ?? Array.Empty<BottomIndexSelectionItem>())
            .Where(item => _selectedItems.All(existing => existing.Security != item.Security));

        _availableItems.Clear();
        foreach (var item in availableItems)
            _availableItems.Add(item);
    }

    private void UpdateSelectionStatus()
    {
        CountText = $"{_selectedItems.Count}/{_maxSelectedCount}";
        // The brush key switches once the selection reaches the cap, for example 8/8.
        CountBrushKey = _selectedItems.Count >= _maxSelectedCount ? "Brush.BorderActive" : "Brush.TextSecondary";
    }

    private void ShowError(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }

    private void ClearError()
    {
        ErrorMessage = string.Empty;
        HasError = false;
    }

    private bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Unchanged values raise no PropertyChanged, so repeated ClearError calls stay silent.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
