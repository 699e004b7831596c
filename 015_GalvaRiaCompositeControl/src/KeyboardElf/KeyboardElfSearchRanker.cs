/*
 * Ranks keyboard search candidates against a typed keyword. Rank first normalizes the items and
 * merges those that share a presentation key. FindMatch then picks each item's best hit among
 * code, name and spelling fields, using previous names only when nothing current matched, and
 * items without a hit are dropped. Ordering starts with exact hits, market priority among exact
 * hits, then match priority and position. Tie-breakers follow that depend on the keyword's shape
 * from ClassifyInput, then board, code and market text. The winning match is written back onto
 * each returned item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.CompositeControl.KeyboardElf
{
    public static class KeyboardElfSearchRanker
    {
        /// <summary>
        /// The keyword is trimmed first. A blank or null keyword returns every item normalized in
        /// input order, with no merging and no match fields set. Otherwise only matched items come
        /// back, and because LINQ ordering is stable, items tied on every key keep their input
        /// order.
        /// </summary>
        public static IReadOnlyList<KeyboardElfItem> Rank(
            IEnumerable<KeyboardElfItem> items,
            string keyword)
        {
            string normalizedKeyword = SortText(keyword);
            if (string.IsNullOrWhiteSpace(normalizedKeyword))
            {
                return items
                    .Select(KeyboardElfPresentation.Normalize)
                    .ToList();
            }

            // Digit-only keywords make FindMatch search from the end of each text, so the keyword
            // 519 against code 600519 is found at index 3 and gets position 6-3-3 = 0, a suffix
            // hit.
            var inputKind = ClassifyInput(normalizedKeyword);
            bool numeric = inputKind is
                InputKind.OneOrTwoDigits or
                InputKind.ThreeDigits or
                InputKind.ManyDigits;

            // Grouping is case-insensitive on the presentation key, so duplicate entries for one
            // security collapse into a single candidate before matching.
            var matched = items
                .Select(KeyboardElfPresentation.Normalize)
                .GroupBy(KeyboardElfPresentation.BuildItemKey, StringComparer.OrdinalIgnoreCase)
                .Select(MergeNames)
                .Select(item =>
                {
                    var match = FindMatch(item, normalizedKeyword, numeric);
                    // When the hit came through a previous name, the first spelling of that old
                    // name drives the spelling-length and spelling-text tie-breaks instead of the
                    // item's current spelling.
                    string sortPinyin = match.PreviousName != null
                        ? KeyboardElfPresentation.ResolveNameSpelling(match.PreviousName).FirstSpell
                        : item.Pinyin;
                    // ComparableCode depends on inputKind, so the sort code can differ from
                    // CodeText.
                    return (Item: item, Match: match, SortCode: ComparableCode(item, inputKind), SortPinyin: SortText(sortPinyin));
                })
                .Where(x => x.Match.Field != KeyboardElfMatchField.None);

            // Exact hits lead. Only among exact hits does market priority outrank field priority:
            // two exact code hits, both Priority 0, in markets ranked 200 and 900 sort in that
            // order. For non-exact hits this key is 0, so Priority and then Position decide.
            var ordered = matched
                .OrderByDescending(x => x.Match.IsExact)
                .ThenBy(x => x.Match.IsExact ? GetMarketPriority(x.Item) : 0)
                .ThenBy(x => x.Match.Priority)
                .ThenBy(x => x.Match.Position);

            // Each case appends keys after the shared ones above. Mixed input, for example letters
            // combined with digits or non-ASCII text, takes the default branch.
            switch (inputKind)
            {
                // For one or two digits, shorter spellings come first, then the code.
                case InputKind.OneOrTwoDigits:
                    ordered = ordered
                        .ThenBy(x => x.SortPinyin.Length)
                        .ThenBy(x => x.SortCode, StringComparer.OrdinalIgnoreCase);
                    break;
                case InputKind.ThreeDigits:
                    ordered = ordered
                        .ThenBy(x => GetMarketPriority(x.Item))
                        .ThenBy(x => x.SortCode, StringComparer.OrdinalIgnoreCase);
                    break;
                case InputKind.ManyDigits:
                    ordered = ordered
                        .ThenBy(x => x.SortCode, StringComparer.OrdinalIgnoreCase);
                    break;
                // For up to three letters, functions and blocks lead, then the two market groups,
                // then everything else, before spelling length and text.
                case InputKind.FewLetters:
                    ordered = ordered
                        .ThenBy(x => GetShortLetterMarketGroup(x.Item))
                        .ThenBy(x => x.SortPinyin.Length)
                        .ThenBy(x => x.SortPinyin, StringComparer.OrdinalIgnoreCase);
                    break;
                // Longer letter input ranks by spelling length and text before market priority and
                // code.
                case InputKind.ManyLetters:
                    ordered = ordered
                        .ThenBy(x => x.SortPinyin.Length)
                        .ThenBy(x => x.SortPinyin, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(x => GetMarketPriority(x.Item))
                        .ThenBy(x => x.SortCode, StringComparer.OrdinalIgnoreCase);
                    break;
                default:
                    ordered = ordered
                        .ThenBy(x => GetMarketPriority(x.Item));
                    break;
            }

            // These final keys apply to every input kind. Comparing the market's string form keeps
            // the order deterministic when code and board tie across markets.
            return ordered
                .ThenBy(x => GetStockBoardPriority(x.Item))
                .ThenBy(x => x.SortCode, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Item.Market.ToString(), StringComparer.OrdinalIgnoreCase)
                .Select(x =>
                {
                    x.Item.MatchedPreviousName = x.Match.PreviousName;
                    x.Item.MatchField = x.Match.Field;
                    // Exact hits start at 100000 and others at 10000, minus 1000 per priority step
                    // and the position capped at 999. An exact code hit at position 0 scores
                    // 100000; a non-exact name hit (priority 1) at position 3 scores 10000-1000-3
                    // = 8997. Priorities reach at most 5 here, so scores stay positive.
                    x.Item.MatchScore = (x.Match.IsExact ? 100000 : 10000)
                        - x.Match.Priority * 1000
                        - Math.Min(x.Match.Position, 999);
                    return x.Item;
                })
                .ToList();
        }

        /// <summary>
        /// The representative is the first item with a verified current name, or the group's first
        /// item if none is verified. Its name variants become the case-insensitive union over the
        /// whole group. Previous names are the union of all members' previous names. When the
        /// representative is verified and in an equity stock market, unverified members' differing
        /// names are added as well. Blank entries and the representative's own name are removed.
        /// The representative is mutated and returned; the other members are not returned.
        /// </summary>
        private static KeyboardElfItem MergeNames(IGrouping<string, KeyboardElfItem> group)
        {
            KeyboardElfItem current = group
                .OrderByDescending(item => item.IsCurrentNameVerified)
                .First();

            current.CurrentNameVariants = group
                .SelectMany(item => item.CurrentNameVariants)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            current.PreviousNames = group
                .SelectMany(item => item.PreviousNames
                    .Concat(current.IsCurrentNameVerified &&
                        current.Market.IsEquityStockMarket() &&
                        !item.IsCurrentNameVerified &&
                        item.Name != current.Name
                            ? new[] { item.Name }
                            : Array.Empty<string>()))
                .Where(name => !string.IsNullOrWhiteSpace(name) && name != current.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return current;
        }

        /// <summary>
        /// Uses the same field search as Rank for one item, with numeric set when the trimmed
        /// keyword is all digits. A null or blank keyword yields None because FindMatch returns
        /// early on an empty keyword.
        /// </summary>
        public static KeyboardElfMatchField DetectBestMatchField(KeyboardElfItem item, string keyword)
        {
            string normalizedKeyword = SortText(keyword);
            bool numeric = normalizedKeyword.Length > 0 &&
                normalizedKeyword.All(char.IsAsciiDigit);

            return FindMatch(item, normalizedKeyword, numeric).Field;
        }

        private enum InputKind
        {
            OneOrTwoDigits,
            ThreeDigits,
            ManyDigits,
            FewLetters,
            ManyLetters,
            Mixed
        }

        /// <summary>
        /// Examples: "60" is OneOrTwoDigits, "600" ThreeDigits, "abc" FewLetters, "abcd"
        /// ManyLetters, and "a1" Mixed. Letters outside ASCII also give Mixed. An empty string
        /// would satisfy All and come out as ManyDigits, which is why Rank rejects blank keywords
        /// before calling this.
        /// </summary>
        private static InputKind ClassifyInput(string keyword)
        {
            if (keyword.All(char.IsAsciiDigit))
            {
                return keyword.Length switch
                {
                    1 or 2 => InputKind.OneOrTwoDigits,
                    3 => InputKind.ThreeDigits,
                    _ => InputKind.ManyDigits
                };
            }

            if (keyword.All(char.IsAsciiLetter))
            {
                return keyword.Length > 3 ? InputKind.ManyLetters : InputKind.FewLetters;
            }

            return InputKind.Mixed;
        }

        /// <summary>
        /// Lower Priority and Position rank better. Field None means no hit, and PreviousName is
        /// set only for hits on an old name.
        /// </summary>
        private readonly record struct Match(
            bool IsExact,
            int Priority,
            int Position,
            KeyboardElfMatchField Field,
            string? PreviousName = null);

        /// <summary>
        /// Every candidate text goes through Consider, which keeps a single best hit. Any hit beats
        /// none, exact beats non-exact, then lower priority wins, then lower position; an equal
        /// later candidate does not replace the earlier one.
        /// </summary>
        private static Match FindMatch(KeyboardElfItem item, string keyword, bool numeric)
        {
            var best = new Match(false, int.MaxValue, int.MaxValue, KeyboardElfMatchField.None);

            if (keyword.Length == 0)
            {
                return best;
            }

            // Hits are case-insensitive substrings of the trimmed text. For digit keywords the
            // last occurrence counts, and position is the number of characters after it; otherwise
            // position is the first index.
            void Consider(
                string? source,
                int priority,
                KeyboardElfMatchField field,
                bool allowExact = true,
                string? previousName = null)
            {
                string text = SortText(source);
                int index = numeric
                    ? text.LastIndexOf(keyword, StringComparison.OrdinalIgnoreCase)
                    : text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);

                if (index < 0)
                {
                    return;
                }

                // A hit whose length equals the text's length must cover the whole text, so this
                // means full equality. Full-spelling sources pass allowExact false and never count
                // as exact.
                bool exact = allowExact && text.Length == keyword.Length;
                int position = numeric
                    ? text.Length - index - keyword.Length
                    : index;

                if (best.Field == KeyboardElfMatchField.None ||
                    (exact && !best.IsExact) ||
                    (exact == best.IsExact && (priority < best.Priority ||
                        (priority == best.Priority && position < best.Position))))
                {
                    best = new Match(exact, priority, position, field, previousName);
                }
            }

            // A code starting with a digit gets priority 0, ahead of names. Other codes get 3,
            // between the short spelling (2) and the full spelling (4).
            void ConsiderCode(string? code)
            {
                string text = SortText(code);
                Consider(
                    text,
                    text.Length > 0 && char.IsAsciiDigit(text[0]) ? 0 : 3,
                    KeyboardElfMatchField.Code);
            }

            int IndexIn(string text)
            {
                return text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
            }

            (string Name, string Pinyin, string AllPinyin, int Position, int Order) ResolveAlias(string name, int order)
            {
                // Takes the earliest forward index of the keyword across the old name and its two
                // spellings, or int.MaxValue when none contains it. This search is untrimmed and
                // forward even for digit keywords.
                var (pinyin, allPinyin) = KeyboardElfPresentation.ResolveNameSpelling(name);
                int position = new[] { IndexIn(name), IndexIn(pinyin), IndexIn(allPinyin) }
                    .Where(value => value >= 0)
                    .DefaultIfEmpty(int.MaxValue)
                    .Min();
                return (name, pinyin, allPinyin, position, order);
            }

            // The Code value's string form is tried only when it is valid and differs from
            // CodeText, because an equal string would give the same hit.
            ConsiderCode(item.CodeText);
            if (Code.IsGood(item.Code) &&
                !string.Equals(item.CodeText, item.Code.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                ConsiderCode(item.Code.ToString());
            }

            // Name hits rank 1, the short spelling 2 and the full spelling 4, never exact.
            Consider(item.Name, 1, KeyboardElfMatchField.Name);
            Consider(item.Pinyin, 2, KeyboardElfMatchField.Pinyin);
            Consider(item.AllPinyin, 4, KeyboardElfMatchField.Pinyin, allowExact: false);

            // Each current name variant is scored exactly like the main name and its spellings.
            foreach (string currentName in item.CurrentNameVariants)
            {
                var (alternatePinyin, alternateAllPinyin) =
                    KeyboardElfPresentation.ResolveNameSpelling(currentName);
                Consider(currentName, 1, KeyboardElfMatchField.Name);
                Consider(alternatePinyin, 2, KeyboardElfMatchField.Pinyin);
                Consider(alternateAllPinyin, 4, KeyboardElfMatchField.Pinyin, allowExact: false);
            }

            // Previous names are skipped whenever a current field matched, even if only weakly.
            if (best.Field != KeyboardElfMatchField.None)
            {
                return best;
            }

            // Only the previous name with the earliest hit is scored, with ties going to list
            // order. Its spellings get priorities 4 and 5, below the same fields on a current
            // name.
            var previous = item.PreviousNames
                .Select((name, order) => ResolveAlias(name, order))
                .Where(alias => alias.Position != int.MaxValue)
                .OrderBy(alias => alias.Position)
                .ThenBy(alias => alias.Order)
                .ToArray();

            if (previous.Length > 0)
            {
                Consider(previous[0].Name, 1, KeyboardElfMatchField.Name, previousName: previous[0].Name);
                Consider(previous[0].Pinyin, 4, KeyboardElfMatchField.Pinyin, previousName: previous[0].Name);
                Consider(previous[0].AllPinyin, 5, KeyboardElfMatchField.Pinyin, allowExact: false, previousName: previous[0].Name);
            }

            return best;
        }

        /// <summary>
        /// Lower values sort first: functions 0, blocks 100, and the listed main markets 200, or
        /// 201 when the name starts with ST or *ST. Other markets are tiered by their market code
        /// string, with unlisted codes at 1700. In the two-way split, a code starting with 9 or 2
        /// gets 601; all other codes get 202.
        /// </summary>
        private static int GetMarketPriority(KeyboardElfItem item)
        {
            if (item.Kind == KeyboardElfCandidateKind.Function)
            {
                return 0;
            }

            if (item.Kind == KeyboardElfCandidateKind.Block)
            {
                return 100;
            }

            Market market = item.Market;
            if (market.IsOneOf(
                Markets.ShanghaiStockA,
                Markets.ShenzhenStockA,
                Markets.ShanghaiCDR,
                Markets.ShenzhenCDR,
                Markets.USTM))
            {
                return item.Name.StartsWith("ST", StringComparison.OrdinalIgnoreCase) ||
                    item.Name.StartsWith("*ST", StringComparison.OrdinalIgnoreCase)
                        ? 201
                        : 200;
            }

            return market.ToString() switch
            {
                "URFA" or "USWS" => 100,
                "USHT" => 201,
                "USHP" or "USZP" => SortText(item.CodeText).StartsWith('9') ||
                    SortText(item.CodeText).StartsWith('2') ? 601 : 202,
                "USHI" or "USZI" or "URFI" => 300,
                "UIFI" or "UIFF" or "UIFB" => 400,
                "USHJ" or "USZJ" => 500,
                "USHB" or "USZB" => 600,
                "UHKI" or "UHKM" or "UHKG" or "UHKW" or "UHKT" or "UHKD" or "UHKB" or "UHKP" or
                "USKI" or "USKM" or "USKG" or "USKT" or "USKD" or "USKB" or
                "UZKI" or "UZKM" or "UZKG" or "UZKT" or "UZKD" or "UZKB" => 700,
                "USHD" or "USZD" => 800,
                "UNYI" or "UNYN" or "UNYA" or "UNYC" or "UNYP" or
                "UNQI" or "UNQQ" or "UNQS" or "UNQB" or "UNQP" or "UNQE" or
                "UUSD" or "UUSA" => 900,
                "UFXI" or "UFXB" or "UFXC" or "UFXR" => 1000,
                "UCFI" or "UCFS" or "UCFD" or "UCFZ" or "UDEF" or "UGFI" or "UGFF" or
                "USGG" or "UCFT" or "UDLO" or "UCFL" or "UZCO" or "UCFX" or "UGFO" => 1100,
                "USTI" or "USTA" or "USTB" or "USTT" => 1200,
                "UZZI" => 1300,
                "UHFI" or "UHFF" or "UHFS" or "UHFR" or "UHFZ" => 1400,
                "UCMS" or "UCMN" or "UCMC" or "UFIS" or "UCTF" or "UNXF" or "UCXF" or "UMEF" or "UCVI" => 1500,
                "UFII" or "UFIA" or "UFIH" or "UFIK" => 1600,
                _ => 1700
            };
        }

        /// <summary>
        /// Functions come first (-2) and blocks next (-1). Each of the two named market sets gets
        /// its own group, 0 and 1, and every other market is 2.
        /// </summary>
        private static int GetShortLetterMarketGroup(KeyboardElfItem item)
        {
            if (item.Kind == KeyboardElfCandidateKind.Function)
            {
                return -2;
            }

            if (item.Kind == KeyboardElfCandidateKind.Block)
            {
                return -1;
            }

            if (item.Market.IsOneOf(Markets.ShanghaiStockA, Markets.ShanghaiCDR, Markets.ShanghaiRisk))
            {
                return 0;
            }

            if (item.Market.IsOneOf(Markets.ShenzhenStockA, Markets.ShenzhenCDR))
            {
                return 1;
            }

            return 2;
        }

        /// <summary>
        /// Group 0 markets get 0. Group 1 markets are split by code prefix: 300750 gets 3, 002xxx
        /// and 003xxx get 2, and 000001 gets 1. Everything else gets 4.
        /// </summary>
        private static int GetStockBoardPriority(KeyboardElfItem item)
        {
            if (GetShortLetterMarketGroup(item) == 0)
            {
                return 0;
            }

            if (GetShortLetterMarketGroup(item) == 1)
            {
                string code = SortText(item.CodeText);
                if (code.StartsWith("30", StringComparison.Ordinal))
                {
                    return 3;
                }

                if (code.StartsWith("002", StringComparison.Ordinal) ||
                    code.StartsWith("003", StringComparison.Ordinal))
                {
                    return 2;
                }

                return 1;
            }

            return 4;
        }

        /// <summary>
        /// Apart from the padding case below, this returns the trimmed CodeText unchanged; for
        /// example, bond code 12345 under ManyDigits input becomes 123450.
        /// </summary>
        private static string ComparableCode(KeyboardElfItem item, InputKind inputKind)
        {
            string code = SortText(item.CodeText);

            if (inputKind == InputKind.ManyDigits &&
                code.Length == 5 &&
                code.All(char.IsAsciiDigit) &&
                item.ProductClass == ProductClass.Bond)
            {
                // 代码匹配时，五位码的债券与六位码的股票按股票代码比较。
                return code + "0";
            }

            return code;
        }

        /// <summary>
        /// Null becomes empty and surrounding whitespace is removed. Case is left as is, so callers
        /// pass ignore-case comparisons explicitly.
        /// </summary>
        private static string SortText(string? text)
        {
            return text?.Trim() ?? string.Empty;
        }
    }
}
