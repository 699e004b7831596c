/*
 * Turns raw candidates into what the keyboard search panel shows. Item factories and Normalize
 * fill in missing identity fields and classify each item into a category, and the Build*State
 * methods turn item lists into KeyboardElfViewState objects. Normalize mutates the item it
 * receives and returns the same instance; every public builder runs it first, so callers need not
 * pre-normalize. Search results are grouped into tabs by ResolveSearchTabKind, ordered by
 * SearchTabOrder and ranked by KeyboardElfSearchRanker. Favorites are matched through the string
 * keys built by BuildItemKey.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.KeyboardElf
{
    public static class KeyboardElfPresentation
    {
        /// <summary>
        /// Splits on the two-character bank word so that it always spells as YH or YINHANG, while
        /// the parts between are converted separately. Example: "A银行B" gives FirstSpell(A) + "YH" +
        /// FirstSpell(B).
        /// </summary>
        internal static (string FirstSpell, string FullSpell) ResolveNameSpelling(string name)
        {
            var tokens = name.Split("银行", StringSplitOptions.None);
            return (String.Join("YH", tokens.Select(PinYinClass.GetFirstSpell)),
                String.Join("YINHANG", tokens.Select(PinYinClass.GetAllSpell)));
        }

        /// <summary>
        /// True when current is a prefixed trading name and candidate starts with the rest after
        /// the prefix. Prefixes are tried in array order and the first match wins. The rest must be
        /// non-empty and start with a CJK ideograph (U+3400 to U+9FFF). Example: current "XD平安" and
        /// candidate "平安银行" give remaining "平安", so true; current "XD" alone gives false.
        /// </summary>
        internal static bool IsTradingNameVariant(string current, string candidate)
        {
            var prefix = new[] { "XD", "XR", "DR", "N" }
                .FirstOrDefault(value => current.StartsWith(value, StringComparison.Ordinal));
            if (prefix == null || current.Length <= prefix.Length)
                return false;

            var remaining = current.Substring(prefix.Length);
            var first = remaining[0];
            return first >= 0x3400 && first <= 0x9FFF
                && candidate.StartsWith(remaining, StringComparison.Ordinal);
        }

        public static KeyboardElfItem CreateFromCodeModel(GalvaRia.Model.CodeModel codeModel)
        {
            // A blank DisplayCode on the model falls back to the raw code string, replacing the
            // constructor's default.
            var item = new KeyboardElfItem(new Security(codeModel.MarketCode, codeModel.Code), codeModel.Name, codeModel.Pinyin)
            {
                DisplayCode = String.IsNullOrWhiteSpace(codeModel.DisplayCode) ? codeModel.Code : codeModel.DisplayCode,
                ProductClass = codeModel.ProductClass,
                AllPinyin = codeModel.AllPinyin
            };

            return Normalize(item);
        }

        public static KeyboardElfItem CreateFromSecurity(Security security, string name, string pinyin = "", string? displayCode = null)
        {
            var item = new KeyboardElfItem(security, name, pinyin)
            {
                DisplayCode = String.IsNullOrWhiteSpace(displayCode) ? security.Code.ToString() : displayCode
            };

            return Normalize(item);
        }

        [return: NotNull]
        public static KeyboardElfItem Normalize(KeyboardElfItem item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            // A good Security is the source for a missing Code and Market. Otherwise a good Market
            // plus a good Code rebuild the Security. A Code or Market that is already good is
            // never overwritten, even if it disagrees with Security.
            if (Security.IsGood(item.Security))
            {
                if (Code.IsNullOrBad(item.Code))
                    item.Code = item.Security.Code;

                if (Market.IsNullOrBad(item.Market))
                    item.Market = item.Security.Market;
            }
            else if (Market.IsGood(item.Market) && Code.IsGood(item.Code))
            {
                item.Security = new Security(item.Market, item.Code);
            }

            // Name falls back to DisplayCode, and DisplayCode can itself end up empty when the
            // code is bad.
            if (String.IsNullOrWhiteSpace(item.DisplayCode))
                item.DisplayCode = Code.IsGood(item.Code) ? item.Code.ToString() : String.Empty;

            if (String.IsNullOrWhiteSpace(item.Name))
                item.Name = item.DisplayCode;

            // Only None is inferred, and an explicit ProductClass is kept. Category is always
            // recomputed from it, overwriting any Category set earlier.
            if (item.ProductClass == ProductClass.None)
                item.ProductClass = InferProductClass(item.Market);

            item.Category = Classify(item.Market, item.ProductClass);

            // The main-contract lookup runs only for futures with a good Security. It never clears
            // a flag that is already true.
            if (!item.IsMainContract && item.Category == KeyboardElfTabKind.Futures && Security.IsGood(item.Security))
                item.IsMainContract = MainContractClass.Getinstance().IsMainContract(item.Security);

            return item;
        }

        /// <summary>
        /// Security candidates are keyed by market and code, and other candidates by kind and
        /// action id. Two functions with the same ActionId therefore share a key.
        /// </summary>
        public static string BuildItemKey(KeyboardElfItem item)
        {
            if (item.Kind != KeyboardElfCandidateKind.Security)
                return $"{item.Kind}:{item.ActionId}";

            return $"{item.Market}:{item.Code}";
        }

        public static string GetTabText(KeyboardElfTabKind tabKind)
        {
            return tabKind switch
            {
                KeyboardElfTabKind.All => "全部",
                KeyboardElfTabKind.Stock => "股票",
                KeyboardElfTabKind.Etf => "ETF",
                KeyboardElfTabKind.Futures => "期货",
                KeyboardElfTabKind.Options => "期权",
                KeyboardElfTabKind.Arbitrage => "套利",
                KeyboardElfTabKind.Overseas => "外盘",
                KeyboardElfTabKind.ForeignExchange => "外汇",
                KeyboardElfTabKind.Securities => "证券",
                KeyboardElfTabKind.Other => "其他",
                _ => String.Empty
            };
        }

        /// <summary>
        /// A null favoriteKeys marks every item as not favorite, and duplicate keys collapse in the
        /// set. Each item is normalized in place before its key is built, because the key depends
        /// on the filled-in Market and Code.
        /// </summary>
        public static void ApplyFavoriteState(IEnumerable<KeyboardElfItem> items, IEnumerable<string>? favoriteKeys)
        {
            var favoriteKeySet = favoriteKeys != null
                ? new HashSet<string>(favoriteKeys)
                : new HashSet<string>();

            foreach (var item in items)
            {
                var normalizedItem = Normalize(item);
                normalizedItem.IsFavorite = favoriteKeySet.Contains(BuildItemKey(normalizedItem));
            }
        }

        /// <summary>
        /// History items keep the caller's order and are not ranked. Only the empty history state
        /// carries an icon key.
        /// </summary>
        public static KeyboardElfViewState BuildHistoryState(IReadOnlyList<KeyboardElfItem> items)
        {
            var normalizedItems = NormalizeItems(items);
            if (normalizedItems.Count == 0)
            {
                return new KeyboardElfViewState
                {
                    Mode = KeyboardElfViewMode.Empty,
                    EmptyTitle = "暂无搜索记录",
                    EmptySubtitle = String.Empty,
                    EmptyIconKey = IconKeys.SpecialSearchHistoryEmptyState
                };
            }

            return new KeyboardElfViewState
            {
                Mode = KeyboardElfViewMode.Recent,
                HeaderText = "最近搜索",
                Items = normalizedItems
            };
        }

        public static KeyboardElfViewState BuildSearchState(IReadOnlyList<KeyboardElfItem> items, string keyword, KeyboardElfTabKind? preferredTab)
        {
            var normalizedItems = NormalizeItems(items);
            if (normalizedItems.Count == 0)
            {
                return new KeyboardElfViewState
                {
                    Mode = KeyboardElfViewMode.Empty,
                    EmptyTitle = "搜索的合约不存在",
                    EmptySubtitle = String.Empty
                };
            }

            // Items are grouped by search tab. availableTabs follows SearchTabOrder and lists only
            // tabs that have items.
            var groups = normalizedItems.ToLookup(ResolveSearchTabKind);
            var availableTabs = SearchTabOrder.Where(groups.Contains).ToList();
            // With one tab or none, no tab list is produced (Tabs stays empty) and all items are
            // ranked together. SelectedTab is that single tab, or null.
            if (availableTabs.Count <= 1)
            {
                var rankedItems = KeyboardElfSearchRanker.Rank(normalizedItems, keyword);
                return new KeyboardElfViewState
                {
                    Mode = KeyboardElfViewMode.Results,
                    SelectedTab = availableTabs.Count == 1 ? availableTabs[0] : null,
                    Items = rankedItems
                };
            }

            var selectedTab = KeyboardElfTabKind.All;
            // The preferred tab goes through the same mapping as the items, so a preferred
            // Securities or Overseas becomes Other. It is used only when it has items; otherwise
            // All is selected. Example: items in Stock and Futures with preferred Securities map
            // to Other, which is not available, so the result is All with tabs [All, Stock,
            // Futures].
            var normalizedPreferredTab = preferredTab.HasValue ? ResolveSearchTabKind(preferredTab.Value) : (KeyboardElfTabKind?)null;
            if (normalizedPreferredTab.HasValue
                && normalizedPreferredTab.Value != KeyboardElfTabKind.All
                && availableTabs.Contains(normalizedPreferredTab.Value))
            {
                selectedTab = normalizedPreferredTab.Value;
            }

            // Under All every item is ranked; otherwise only the selected group is ranked and
            // returned.
            var sourceItems = selectedTab == KeyboardElfTabKind.All
                ? normalizedItems
                : groups[selectedTab];
            var selectedItems = KeyboardElfSearchRanker.Rank(sourceItems, keyword);

            return new KeyboardElfViewState
            {
                Mode = KeyboardElfViewMode.Results,
                Tabs = new[] { KeyboardElfTabKind.All }.Concat(availableTabs).ToList(),
                SelectedTab = selectedTab,
                Items = selectedItems
            };
        }

        private static List<KeyboardElfItem> NormalizeItems(IReadOnlyList<KeyboardElfItem> items)
        {
            var normalizedItems = new List<KeyboardElfItem>(items.Count);
            foreach (var item in items)
                normalizedItems.Add(Normalize(item));

            return normalizedItems;
        }

        /// <summary>
        /// Checks run in the order options, arbitrage, futures. A market that matches none leaves
        /// None, so Normalize infers again on its next call.
        /// </summary>
        private static ProductClass InferProductClass(Market market)
        {
            if (MarketTypeExtension.IsOption(market))
                return market.IsStockOption() ? ProductClass.StockOption : ProductClass.Option;

            if (MarketTypeExtension.IsArbitrageMarket(market))
                return ProductClass.Arbitrage;

            if (IsFutureCategory(market))
                return ProductClass.Futures;

            return ProductClass.None;
        }

        /// <summary>
        /// Order of the search tabs after All. Securities and Overseas are absent because
        /// ResolveSearchTabKind maps them to Other.
        /// </summary>
        private static readonly KeyboardElfTabKind[] SearchTabOrder =
        {
            KeyboardElfTabKind.Stock,
            KeyboardElfTabKind.Etf,
            KeyboardElfTabKind.Futures,
            KeyboardElfTabKind.Options,
            KeyboardElfTabKind.Arbitrage,
            KeyboardElfTabKind.ForeignExchange,
            KeyboardElfTabKind.Other
        };

        /// <summary>
        /// The first match wins, so order matters: options and arbitrage come before everything
        /// else. Overseas futures become Overseas before the Futures check, even though
        /// IsFutureCategory also accepts them. A Fund product class counts as Securities.
        /// </summary>
        private static KeyboardElfTabKind Classify(Market market, ProductClass productClass)
        {
            if (productClass == ProductClass.StockOption
                || productClass == ProductClass.Option
                || market.IsOption())
                return KeyboardElfTabKind.Options;

            if (productClass == ProductClass.Arbitrage || market.IsArbitrageMarket())
                return KeyboardElfTabKind.Arbitrage;

            if (market.IsNotHomeFutures())
                return KeyboardElfTabKind.Overseas;

            if (market.IsOneOfForeign())
                return KeyboardElfTabKind.ForeignExchange;

            if (productClass == ProductClass.Futures || IsFutureCategory(market))
                return KeyboardElfTabKind.Futures;

            if (productClass == ProductClass.Fund || IsSecuritiesCategory(market))
                return KeyboardElfTabKind.Securities;

            return KeyboardElfTabKind.Other;
        }

        private static bool IsFutureCategory(Market market)
        {
            if (Market.IsNullOrBad(market))
                return false;

            return market.IsChinaFutures()
                || market.IsNotHomeFutures()
                || market.IsGoldMarket()
                || market == Markets.VIX;
        }

        private static bool IsSecuritiesCategory(Market market)
        {
            if (Market.IsNullOrBad(market))
                return false;

            return market.IsChinaStock()
                || market.IsEquityStockMarket()
                || market.IsOneOfHongkong()
                || market.IsOneOfUsa()
                || market.IsOneOfFund()
                || market.IsOneofBonds()
                || market.CanSupportLeadIndex()
                || market.IsOneOfNewThreeOrBeiJing();
        }

        /// <summary>
        /// Folds Securities and Overseas into Other for tab purposes; every other category maps to
        /// itself.
        /// </summary>
        private static KeyboardElfTabKind ResolveSearchTabKind(KeyboardElfTabKind category)
        {
            if (category == KeyboardElfTabKind.Securities || category == KeyboardElfTabKind.Overseas)
                return KeyboardElfTabKind.Other;

            return category;
        }

        /// <summary>
        /// Only security candidates in Securities are split into Etf or Stock, with the ETF check
        /// first; the remaining securities fall to Other. Function and Block items use their
        /// category alone.
        /// </summary>
        private static KeyboardElfTabKind ResolveSearchTabKind(KeyboardElfItem item)
        {
            if (item.Kind == KeyboardElfCandidateKind.Security
                && item.Category == KeyboardElfTabKind.Securities)
            {
                if (IsEtf(item.Market, item.Code))
                    return KeyboardElfTabKind.Etf;

                if (item.Market.IsEquityStockMarket()
                    || item.Market.IsOneOf(Markets.NewThreeBoardA, Markets.NewThreeBoardB))
                {
                    return KeyboardElfTabKind.Stock;
                }
            }

            return ResolveSearchTabKind(item.Category);
        }

        /// <summary>
        /// Only the three fund markets can hold ETFs. The code must parse with NumberStyles.None,
        /// so signs, spaces or letters give false. Leading zeros vanish in the parse, so "02800"
        /// becomes 2800.
        /// </summary>
        private static bool IsEtf(Market market, Code code)
        {
            if (!market.IsOneOf(Markets.ShanghaiFund, Markets.ShenzhenFund, Markets.HongkongFund)
                || !Int32.TryParse(code.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var numeric))
            {
                return false;
            }

            if (market == Markets.ShanghaiFund)
            {
                // Shanghai codes are matched by their thousands group. Example: 510300 / 1000 =
                // 510, which is in the list, so the result is true. 520500–520999 are matched
                // directly because only part of group 520 qualifies.
                var group = numeric / 1000;
                return group is 510 or 511 or 512 or 513
                    or 515 or 516 or 517 or 518
                    or 526 or 530
                    or 551 or 560 or 561 or 562 or 563
                    or 565 or 566 or 567
                    or 581
                    or 587 or 588 or 589
                    || numeric is >= 520500 and <= 520999;
            }

            if (market == Markets.ShenzhenFund)
                return numeric is >= 158000 and <= 159999 and not 159900;

            // The market left at this point is the Hong Kong fund market, matched by numeric
            // ranges after leading zeros are dropped.
            return numeric is >= 41500 and <= 41599
                or >= 82800 and <= 82849
                or >= 83000 and <= 83199
                or >= 83400 and <= 83599
                or >= 9000 and <= 9199
                or >= 9400 and <= 9499
                or >= 9800 and <= 9849
                or >= 2800 and <= 2849
                or >= 3000 and <= 3199
                or >= 3400 and <= 3599;
        }
    }
}
