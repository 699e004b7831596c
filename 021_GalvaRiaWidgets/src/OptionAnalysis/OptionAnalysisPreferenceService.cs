/*
 * Stores option-analysis preferences per page scope by wrapping a generic scoped preference store,
 * which is configured once with a file-path provider, a normalizer and an equality check. Get,
 * save and copy calls pass straight through to that store. The static Shared instance uses the
 * default path, while the string constructor points at a given file. The normalizer cleans every
 * field to trimmed text and maps option type and moneyness onto a small set of lowercase values,
 * so preferences handed to the store use one spelling.
 */
using System;
using GalvaRia.Business.Paths;
using GalvaRia.Business.Persistence;
using GalvaRia.Interface.Persistence;

namespace GalvaRia.Widgets.OptionAnalysis;

/// <summary>
/// Persists shared option-analysis filters by page scope.
/// </summary>
internal sealed class OptionAnalysisPreferenceService
{
    /// <summary>
    /// Both constructors share these options. The scope name here matches DefaultScopeId, and the
    /// path getter, normalizer and comparer are passed as delegates for the store to call.
    /// </summary>
    private static readonly ScopedUserPreferenceStoreOptions<OptionAnalysisPreference> StoreOptions = new(
        nameof(OptionAnalysisPreferenceService),
        1,
        "market-option-analysis",
        AppPaths.GetOptionAnalysisPreferencePath,
        NormalizePreference,
        AreEqual);

    public const string DefaultScopeId = "market-option-analysis";
    internal const string AllSelectionValue = "all";
    internal const string CallOptionTypeValue = "call";
    internal const string PutOptionTypeValue = "put";
    internal const string InTheMoneyValue = "itm";
    internal const string OutOfTheMoneyValue = "otm";
    private const int CurrentVersion = 1;

    public static readonly OptionAnalysisPreferenceService Shared = new();

    private readonly IScopedUserPreferenceStore<OptionAnalysisPreference> _store;

    public OptionAnalysisPreferenceService()
    {
        _store = new ScopedUserPreferenceStore<OptionAnalysisPreference>(StoreOptions);
    }

    public OptionAnalysisPreferenceService(string configFilePath)
    {
        _store = new ScopedUserPreferenceStore<OptionAnalysisPreference>(
            StoreOptions,
            configFilePath);
    }

    public OptionAnalysisPreference? GetPreference(string? scopeId)
    {
        return _store.GetPreference(scopeId);
    }

    public void SavePreference(string? scopeId, OptionAnalysisPreference preference)
    {
        _store.SavePreference(scopeId, preference);
    }

    public bool CopyPreferenceIfMissing(string? sourceScopeId, string? targetScopeId)
    {
        return _store.CopyPreferenceIfMissing(sourceScopeId, targetScopeId);
    }

    /// <summary>
    /// Delegates to the shared scope helper and supplies DefaultScopeId as the fallback value.
    /// </summary>
    public static string NormalizeScopeId(string? scopeId)
    {
        return ScopedUserPreferenceScope.Normalize(scopeId, DefaultScopeId);
    }

    /// <summary>
    /// Builds a new object rather than editing the input. Null codes become empty strings and a
    /// blank month becomes "all"; for example, Month " M1 " becomes "M1" and Month "   " becomes
    /// "all".
    /// </summary>
    private static OptionAnalysisPreference NormalizePreference(OptionAnalysisPreference preference)
    {
        return new OptionAnalysisPreference
        {
            MarketCode = preference.MarketCode?.Trim() ?? string.Empty,
            FuturesCode = preference.FuturesCode?.Trim() ?? string.Empty,
            LinkCode = preference.LinkCode?.Trim() ?? string.Empty,
            Month = string.IsNullOrWhiteSpace(preference.Month) ? AllSelectionValue : preference.Month.Trim(),
            OptionType = NormalizeOptionType(preference.OptionType),
            Moneyness = NormalizeMoneyness(preference.Moneyness)
        };
    }

    /// <summary>
    /// Case and surrounding spaces are ignored, so " Put " yields "put", while null, empty or any
    /// other text such as "both" falls back to "all". NormalizeMoneyness follows the same pattern
    /// with "itm" and "otm".
    /// </summary>
    private static string NormalizeOptionType(string? optionType)
    {
        return optionType?.Trim().ToLowerInvariant() switch
        {
            CallOptionTypeValue => CallOptionTypeValue,
            PutOptionTypeValue => PutOptionTypeValue,
            _ => AllSelectionValue
        };
    }

    private static string NormalizeMoneyness(string? moneyness)
    {
        return moneyness?.Trim().ToLowerInvariant() switch
        {
            InTheMoneyValue => InTheMoneyValue,
            OutOfTheMoneyValue => OutOfTheMoneyValue,
            _ => AllSelectionValue
        };
    }

    /// <summary>
    /// The codes and the month compare case-insensitively. Option type and moneyness compare
    /// ordinally, which matches exactly once both sides hold the lowercase values the normalizer
    /// produces.
    /// </summary>
    private static bool AreEqual(OptionAnalysisPreference left, OptionAnalysisPreference right)
    {
        return string.Equals(left.MarketCode, right.MarketCode, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.FuturesCode, right.FuturesCode, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.LinkCode, right.LinkCode, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Month, right.Month, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.OptionType, right.OptionType, StringComparison.Ordinal)
            && string.Equals(left.Moneyness, right.Moneyness, StringComparison.Ordinal);
    }

}
