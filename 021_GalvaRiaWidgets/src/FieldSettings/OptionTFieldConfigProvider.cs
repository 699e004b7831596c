/*
 * Connects one option T-quote header preset to the field settings window, with quote field id
 * strings as keys. The catalog is the catalog board type's system columns plus the preset's
 * default keys. Current keys come from the user-defined scheme of the preset's edit board type
 * when one exists, else from the defaults. Save turns keys into column definitions, stores them
 * under the preset's board type and raises CurrentKeysChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvaRia.Business.Managers;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.FieldSettings;

/// <summary>
/// One option T-quote header preset. Keys are quote field ids. The preset's columns are stored as
/// the header scheme of its own board type; until the user saves one, the preset's default keys
/// apply. The catalog is the T-quote board's system columns plus the default keys.
/// </summary>
public sealed class OptionTFieldConfigProvider : IGroupedFieldConfigProvider
{
    /// <summary>
    /// Width of the columns built for keys that are not system columns.
    /// </summary>
    private const int DefaultColumnWidth = 80;

    private readonly board_type _boardType;
    private readonly board_type _catalogBoardType;
    private readonly string[] _defaultKeys;

    public OptionTFieldConfigProvider(string title, board_type boardType, string[] defaultKeys, board_type catalogBoardType)
    {
        Title = title;
        _boardType = boardType;
        _defaultKeys = defaultKeys;
        _catalogBoardType = catalogBoardType;
    }

    public string Title { get; }

    public string GroupTitle => "期权";

    private static GridHeaderSchemeManager Manager => GridHeaderSchemeManager.Instance;

    public IReadOnlyList<(string key, string displayName)> Catalog
    {
        get
        {
            var catalog = new List<(string key, string displayName)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only ids above zero count. Keys compare case-insensitively, so a system column beats
            // a default key with the same id.
            foreach (var definition in Manager.GetSystemItemsDefs(_catalogBoardType).Where(d => d.id > 0))
            {
                if (seen.Add(ToKey(definition)))
                {
                    catalog.Add((ToKey(definition), definition.name));
                }
            }
            foreach (var key in _defaultKeys)
            {
                if (seen.Add(key))
                {
                    catalog.Add((key, ResolveDisplayName(key)));
                }
            }
            return catalog;
        }
    }

    /// <summary>
    /// Without a user-defined scheme, the very array held as DefaultKeys is returned.
    /// </summary>
    public IReadOnlyList<string> CurrentKeys =>
        Manager.IsContainsUserDefinedBoardScheme(Manager.GetEditHeaderBoardType(_boardType))
            ? Manager.GetHeaderDefinitionListByType(Manager.GetEditHeaderBoardType(_boardType))
                .Where(d => d.id > 0).Select(ToKey).ToList()
            : _defaultKeys;

    public IReadOnlyList<string> DefaultKeys => _defaultKeys;

    public IReadOnlyList<(string key, string displayName)> FixedTop { get; } = [];

    public IReadOnlyList<(string key, string displayName)> FixedBottom { get; } = [];

    public int FrozenColumnCount => 0;

    public event Action<IReadOnlyList<string>>? CurrentKeysChanged;

    public void Save(IReadOnlyList<string> keys)
    {
        // Keeps the first definition of each key, so duplicate ids in the system list do not break
        // ToDictionary.
        var systemDefinitions = Manager.GetSystemItemsDefs(_catalogBoardType)
            .Where(d => d.id > 0)
            .GroupBy(ToKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var columns = new List<RelatedQuotationDefinition>();
        // A repeated key is placed once, at its first position. A key that misses the lookup but
        // parses to a positive int gets a new definition: "007" misses "7" yet parses to 7. Keys
        // such as "abc", "0" or "-3" are dropped.
        foreach (var key in keys.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (systemDefinitions.TryGetValue(key, out var definition))
            {
                columns.Add(definition);
            }
            else if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) && id > 0)
            {
                columns.Add(new RelatedQuotationDefinition(ResolveDisplayName(key), id, default, default, DefaultColumnWidth));
            }
        }

        Manager.InsertData(_boardType, columns);
        // Listeners receive the keys as passed, repeated and dropped ones included.
        CurrentKeysChanged?.Invoke(keys.ToArray());
    }

    private static string ToKey(RelatedQuotationDefinition definition) =>
        definition.id.ToString(CultureInfo.InvariantCulture);

    private static string ResolveDisplayName(string key)
    {
        // Falls back to the key itself when it is no unsigned integer or the quote field is
        // missing, bad or unnamed.
        if (uint.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
        {
            var field = DataModelConstants.GetQuoteField(id, 1);
            if (field != null && !field.IsBad && !string.IsNullOrEmpty(field.DisplayName))
            {
                return field.DisplayName;
            }
        }
        return key;
    }
}
