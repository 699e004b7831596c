/*
 * Persists option-scan preferences per scope by wrapping a generic scoped store and supplying the
 * option-specific parts. These parts are a store name, format version 2, a default scope, a path
 * provider, a normalizer and an equality check. Each public instance method passes straight
 * through to the store. Only the static options and the normalization rules are defined here.
 * Callers usually go through Shared, which uses the default path. A second constructor points the
 * same store logic at an explicit file.
 */
using GalvaRia.Business.Paths;
using GalvaRia.Business.Persistence;
using GalvaRia.Interface.Persistence;
using System;

namespace GalvaRia.Widgets.OptionScan
{
    internal sealed class OptionScanPreferenceService
    {
        public const string DefaultScopeId = "market-option-scan";

        internal const string BuyTradeDirectionValue = "buy";
        internal const string SellTradeDirectionValue = "sell";
        internal const string CallOptionTypeValue = "call";
        internal const string PutOptionTypeValue = "put";
        private const int CurrentVersion = 2;
        /// <summary>
        /// Built once and shared by every instance. NormalizePreference and AreEqual are handed to
        /// the store as delegates here, so their rules govern whatever the store does with
        /// preferences.
        /// </summary>
        private static readonly ScopedUserPreferenceStoreOptions<OptionScanPreference> StoreOptions = new(
            "OptionScanPreferenceService",
            CurrentVersion,
            DefaultScopeId,
            AppPaths.GetOptionScanPreferencePath,
            NormalizePreference,
            AreEqual);

        /// <summary>
        /// Process-wide instance created with the parameterless constructor, so it uses the path
        /// supplied by AppPaths.
        /// </summary>
        public static readonly OptionScanPreferenceService Shared = new();
        private readonly IScopedUserPreferenceStore<OptionScanPreference> _store;

        public OptionScanPreferenceService()
        {
            _store = new ScopedUserPreferenceStore<OptionScanPreference>(StoreOptions);
        }

        /// <summary>
        /// Uses the same options but stores in the given file instead of the AppPaths location.
        /// </summary>
        public OptionScanPreferenceService(string configFilePath)
        {
            _store = new ScopedUserPreferenceStore<OptionScanPreference>(StoreOptions, configFilePath);
        }

        public OptionScanPreference GetPreference(string? scopeId)
        {
            return _store.GetPreference(scopeId);
        }

        public void SavePreference(string? scopeId, OptionScanPreference preference)
        {
            _store.SavePreference(scopeId, preference);
        }

        public bool CopyPreferenceIfMissing(string? sourceScopeId, string? targetScopeId)
        {
            return _store.CopyPreferenceIfMissing(sourceScopeId, targetScopeId);
        }

        /// <summary>
        /// Uses the same fallback scope as the store options, so a scope normalized here resolves
        /// the same way the store resolves it.
        /// </summary>
        public static string NormalizeScopeId(string? scopeId)
        {
            return ScopedUserPreferenceScope.Normalize(scopeId, DefaultScopeId);
        }

        /// <summary>
        /// Returns a new object rather than editing the input. Codes are trimmed, and null becomes
        /// empty. The direction becomes "sell" only for a case-insensitive, trimmed match: " SELL "
        /// gives "sell", while "short" or null gives "buy". The option type works the same way:
        /// "Put" gives "put", and anything else gives "call".
        /// </summary>
        private static OptionScanPreference NormalizePreference(OptionScanPreference preference)
        {
            return new OptionScanPreference
            {
                MarketCode = preference.MarketCode?.Trim() ?? string.Empty,
                FuturesCode = preference.FuturesCode?.Trim() ?? string.Empty,
                LinkCode = preference.LinkCode?.Trim() ?? string.Empty,
                Month = preference.Month?.Trim() ?? string.Empty,
                TradeDirection = string.Equals(preference.TradeDirection?.Trim(), SellTradeDirectionValue, StringComparison.OrdinalIgnoreCase)
                    ? SellTradeDirectionValue
                    : BuyTradeDirectionValue,
                OptionType = string.Equals(preference.OptionType?.Trim(), PutOptionTypeValue, StringComparison.OrdinalIgnoreCase)
                    ? PutOptionTypeValue
                    : CallOptionTypeValue
            };
        }

        /// <summary>
        /// Codes match regardless of case, so "ab" equals "AB". Direction and type are compared
        /// exactly. After NormalizePreference both sides can only hold the lowercase constants.
        /// </summary>
        private static bool AreEqual(OptionScanPreference left, OptionScanPreference right)
        {
            return string.Equals(left.MarketCode, right.MarketCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.FuturesCode, right.FuturesCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.LinkCode, right.LinkCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.Month, right.Month, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.TradeDirection, right.TradeDirection, StringComparison.Ordinal)
                && string.Equals(left.OptionType, right.OptionType, StringComparison.Ordinal);
        }
    }
}
