/*
 * Connects the forex overview page to the host through three named methods, with the legacy
 * protocol and legacy handlers switched off. Page access is decided by the configured
 * "forex-overview" source scope instead of a host list. Subscribe reads an optional currency list
 * and raises a host event on the UI thread. It then returns a snapshot from the data service,
 * which can ask the host whether the view is active. Unsubscribe raises an event and reports
 * success. SetSelection validates the page's payload in ParseSelection and checks it against the
 * data service before raising SelectionChanged and echoing the contract.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Business.Forex;
using GalvaRia.Model;
using GalvaRia.Trade.Abstractions;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// GalvaRiaForexOverviewWebBridgeObject 类型。
    /// </summary>
    internal sealed class GalvaRiaForexOverviewWebBridgeObject : GalvaRiaWebBridgeObjectBase
    {
        /// <summary>
        /// An empty list; page admission comes from the IsAllowed override below.
        /// </summary>
        private static readonly IReadOnlyCollection<string> NoHardCodedHosts = System.Array.Empty<string>();
        /// <summary>
        /// One data service per bridge object, shared by the subscribe and selection handlers.
        /// </summary>
        private readonly ForexOverviewDataService _dataService = new ForexOverviewDataService();
        private readonly IReadOnlyList<CalreVioWebPagePatch> _patches;

        internal GalvaRiaForexOverviewWebBridgeObject(IReadOnlyList<CalreVioWebPagePatch>? pagePatches = null)
        {
            // A null argument becomes an empty array, so Patches never yields null.
            _patches = pagePatches ?? System.Array.Empty<CalreVioWebPagePatch>();
        }

        private const string BridgeName = "ForexOverview";
        /// <summary>
        /// The page must call these exact method strings; each string is paired with its handler in
        /// ExtraHandlers.
        /// </summary>
        private const string SubscribeMethod = "ForexOverview.subscribe";
        private const string UnsubscribeMethod = "ForexOverview.unsubscribe";
        private const string SetSelectionMethod = "ForexOverview.setSelection";

        /// <summary>
        /// 返回桥接对象名称。
        /// </summary>
        public override string Name => BridgeName;

        protected override IEnumerable<CalreVioWebPagePatch> Patches => _patches;

        /// <summary>
        /// 不使用硬编码的根文档 host 列表。
        /// </summary>
        protected override IReadOnlyCollection<string> AllowedRootHosts => NoHardCodedHosts;
        /// <summary>
        /// 关闭旧版协议。
        /// </summary>
        protected override bool IsLegacyProtocolEnabled => false;

        /// <summary>
        /// 关闭旧版处理器。
        /// </summary>
        protected override bool AreLegacyHandlersEnabled => false;

        /// <summary>
        /// 判断地址是否位于外汇概览页面来源范围内。
        /// </summary>
        internal override bool IsAllowed(System.Uri uri)
        {
            // The settings snapshot is fetched on every check, so a changed forex-overview source
            // takes effect on the next URI tested.
            return GalvaRiaWebPageSourceSettings.IsUriWithinSourceScope(
                GalvaRiaWebPageSourceSettings.GetSnapshot("forex-overview").ResolvedSource,
                uri);
        }

        /// <summary>
        /// 派生类把业务入口注册到桥接处理器集合。
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> ExtraHandlers
        {
            get
            {
                // Entries are yielded lazily in a fixed order, one per method constant.
                yield return new KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    SubscribeMethod,
                    HandleSubscribeAsync);
                yield return new KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    UnsubscribeMethod,
                    HandleUnsubscribeAsync);
                yield return new KeyValuePair<string, System.Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                    SetSelectionMethod,
                    HandleSetSelectionAsync);
            }
        }

        /// <summary>
        /// 订阅数据并返回当前流程已经取得的结果。
        /// </summary>
        private async Task<object?> HandleSubscribeAsync(
            GalvaRiaWebBridgeRequest request,
            GalvaRiaWebBridgeContext context)
        {
            // Null means the page sent no usable list; a missing or non-array `currencies` leaves
            // it null. An array with no valid entries becomes an empty array instead. Example:
            // ["USD", 5, " ", "EUR"] becomes ["USD","EUR"]. Entries are neither uppercased nor
            // deduplicated.
            IReadOnlyList<string>? currencies = null;
            if (request.Parameters is { ValueKind: JsonValueKind.Object } parameters &&
                parameters.TryGetProperty("currencies", out var currencyElement) &&
                currencyElement.ValueKind == JsonValueKind.Array)
            {
                currencies = currencyElement.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString() ?? string.Empty)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .ToArray();
            }

            // The host event runs on the UI thread and is awaited before the snapshot is taken.
            // With no callbacks configured the invocation does nothing.
            await Dispatcher.UIThread.InvokeAsync(() =>
                context.Options.BridgeCallbacks?.EventHandler?.Invoke(
                    new GalvaRiaBrowserBridgeEvent("ForexOverview.SubscribeRequested", currencies)));

            // The check is passed as a delegate, so the data service decides when to ask. Any
            // result other than boolean true, including null, counts as inactive.
            bool IsActive()
            {
                var result = context.Options.BridgeCallbacks?.QueryHandler?.Invoke(
                    new GalvaRiaBrowserBridgeEvent("ForexOverview.ActivityRequested"));
                return result is bool active && active;
            }

            // GetSnapshot is not awaited; its return value is passed straight back to the page.
            return _dataService.GetSnapshot(IsActive, currencies);
        }

        /// <summary>
        /// 取消订阅。
        /// </summary>
        private async Task<object?> HandleUnsubscribeAsync(
            GalvaRiaWebBridgeRequest request,
            GalvaRiaWebBridgeContext context)
        {
            // Request parameters are ignored, and the reply is always success once the event has
            // been raised.
            await Dispatcher.UIThread.InvokeAsync(() =>
                context.Options.BridgeCallbacks?.EventHandler?.Invoke(
                    new GalvaRiaBrowserBridgeEvent("ForexOverview.UnsubscribeRequested")));
            return new
            {
                success = true
            };
        }

        /// <summary>
        /// 校验页面选择并通知宿主切换行情合约。
        /// </summary>
        private async Task<object?> HandleSetSelectionAsync(
            GalvaRiaWebBridgeRequest request,
            GalvaRiaWebBridgeContext context)
        {
            // ParseSelection checks shape and value ranges. IsKnownSelection then checks that the
            // currency direction matches a contract the data service knows.
            var selection = ParseSelection(request.Parameters, out var validationMessage);
            if (selection is null)
            {
                return new
                {
                    success = false,
                    message = validationMessage
                };
            }

            if (!_dataService.IsKnownSelection(
                    selection.Security,
                    selection.BaseCurrency,
                    selection.QuoteCurrency,
                    selection.Inverted))
            {
                return new
                {
                    success = false,
                    message = "页面货币方向与行情合约不一致"
                };
            }

            // The host is notified only after both checks pass. A rejected selection never reaches
            // it.
            await Dispatcher.UIThread.InvokeAsync(() =>
                context.Options.BridgeCallbacks?.EventHandler?.Invoke(
                    new GalvaRiaBrowserBridgeEvent("ForexOverview.SelectionChanged", selection)));

            // The reply echoes the contract as strings, and its `inverted` and `unitScale` values
            // come from the parsed payload.
            return new
            {
                success = true,
                selectionMode = "nativeContract",
                market = selection.Security.Market.ToString(),
                code = selection.Security.Code.ToString(),
                inverted = selection.Inverted,
                unitScale = selection.UnitScale
            };
        }

        /// <summary>
        /// 解析选择参数。
        /// </summary>
        internal static GalvaRiaForexOverviewSelectionPayload? ParseSelection(
            JsonElement? parameters,
            out string validationMessage)
        {
            // Accepts either a one-element array or the object itself. Any other array stays an
            // array and is rejected by the object test below.
            var selectionElement = ReadFirstArrayItem(parameters);
            if (selectionElement is not { ValueKind: JsonValueKind.Object } selection)
            {
                validationMessage = "外汇概览跳转参数格式无效";
                return null;
            }

            // Base and quote are uppercased before validation, so "usd" is accepted as "USD".
            var baseCurrency = ReadString(selection, "base").ToUpperInvariant();
            var quoteCurrency = ReadString(selection, "quote").ToUpperInvariant();
            var market = ReadString(selection, "market");
            var code = ReadString(selection, "code");
            // Missing fields default to false, false and 0. A present field of the wrong type
            // fails the whole parse. Example: "inverted": "true" reads as true, while "inverted":
            // 2 is rejected.
            if (!TryReadBoolean(selection, "derived", out var derived) ||
                !TryReadBoolean(selection, "inverted", out var inverted) ||
                !TryReadInteger(selection, "unitScale", out var unitScale))
            {
                validationMessage = "外汇概览选择参数类型无效";
                return null;
            }

            // Comparison happens after uppercasing, so "usd" and "USD" count as the same currency
            // and are rejected.
            if (!IsCurrencyCode(baseCurrency) ||
                !IsCurrencyCode(quoteCurrency) ||
                baseCurrency == quoteCurrency)
            {
                validationMessage = "货币代码无效";
                return null;
            }

            // A derived pair, or one missing market or code, has no contract to chart and is
            // refused here.
            if (derived || string.IsNullOrWhiteSpace(market) || string.IsNullOrWhiteSpace(code))
            {
                validationMessage = "该组合暂无行情图表";
                return null;
            }

            // Accepts 0 through 6 inclusive.
            if (unitScale is < 0 or > 6)
            {
                validationMessage = "报价单位超出支持范围";
                return null;
            }

            var securityValue = new Security(market, code);
            if (Security.IsNullOrBad(securityValue))
            {
                validationMessage = "行情合约无效";
                return null;
            }

            validationMessage = string.Empty;
            return new GalvaRiaForexOverviewSelectionPayload(
                securityValue,
                baseCurrency,
                quoteCurrency,
                inverted,
                unitScale);
        }

        /// <summary>
        /// 读取FirstArrayItem。
        /// </summary>
        private static JsonElement? ReadFirstArrayItem(JsonElement? parameters)
        {
            // A null parameter yields null, which ParseSelection reports as an invalid format.
            if (parameters is not { } element)
            {
                return null;
            }

            // Only an array of exactly one element is unwrapped. Empty or longer arrays are
            // returned unchanged.
            if (element.ValueKind == JsonValueKind.Array && element.GetArrayLength() == 1)
            {
                return element[0];
            }

            return element;
        }

        /// <summary>
        /// 判断是否为三位大写货币代码。
        /// </summary>
        private static bool IsCurrencyCode(string value)
        {
            // Only ASCII A–Z pass, so digits, lowercase letters and accented letters all fail the
            // three-letter test.
            return value.Length == 3 && value.All(static c => c is >= 'A' and <= 'Z');
        }

        /// <summary>
        /// 尝试取得布尔值。
        /// </summary>
        private static bool TryReadBoolean(JsonElement element, string propertyName, out bool result)
        {
            // A missing property succeeds with false, which makes `derived` and `inverted`
            // optional.
            if (!element.TryGetProperty(propertyName, out var value))
            {
                result = false;
                return true;
            }

            switch (value.ValueKind)
            {
                case JsonValueKind.True:
                    result = true;
                    return true;
                case JsonValueKind.False:
                    result = false;
                    return true;
                case JsonValueKind.String:
                    // bool.TryParse accepts "true" or "false" in any letter case; "1" as a string
                    // fails.
                    return bool.TryParse(value.GetString(), out result);
                // Only the numbers 0 and 1 are accepted, mapping to false and true.
                case JsonValueKind.Number when value.TryGetInt32(out var number) && number is 0 or 1:
                    result = number == 1;
                    return true;
                default:
                    result = false;
                    return false;
            }
        }
        /// <summary>
        /// 尝试取得Integer。
        /// </summary>
        private static bool TryReadInteger(JsonElement element, string propertyName, out int result)
        {
            // A missing property succeeds with 0. A number must fit in Int32, and a string is
            // parsed with int.TryParse. Example: "3" gives 3, while 3.5 or true fails.
            if (!element.TryGetProperty(propertyName, out var value))
            {
                result = 0;
                return true;
            }

            if (value.ValueKind == JsonValueKind.Number)
            {
                return value.TryGetInt32(out result);
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                return int.TryParse(value.GetString(), out result);
            }

            result = 0;
            return false;
        }
    }
}
