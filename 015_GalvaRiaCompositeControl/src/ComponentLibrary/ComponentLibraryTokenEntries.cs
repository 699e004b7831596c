/*
 * Defines records for library tokens, their dependencies and group headers. A dependency set wraps
 * a list of token names and can only be built through factory methods that drop blank names. Any
 * empty result is the shared Empty instance rather than a new set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

public sealed record ComponentLibraryTokenDefinition(string TokenName, string Description, string DefaultValue, bool IsEditable = true, string? DisplayTokenName = null);

internal sealed record ComponentLibraryTokenDependency(string TokenName)
{
    public static ComponentLibraryTokenDependency Create(string tokenName)
    {
        return new ComponentLibraryTokenDependency(tokenName);
    }
}

internal sealed class ComponentLibraryTokenDependencySet
{
    public static ComponentLibraryTokenDependencySet Empty { get; } = new([]);

    public IReadOnlyList<ComponentLibraryTokenDependency> Items { get; }

    public bool IsEmpty => Items.Count == 0;

    private ComponentLibraryTokenDependencySet(IReadOnlyList<ComponentLibraryTokenDependency> items)
    {
        Items = items;
    }

    public static ComponentLibraryTokenDependencySet FromToken(string tokenName)
    {
        return string.IsNullOrWhiteSpace(tokenName)
            ? Empty
            : new ComponentLibraryTokenDependencySet([ComponentLibraryTokenDependency.Create(tokenName)]);
    }

    /// <summary>
    /// Duplicates are removed case-insensitively, keeping the first spelling. For "a", "A", " ",
    /// "b", the set holds a and b in that order.
    /// </summary>
    public static ComponentLibraryTokenDependencySet FromTokens(params IEnumerable<string> tokenNames)
    {
        var items = tokenNames
            .Where(token => !string.IsNullOrWhiteSpace(token))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(ComponentLibraryTokenDependency.Create)
            .ToArray();

        return items.Length == 0 ? Empty : new ComponentLibraryTokenDependencySet(items);
    }
}

internal abstract record ComponentLibraryTokenGroupDefinition(string Title, string CountText);

/// <summary>
/// Section headers carry only a title; their CountText is always empty.
/// </summary>
internal sealed record ComponentLibrarySectionHeaderDefinition(string Title)
    : ComponentLibraryTokenGroupDefinition(Title, string.Empty);
