/*
 * Supports the option T board's temporary-option mode. Expiry dates are read from quote fields
 * that can hold several date formats, and a field falls back to its sibling when it is missing.
 * When neither field is present, the date is filled in from `_codeDbExpiryMap`. The helpers also
 * count remaining days against a trade date fetched asynchronously and keyed to `_loadVersion`,
 * and they build the month and seed keys used to group contracts. The fixed quote-field lists, the
 * layout and scroll event handlers and the small record types complete the partial class.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaColor = Avalonia.Media.Color;
using CommunityToolkit.Mvvm.Collections;
using GalvaRia.Business;
using GalvaRia.Business.Options;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.UI;
using GalvaRia.UI.Controls;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.OptionT
{
    /// <summary>
    /// 期权T型报价台界面
    /// </summary>
    public sealed partial class OptionTBoard : UserControl
    {
        private static readonly TimeSpan TemporarySourceCacheTtl = TimeSpan.FromSeconds(30);

        /// <summary>
        /// 用数据库回表的到期日补齐期权数据
        /// 深交期权使用 option_expire_day（行权日），上交期权、商品期权使用 option_exercise_day（到期日）
        /// 新浪等数据源不提供到期日，需要从数据库补齐
        /// </summary>
        private void InjectCodeDbExpiryFields(Dictionary<Security, Dictionary<QuoteField, object>> dataCache)
        {
            // An empty map means there is nothing to inject, so the loop is skipped entirely.
            if (_codeDbExpiryMap.Count == 0) return;

            // Each security's field dictionary is modified in place, so callers see the injected
            // value in the same cache they passed in.
            foreach (var (security, fields) in dataCache)
            {
                var code = security.Code;
                // option_expire_day 和 option_exercise_day 都没有，需要从数据库补齐
                if (!fields.ContainsKey(QuoteFields.option_expire_day) &&
                    !fields.ContainsKey(QuoteFields.option_exercise_day) &&
                    _codeDbExpiryMap.TryGetValue(code.ToString(), out var dbExpiry))
                {
                    // The database value is written only under `option_exercise_day` and only when
                    // both date fields are absent, so a date the quote source supplied is never
                    // overwritten.
                    fields[QuoteFields.option_exercise_day] = dbExpiry;
                }
            }
        }

        /// <summary>
        /// 判断字段是否存在且非空
        /// </summary>
        private static bool HasMeaningfulField(IReadOnlyDictionary<QuoteField, object> fields, QuoteField key)
        {
            // A missing key or a null value counts as not meaningful.
            if (!fields.TryGetValue(key, out var value) || value == null)
            {
                return false;
            }

            var text = value.ToString() ?? string.Empty;
            // Whitespace and the placeholder "--" are treated as empty, so a field holding "--"
            // returns false.
            return !string.IsNullOrWhiteSpace(text) && text != "--";
        }

        /// <summary>
        /// 解析期权合约的到期日。
        /// 优先使用 option_expire_day，缺失时使用 option_exercise_day。
        /// </summary>
        private static bool TryGetExpireDate(IReadOnlyDictionary<QuoteField, object> fields, out DateTime result)
        {
            result = DateTime.MinValue;

            // `option_expire_day` falls back to `option_exercise_day` only when it is missing,
            // null or blank; a present but unparseable `option_expire_day` does not fall back here
            // and yields false.
            fields.TryGetValue(QuoteFields.option_expire_day, out var raw);
            if (raw == null || string.IsNullOrWhiteSpace(raw.ToString()))
            {
                fields.TryGetValue(QuoteFields.option_exercise_day, out raw);
            }

            if (raw == null)
            {
                return false;
            }

            var text = raw.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // yyyyMMdd
            if (DateTime.TryParseExact(text, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out result))
            {
                return true;
            }

            // yyyy-MM-dd
            if (DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out result))
            {
                return true;
            }

            // 兼容带时分秒的数字日期，截取前 8 位日期部分。
            if (long.TryParse(text, out var unix) && unix > 0)
            {
                // Numbers with more than 8 digits are divided by 1,000,000. A 14-digit
                // `yyyyMMddHHmmss` value keeps its first 8 digits this way and then parses as
                // `yyyyMMdd`.
                var normalized = unix > 99999999 ? unix / 1000000 : unix;
                if (DateTime.TryParseExact(normalized.ToString(), "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out result))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 获取全部交易所期权市场。
        /// 临时码表是全局临时行情，不能只看当前标的所属交易所。
        /// </summary>
        private static List<Market> GetTemporaryOptionMarkets()
        {
            // A new list of nine markets is built on every call, so callers may change it freely.
            return new List<Market>
            {
                Markets.SHANGFOption,
                Markets.SHENFOption,
                Markets.SHOption,
                Markets.ZZOption,
                Markets.ZZSOption,
                Markets.DLOption,
                Markets.DLSOption,
                Markets.IndexOption,
                Markets.GZOption
            };
        }

        /// <summary>
        /// 获取临时期权的种子日期，按市场选择优先字段，缺失时回退到另一日期字段。
        /// </summary>
        private static bool TryGetTemporarySeedDate(
            Security optionSecurity,
            IReadOnlyDictionary<QuoteField, object> fields,
            out DateTime result)
        {
            // Options in `SHANGFOption` and `SHENFOption` read `option_expire_day` first; every
            // other market reads `option_exercise_day` first.
            var primaryDateField = optionSecurity.Market.IsOneOf(Markets.SHANGFOption, Markets.SHENFOption)
                ? QuoteFields.option_expire_day
                : QuoteFields.option_exercise_day;

            if (TryParseOptionDateField(fields, primaryDateField, out result))
            {
                return true;
            }

            // The fallback is always the other date field, and it is tried whenever the primary is
            // missing or fails to parse.
            var fallbackDateField = primaryDateField == QuoteFields.option_exercise_day
                ? QuoteFields.option_expire_day
                : QuoteFields.option_exercise_day;

            return TryParseOptionDateField(fields, fallbackDateField, out result);
        }

        /// <summary>
        /// 构建按规则路由后的临时分组日期
        /// </summary>
        private static bool TryGetTemporaryGroupDate(
            Security optionSecurity,
            IReadOnlyDictionary<QuoteField, object> fields,
            OptionChainContext? chainContext,
            out DateTime result)
        {
            // Because `&&` binds tighter than `||`, this reads as (the target exists and is a
            // future or spot) or the option is an `IndexOption`. Either case prefers
            // `option_exercise_day`; otherwise `option_expire_day` is preferred.
            var primaryDateField = (chainContext?.TargetSecurity != null &&
                chainContext.TargetSecurity.Market.IsFutureOrSpot() ||
                optionSecurity.Market == Markets.IndexOption)
                ? QuoteFields.option_exercise_day
                : QuoteFields.option_expire_day;

            if (TryParseOptionDateField(fields, primaryDateField, out result))
            {
                return true;
            }

            var fallbackDateField = primaryDateField == QuoteFields.option_exercise_day
                ? QuoteFields.option_expire_day
                : QuoteFields.option_exercise_day;

            return TryParseOptionDateField(fields, fallbackDateField, out result);
        }

        /// <summary>
        /// 解析指定日期字段
        /// </summary>
        private static bool TryParseOptionDateField(
            IReadOnlyDictionary<QuoteField, object> fields,
            QuoteField key,
            out DateTime result)
        {
            result = DateTime.MinValue;
            // A missing key or a null value fails without attempting a parse.
            if (!fields.TryGetValue(key, out var value) || value == null)
            {
                return false;
            }

            return TryParseOptionDateText(value.ToString(), out result);
        }

        /// <summary>
        /// 解析日期文本，支持 yyyyMMdd、yyyy-MM-dd 与带时分秒的数字日期。
        /// </summary>
        private static bool TryParseOptionDateText(string? text, out DateTime result)
        {
            result = DateTime.MinValue;
            var value = text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Exact 8-digit dates are tried first, so plain `yyyyMMdd` text never reaches the
            // numeric branch.
            if (DateTime.TryParseExact(value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out result))
            {
                return true;
            }

            if (DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out result))
            {
                return true;
            }

            if (long.TryParse(value, out var number) && number > 0)
            {
                // Same truncation as in `TryGetExpireDate`: a 14-digit timestamp divided by
                // 1,000,000 leaves its `yyyyMMdd` prefix. Any result that is not a valid 8-digit
                // date fails.
                var normalized = number > 99999999 ? number / 1000000 : number;
                return DateTime.TryParseExact(normalized.ToString(), "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out result);
            }

            return false;
        }

        /// <summary>
        /// 刷新临时期权模式使用的交易日，失败时回退到服务器时间。
        /// </summary>
        private async Task RefreshTemporaryTradeDateAsync(int loadVersion)
        {
            try
            {
                var tradeDate = await TradeDate.GetTradeDateAsync();
                // If another load started while awaiting, `_loadVersion` has moved on, and the
                // stale result is dropped so it cannot overwrite the newer load's date.
                if (loadVersion == _loadVersion)
                {
                    _temporaryTradeDate = tradeDate.Date;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionTBoard] RefreshTemporaryTradeDateAsync 失败: {ex}");
                if (loadVersion == _loadVersion)
                {
                    // The server date is used only when the trade-date lookup throws, and it is
                    // again guarded by the load version.
                    _temporaryTradeDate = DateTimeService.ServerTime.Date;
                }
            }
        }

        /// <summary>
        /// 计算距到期日的剩余天数
        /// </summary>
        private int GetTemporaryLeftDays(DateTime expiryDate)
        {
            // The date base differs by mode: the fetched trade date in temporary mode, the local
            // calendar day otherwise.
            var baseDate = _isTemporaryMode ? _temporaryTradeDate.Date : DateTime.Today;
            // Both dates are whole days, so the difference is an integer day count. Expiries
            // already past are clamped to 0 rather than going negative.
            return Math.Max(0, (int)(expiryDate.Date - baseDate).TotalDays);
        }

        /// <summary>
        /// 获取按月分组、月份筛选、特殊月归属共用的 OptionKind 字面判别。
        /// 该语境只做字面命中。
        /// </summary>
        private static OptionKind? FindTemporaryOptionKind(
            Security targetSecurity,
            IReadOnlyList<OptionKind> optionKinds)
        {
            // For a futures or spot target the last 4 characters are dropped to get the product
            // prefix. A code "xy1234" becomes "xy", while codes of 4 characters or fewer are kept
            // whole.
            var isFutures = targetSecurity.Market.IsFutureOrSpot();
            var kindCode = targetSecurity.Code.ToString();
            if (isFutures && kindCode.Length > 4)
            {
                kindCode = kindCode[..^4];
            }

            // The first kind wins when either its `link_code` equals the full target code, or, for
            // futures targets only, its `futures_code` equals the prefix. Both comparisons ignore
            // case, and null is returned when nothing matches.
            return optionKinds.FirstOrDefault(kind =>
                string.Equals(kind.link_code, targetSecurity.Code.ToString(), StringComparison.OrdinalIgnoreCase) ||
                (isFutures && string.Equals(kind.futures_code, kindCode, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// 构建临时码表的月份分组键。
        /// 非期货期权使用到期日 yyMM；期货期权优先取标的代码的数字部分，否则截取期权代码数字前 4 位。
        /// </summary>
        private static string BuildTemporaryMonthKey(
            Security targetSecurity,
            Security optionSecurity,
            DateTime expiryDate,
            OptionKind? optionKind)
        {
            // A null kind or any `is_futures` value other than "1" takes the expiry-month path,
            // for example `yyMM` "2406".
            if (optionKind is not { is_futures: "1" })
            {
                return expiryDate.ToString("yyMM");
            }

            if (targetSecurity.Market.IsFutureOrSpot())
            {
                // For a futures or spot target all digits of its code form the key, so "xy1234"
                // gives "1234".
                var orderCode = new string(targetSecurity.Code.ToString().Where(char.IsDigit).ToArray());
                if (!string.IsNullOrWhiteSpace(orderCode))
                {
                    return orderCode;
                }
            }

            var optionCode = new string(optionSecurity.Code.ToString().Where(char.IsDigit).ToArray());
            if (!string.IsNullOrWhiteSpace(optionCode))
            {
                // Only the first 4 digits of the option code are kept, so "xy1234-C-5600" gives
                // "1234"; shorter digit runs are returned as they are.
                return optionCode.Length >= 4 ? optionCode[..4] : optionCode;
            }

            // Reached only when the option code has no digits at all.
            return expiryDate.ToString("yyMM");
        }

        /// <summary>
        /// 判断到期日是否在临时交易日起 10 天内。
        /// </summary>
        private bool IsTemporaryOption(DateTime expiryDate)
        {
            var expiry = expiryDate.Date;
            var today = _temporaryTradeDate.Date;
            // The window is inclusive at both ends: an expiry on the trade date itself counts, and
            // one a day before it does not. This always uses `_temporaryTradeDate`, whatever the
            // mode.
            return expiry >= today && expiry <= today.AddDays(TemporaryOptionLeftDays);
        }

        /// <summary>
        /// 构建临时码表的种子键，由标的、月份键与是否系列期权组成。
        /// </summary>
        private static string BuildTemporarySeedKey(Security targetSecurity, string monthKey, bool isSerialOption)
        {
            // The target part comes from `Security.ToString()`, giving keys shaped like
            // "target|month|Serial" or "target|month|Normal".
            return $"{targetSecurity}|{monthKey}|{(isSerialOption ? "Serial" : "Normal")}";
        }

        /// <summary>
        /// 判断是否为系列期权：代码的非数字部分以 MSC 或 MSP 结尾。
        /// </summary>
        private static bool IsWpfSerialOption(Security security)
        {
            // All digits are removed before the suffix test, so "ab1234MSC" is judged as "abMSC"
            // and counts as serial.
            var labelCode = new string(security.Code.ToString().Where(ch => !char.IsDigit(ch)).ToArray());
            return labelCode.Length > 2 &&
                   (labelCode.EndsWith("MSC", StringComparison.OrdinalIgnoreCase) ||
                    labelCode.EndsWith("MSP", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 期权行情请求字段。
        /// </summary>
        private static readonly List<QuoteField> ReqFields = new()
        {
            QuoteFields.full_code,
            QuoteFields.security_name,
            QuoteFields.latest,
            QuoteFields.option_info,
            QuoteFields.option_callput_flag,
            QuoteFields.option_exercise_price,
            QuoteFields.option_expire_day,
            QuoteFields.option_exercise_day,
            QuoteFields.position,
            QuoteFields.transaction_volume,
            QuoteFields.transaction_amount,
            QuoteFields.bid_price_1,
            QuoteFields.ask_price_1,
            QuoteFields.open,
            QuoteFields.pre_settlement,
            QuoteFields.rise_percentage,
            QuoteFields.implied_volatility,
            QuoteFields.history_volatility
        };

        /// <summary>
        /// 临时期权首屏请求字段只包含大表前端绑定列与分组/期权类型判别字段，
        /// 重计算字段保持懒加载，减少长链码表切页首包体积。
        /// </summary>
        private static readonly List<QuoteField> TemporaryInitialRequestFields = new()
        {
            QuoteFields.full_code,
            QuoteFields.security_name,
            QuoteFields.latest,
            QuoteFields.option_callput_flag,
            QuoteFields.option_exercise_price,
            QuoteFields.option_expire_day,
            QuoteFields.option_exercise_day,
            QuoteFields.position,
            QuoteFields.transaction_volume,
            QuoteFields.implied_volatility,
            QuoteFields.history_volatility
        };

        /// <summary>
        /// 分组与期权类型判别所需的静态字段。
        /// </summary>
        private static readonly List<QuoteField> StaticGroupingFields = new()
        {
            QuoteFields.full_code,
            QuoteFields.security_name,
            QuoteFields.option_callput_flag,
            QuoteFields.option_exercise_price,
            QuoteFields.option_expire_day,
            QuoteFields.option_exercise_day
        };

        /// <summary>
        /// 重计算参数字段。
        /// </summary>
        private static readonly HashSet<QuoteField> InitialOptionArgFields = new()
        {
            QuoteFields.implied_volatility,
            QuoteFields.history_volatility,
            QuoteFields.real_lever_ratio,
            QuoteFields.theory_price,
            QuoteFields.delta,
            QuoteFields.gamma,
            QuoteFields.rho,
            QuoteFields.theta,
            QuoteFields.vega
        };

        /// <summary>
        /// Built once when the type initialises and shared by all instances.
        /// </summary>
        private static readonly List<QuoteField> UnderlyingFields = BuildUnderlyingFields();

        private void OnHorizontalScrollHostSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Column widths are recomputed from the host's new size so the call and put sides stay
            // mirrored.
            ApplySymmetricHorizontalColumns(_horizontalScrollHost);
        }

        private void OnSharedColumnHeaderHostSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ApplySymmetricHorizontalColumns(_sharedColumnHeaderHost);
        }

        private void OnBoardScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            // Deferred temporary panels that have scrolled into view are rendered before the
            // sticky header is updated.
            FlushTemporaryDeferredPanelsInViewport("scroll");
            UpdateStickyHeader();
        }

        /// <summary>
        /// 月面板请求统一行权价排序方向。
        /// 所有月份共用同一个方向，保证翻页和横向对齐时行保持一致。
        /// </summary>
        private void OnStrikeSortRequested(bool ascending)
        {
            // Every panel receives the same direction so rows stay aligned across months.
            foreach (var panel in _monthPanels)
            {
                panel.SetStrikeSortAscending(ascending);
            }

            // Runs after all panels are resorted, so the row it centres reflects the new order.
            CenterFirstVisibleReferenceRowAsync();
        }

        /// <summary>
        /// Bundles one underlying quote request with the load version it was issued under; all
        /// members must be set at construction.
        /// </summary>
        private sealed class UnderlyingQuoteContext
        {
            public required ExpiryGroup Group { get; init; }
            public required Security UnderlyingSecurity { get; init; }
            public required string Code { get; init; }
            public required string Name { get; init; }
            public required int LoadVersion { get; init; }
        }

        /// <summary>
        /// A value-type capture of the underlying's price, identity and change figures.
        /// </summary>
        private readonly record struct UnderlyingQuoteSnapshot(
            double Price,
            string Code,
            string Name,
            double Change,
            double ChangePct);

        /// <summary>
        /// An option contract with its quote fields and its already-parsed expiry.
        /// </summary>
        private sealed class TemporarySourceCandidate
        {
            public required Security OptionSecurity { get; init; }
            public required Dictionary<QuoteField, object> Fields { get; init; }
            public required DateTime Expiry { get; init; }
        }

        /// <summary>
        /// Pairs a source candidate with the target security it was matched to.
        /// </summary>
        private sealed class TemporaryResolvedCandidate
        {
            public required TemporarySourceCandidate Source { get; init; }
            public required Security TargetSecurity { get; init; }
        }

        /// <summary>
        /// One month-filter entry: its key, the raw month text and whether it is a serial month.
        /// </summary>
        private readonly record struct MonthFilterItem(string Key, string RawMonth, bool IsSerial);
    }
}
