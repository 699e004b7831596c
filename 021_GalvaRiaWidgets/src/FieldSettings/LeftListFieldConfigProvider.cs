using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets.FieldSettings;

/// <summary>
/// The left security list's fields. Every catalog field is always shown, so only their order is
/// edited. The widget keeps its keys in its own config and syncs them here before the settings
/// window opens; a save notifies every list through CurrentKeysChanged.
/// </summary>
public sealed class LeftListFieldConfigProvider : IOrderOnlyFieldConfigProvider
{
    private IReadOnlyList<string> _currentKeys = FutureSecurityListWidget.DefaultFieldKeys.ToArray();

    public string Title => "左侧列表";

    public IReadOnlyList<(string key, string displayName)> Catalog { get; } =
        FutureSecurityListWidget.FieldCatalog.Select(field => (field.Key, field.DisplayName)).ToArray();

    public IReadOnlyList<string> CurrentKeys => _currentKeys;

    public IReadOnlyList<string> DefaultKeys { get; } = FutureSecurityListWidget.DefaultFieldKeys.ToArray();

    public IReadOnlyList<(string key, string displayName)> FixedTop { get; } = [];

    public IReadOnlyList<(string key, string displayName)> FixedBottom { get; } = [];

    public int FrozenColumnCount => 0;

    public event Action<IReadOnlyList<string>>? CurrentKeysChanged;

    /// <summary>
    /// Takes the widget's keys without raising CurrentKeysChanged.
    /// </summary>
    public void SyncCurrentKeys(IReadOnlyList<string> keys)
    {
        _currentKeys = keys.ToArray();
    }

    public void Save(IReadOnlyList<string> keys)
    {
        _currentKeys = keys.ToArray();
        CurrentKeysChanged?.Invoke(_currentKeys);
    }
}
