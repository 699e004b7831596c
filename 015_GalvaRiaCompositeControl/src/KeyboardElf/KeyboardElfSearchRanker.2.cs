/*
 * Filters and orders candidates for a keyboard lookup box against a typed keyword. Rank trims the
 * keyword and classifies it by its characters. It scores every item through ComputeScore, which
 * asks ScoreText for code, name and pinyin matches and keeps the best field, and it drops items
 * where nothing matched. The remaining items are sorted by a fixed market priority, then by score,
 * then by length and text tie-breakers chosen by the input kind, and the winning field and score
 * are written back onto each item. DetectBestMatchField reuses the same scoring only to report
 * which field matched.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.CompositeControl.KeyboardElf;

public static class KeyboardElfSearchRanker
{
    /// <summary>
    /// 搜索排序算法（基于市场类别分组 + 匹配质量的复合排序）
    /// </summary>
    public static IReadOnlyList<KeyboardElfItem> Rank(IEnumerable<KeyboardElfItem> items, string keyword)
    {
        // A null or padded keyword becomes trimmed text, so the blank test and every later
        // comparison see the same value.
        string normalizedKeyword = Normalize(keyword);

        // The projection is lazy and runs once, when the matched list is built; the index captured
        // there is the item's position in the input sequence.
        var normalized = items.Select(KeyboardElfPresentation.Normalize);
        // With no keyword nothing is scored or filtered: items come back in input order and
        // MatchField and MatchScore are not written.
        if (string.IsNullOrWhiteSpace(normalizedKeyword))
            return normalized.ToList();

        // Example: "60" is OneOrTwoDigits, "600" is ThreeDigits and "rb2505" is Mixed. The kind
        // decides right-aligned code matching in ComputeScore and the tie-breakers after the
        // score. Market priority is the first sort key, so score only orders items that share a
        // priority value: an ordinary futures hit scoring 5000 still comes before an option
        // scoring 12000. LINQ ordering is stable, so any remaining ties keep input order.
        var inputKind = ClassifyInput(normalizedKeyword);

        // 1. 匹配计算
        var matched = normalized
            .Select((item, index) => new
            {
                Item = item,
                Index = index,
                Score = ComputeScore(item, normalizedKeyword, inputKind)
            })
            .Where(x => x.Score.BestScore > int.MinValue)
            .ToList();

        // 2. 先按市场大类优先级，再按匹配得分，最后按输入类型决定的次序排序
        var grouped = inputKind switch
        {
            InputKind.OneOrTwoDigits => matched
                .OrderBy(x => GetMarketPriority(x.Item))
                .ThenByDescending(x => x.Score.BestScore)
                .ThenBy(x => x.Item.Pinyin.Length)
                .ThenBy(x => SortText(x.Item.CodeText).Length)
                .ThenBy(x => SortText(x.Item.CodeText)),
            InputKind.ThreeDigits or InputKind.ManyDigits => matched
                .OrderBy(x => GetMarketPriority(x.Item))
                .ThenByDescending(x => x.Score.BestScore)
                .ThenBy(x => PaddedCodeText(x.Item.CodeText).Length)
                .ThenBy(x => PaddedCodeText(x.Item.CodeText)),
            InputKind.FewLetters or InputKind.ManyLetters => matched
                .OrderBy(x => GetMarketPriority(x.Item))
                .ThenByDescending(x => x.Score.BestScore)
                .ThenBy(x => x.Item.Pinyin.Length)
                .ThenBy(x => SortText(x.Item.Pinyin))
                .ThenBy(x => SortText(x.Item.CodeText)),
            _ => matched
                .OrderBy(x => GetMarketPriority(x.Item))
                .ThenByDescending(x => x.Score.BestScore)
                .ThenBy(x => SortText(x.Item.CodeText).Length)
                .ThenBy(x => SortText(x.Item.CodeText))
                .ThenBy(x => SortText(x.Item.Name))
                .ThenBy(x => x.Index)
        };

        // 3. 记录匹配字段
        return grouped.Select(x =>
        {
            // The stored score includes the category, main-contract and favorite bonuses, not just
            // the text tier.
            x.Item.MatchField = x.Score.BestField;
            x.Item.MatchScore = x.Score.BestScore;
            return x.Item;
        }).ToList();
    }

    /// <summary>
    /// Uses the Mixed kind, so a digit keyword is matched against codes from the left, not from the
    /// right as in Rank. A blank keyword yields None, and bonuses are added after the field is
    /// chosen, so they never change the answer.
    /// </summary>
    public static KeyboardElfMatchField DetectBestMatchField(KeyboardElfItem item, string keyword)
    {
        var normalized = Normalize(keyword);
        return ComputeScore(item, normalized, InputKind.Mixed).BestField;
    }

    // ========================================
    // 输入类型分类
    // ========================================
    private enum InputKind
    {
        OneOrTwoDigits,    // 1-2位数字
        ThreeDigits,       // 3位数字
        ManyDigits,        // 4位及以上
        FewLetters,        // 1-3字母
        ManyLetters,       // 4字母及以上
        Mixed              // 混合（中文/英文+数字）
    }

    /// <summary>
    /// char.IsDigit and char.IsLetter follow Unicode categories, so a keyword made only of Chinese
    /// characters counts as letters here. Any mix of classes, including an inner space, is Mixed.
    /// </summary>
    private static InputKind ClassifyInput(string keyword)
    {
        if (string.IsNullOrEmpty(keyword))
            return InputKind.Mixed;

        bool allDigits = keyword.All(char.IsDigit);
        bool allLetters = keyword.All(char.IsLetter);

        if (allDigits)
        {
            return keyword.Length switch
            {
                1 or 2 => InputKind.OneOrTwoDigits,
                3 => InputKind.ThreeDigits,
                _ => InputKind.ManyDigits
            };
        }
        if (allLetters)
        {
            return keyword.Length > 3 ? InputKind.ManyLetters : InputKind.FewLetters;
        }
        return InputKind.Mixed;
    }

    // ========================================
    // 市场大类优先级
    // 数值越小越靠前显示
    // ========================================
    private static int GetMarketPriority(KeyboardElfItem item)
    {
        // Resulting ranges: ordinary futures 10–18, index futures 60–68, futures and commodity
        // indices 110, the other tabs 200–500, securities 600–1500, and 2000 for anything else.
        return item.Category switch
        {
            // 第1优先：期货及指数（含股指期货）
            KeyboardElfTabKind.Futures => GetFuturesDetailPriority(item),
            // 第2优先：套利
            KeyboardElfTabKind.Arbitrage => 200,
            // 第3优先：期权
            KeyboardElfTabKind.Options => 300,
            // 第4优先：海外行情
            KeyboardElfTabKind.Overseas => 400,
            // 第5优先：外汇
            KeyboardElfTabKind.ForeignExchange => 500,
            // 第6优先：证券现货（沪深A、B、C等）
            KeyboardElfTabKind.Securities => GetSecuritiesDetailPriority(item),
            _ => 2000
        };
    }

    /// <summary>
    /// The index test runs first, so a market that passes both tests gets 110.
    /// </summary>
    private static int GetFuturesDetailPriority(KeyboardElfItem item)
    {
        var mkt = item.Market;

        // 期货指数、商品指数
        if (mkt.IsFuturesIndex() || mkt == Markets.CommodityIndex)
            return 110;

        // 股指期货
        if (mkt.IsIndexFuture())
            return 60 + GetFuturesContractSubOffset(item);

        // 普通期货（商品期货等）
        return 10 + GetFuturesContractSubOffset(item);
    }

    // 合约类型：主力 > 9999 > 8888 > 普通 > 7777
    private static int GetFuturesContractSubOffset(KeyboardElfItem item)
    {
        // Offsets 0, 2, 4, 6 and 8 stay inside each 10-wide band; a main contract gets 0 whatever
        // its code.
        if (item.IsMainContract)
            return 0;

        // A null code is treated as empty and falls through to the ordinary offset, 6.
        string code = item.CodeText ?? string.Empty;
        // Tests run in this order, so a code containing both 9999 and 8888 gets 2.
        if (code.Contains("9999")) return 2;
        if (code.Contains("8888")) return 4;
        if (code.Contains("7777")) return 8;
        return 6;
    }

    private static int GetSecuritiesDetailPriority(KeyboardElfItem item)
    {
        var mkt = item.Market;

        // The first test that matches wins, so the order of these lines sets precedence for a
        // market that satisfies several predicates.
        if (mkt == Markets.ShanghaiStockA || mkt == Markets.ShanghaiCDR) return 600;
        if (mkt == Markets.ShenzhenStockA || mkt == Markets.ShenzhenCDR) return 610;
        if (mkt == Markets.USTM || mkt.IsOneOfNewThreeOrBeiJing()) return 620;
        if (mkt == Markets.ShanghaiRisk) return 630;
        if (mkt == Markets.QuitArrange) return 640;
        if (mkt.CanSupportLeadIndex()) return 700;
        if (mkt == Markets.ShenWanIndex || mkt == Markets.JalsavanIndex || mkt == Markets.JalsavanTreeIndustry) return 710;
        if (mkt.IsOneOfFund()) return 800;
        if (mkt.IsOneOfStockB()) return 900;
        if (mkt.IsOneofBonds()) return 1000;
        if (mkt.IsOneOfHongkong()) return 1100;
        if (mkt.IsOneOfUsa()) return 1200;
        return 1500;
    }

    private static int GetSecuritiesMarketGroup(KeyboardElfItem item)
    {
        if (item.Category != KeyboardElfTabKind.Securities)
            return 0;

        var mkt = item.Market;

        if (mkt == Markets.ShanghaiStockA || mkt == Markets.ShanghaiRisk || mkt == Markets.QuitArrange || mkt == Markets.ShanghaiCDR)
            return 1;
        if (mkt == Markets.ShenzhenStockA || mkt == Markets.ShenzhenCDR)
            return 2;
        if (mkt == Markets.USTM)
            return 3;

        return 4;
    }

    /// <summary>
    /// A five-digit numeric code gets a trailing zero so it has the same length as six-digit codes.
    /// For example, "00700" becomes "007000" and is compared by text with "600000", instead of
    /// sorting ahead of it by length alone.
    /// </summary>
    private static string PaddedCodeText(string codeText)
    {
        string text = SortText(codeText);

        if (text.Length == 5 && text.All(char.IsDigit))
        {
            return text + "0";
        }

        return text;
    }

    private static string Normalize(string keyword)
    {
        return SortText(keyword?.Trim());
    }

    private static string SortText(string text)
    {
        // Null becomes empty, so the length and ordering keys never receive null.
        return text?.Trim() ?? string.Empty;
    }

    // ========================================
    // 匹配计算
    // ========================================
    private static (int BestScore, KeyboardElfMatchField BestField) ComputeScore(KeyboardElfItem item, string keyword, InputKind inputKind)
    {
        // Rank returns earlier on a blank keyword, so only DetectBestMatchField reaches this, and
        // it reports no field.
        if (string.IsNullOrWhiteSpace(keyword))
            return (0, KeyboardElfMatchField.None);

        // Right-aligned matching applies only when the keyword is all digits and the code itself
        // starts with a digit.
        bool codePrefix = inputKind is InputKind.OneOrTwoDigits or InputKind.ThreeDigits or InputKind.ManyDigits;

        var codeSortText = SortText(item.CodeText);
        // Digit-led codes get the highest tiers of any field, so a numeric keyword that hits such
        // a code outranks a name hit. Letter-led codes such as "rb2505" use lower tiers and are
        // matched from the left.
        var codeScore = codeSortText.Length > 0 && char.IsDigit(codeSortText[0])
            ? ScoreText(item.CodeText, keyword, 12000, 10200, 9000, codePrefix)
            : ScoreText(item.CodeText, keyword, 7100, 6500, 5900);
        var nameScore = ScoreText(item.Name, keyword, 9800, 8400, 6000);
        // Both pinyin forms report as the Pinyin field; Math.Max stays int.MinValue only if
        // neither of them matched.
        var pinyinScore = Math.Max(
            ScoreText(item.Pinyin, keyword, 7600, 7000, 5000),
            ScoreText(item.AllPinyin, keyword, 6400, 5800, 5200));

        int bestScore = int.MinValue;
        KeyboardElfMatchField bestField = KeyboardElfMatchField.None;

        // Because replacement needs a strictly higher score, a tie favours code over name and name
        // over pinyin.
        UpdateBest(ref bestScore, ref bestField, codeScore, KeyboardElfMatchField.Code);
        UpdateBest(ref bestScore, ref bestField, nameScore, KeyboardElfMatchField.Name);
        UpdateBest(ref bestScore, ref bestField, pinyinScore, KeyboardElfMatchField.Pinyin);

        // int.MinValue means no field matched; Rank removes these items, so they get no bonus.
        if (bestScore == int.MinValue)
            return (bestScore, bestField);

        // Within one market priority all items share a category, so only the main-contract and
        // favorite bonuses shift their order; together with the category the bonus is at most 220
        // + 140 + 40 = 400.
        var finalScore = bestScore;

        // 市场类别加分
        finalScore += item.Category switch
        {
            KeyboardElfTabKind.Futures => 220,
            KeyboardElfTabKind.Options => 180,
            KeyboardElfTabKind.Arbitrage => 150,
            KeyboardElfTabKind.Overseas => 120,
            KeyboardElfTabKind.ForeignExchange => 100,
            KeyboardElfTabKind.Securities => 80,
            KeyboardElfTabKind.Other => 60,
            _ => 0
        };

        if (item.IsMainContract)
            finalScore += 140;
        if (item.IsFavorite)
            finalScore += 40;

        return (finalScore, bestField);
    }

    /// <summary>
    /// Returns the exact, prefix or contains tier, or int.MinValue when the text is blank or lacks
    /// the keyword. Every test ignores case.
    /// </summary>
    private static int ScoreText(string source, string keyword, int exactScore, int prefixScore, int containsScore, bool rightAlign = false)
    {
        var text = SortText(source);
        if (string.IsNullOrWhiteSpace(text))
            return int.MinValue;

        if (string.Equals(text, keyword, StringComparison.OrdinalIgnoreCase))
            return exactScore;

        // A match that ends at the end of the code counts like a prefix; otherwise the last
        // occurrence is found and penalised by the characters that follow it.
        if (rightAlign)
        {
            if (text.EndsWith(keyword, StringComparison.OrdinalIgnoreCase))
                return prefixScore;

            var rightIndex = text.LastIndexOf(keyword, StringComparison.OrdinalIgnoreCase);
            if (rightIndex >= 0)
            {
                var suffixLength = text.Length - rightIndex - keyword.Length;
                // Example: "600" in "600001" does not end the code; the last index is 0 and three
                // characters follow, giving 9000 - 30 = 8970. The penalty stops at 120.
                return containsScore - (Math.Min(suffixLength, 12) * 10);
            }

            return int.MinValue;
        }

        if (text.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
            return prefixScore;

        var index = text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
        // Example: "2505" in "rb2505" starts at index 2, giving 5900 - 20 = 5880. Positions beyond
        // 12 cost no more.
        if (index >= 0)
            return containsScore - (Math.Min(index, 12) * 10);

        return int.MinValue;
    }

    private static void UpdateBest(ref int bestScore, ref KeyboardElfMatchField bestField, int candidateScore, KeyboardElfMatchField candidateField)
    {
        if (candidateScore > bestScore)
        {
            bestScore = candidateScore;
            bestField = candidateField;
        }
    }
}
