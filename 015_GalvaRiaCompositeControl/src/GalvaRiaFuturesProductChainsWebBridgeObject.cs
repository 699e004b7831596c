/*
 * Connects an embedded futures product-chain web page to the quote service and the host client.
 * The page's subscribeQuotation call parses a list of market and code pairs and requests a
 * snapshot. The snapshot goes to the page's updateSecurityData function, and then realtime push
 * jobs are registered. Each push job is tagged with the subscribe version that created it. A newer
 * subscribe or Dispose advances the version and stops the older jobs, so stale snapshots and
 * pushes are dropped. Other handlers navigate the client or raise open and close events for a
 * small trend window. Theme and token changes re-run palette scripts against the page context of
 * the latest subscribe call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.CompositeControl;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl
{
    internal sealed class GalvaRiaFuturesProductChainsWebBridgeObject : GalvaRiaWebBridgeObjectBase, IDisposable
    {
        /// <summary>
        /// Returned through Name as this bridge's identity.
        /// </summary>
        private const string BridgeName = "FuturesProductChains";
        /// <summary>
        /// Method name the page uses to reach HandleSubscribeQuotationAsync.
        /// </summary>
        private const string SubscribeQuotationMethod = "FuturesChainsExtra.subscribeQuotation";
        /// <summary>
        /// Handed to the base class through AllowedRootHosts; the comparer makes host matching
        /// ignore letter case.
        /// </summary>
        private static readonly HashSet<string> AllowedHostsList = new(StringComparer.OrdinalIgnoreCase)
        {
            "futures.quotes.example",
            "quotes.example"
        };
        /// <summary>
        /// Used for both the snapshot request and the realtime subscription; BuildQuotePayload
        /// drops any row that lacks the latest field.
        /// </summary>
        private static readonly IReadOnlyList<QuoteField> RealtimeFields =
        [
            QuoteFields.full_code,
            QuoteFields.latest,
            QuoteFields.rise_percentage
        ];
        /// <summary>
        /// A static array, so every instance returns the same patch object from Patches.
        /// </summary>
        private static readonly CalreVioWebPagePatch[] ProductChainsPatches =
        [
            new FuturesProductChainsPalettePatch()
        ];

        private readonly IQuoteDataCore _quoteDataCore = ServiceLocator.GetService<IQuoteDataCore>();
        /// <summary>
        /// Guards both _pushJobVersions and _latestContext; push callbacks, theme handlers and
        /// subscribe calls can reach them from different threads.
        /// </summary>
        private readonly object _pushJobsSync = new object();
        /// <summary>
        /// Maps each live push job to the version of the subscribe call that registered it.
        /// OnRealtimePushed compares that version with _subscriptionVersion, and ResetPushJobs uses
        /// the keys to find every job it must stop.
        /// </summary>
        private readonly Dictionary<IPushJob<IRealTimePushData>, int> _pushJobVersions = new Dictionary<IPushJob<IRealTimePushData>, int>();
        /// <summary>
        /// A token change that touches any of these keys makes the page's palette script run again.
        /// </summary>
        private static readonly string[] PaletteResourceDependencyKeys =
        [
            "Brush.DataRise",
            "Brush.DataFall",
            "Brush.Crimson1",
            "Brush.Emerald1"
        ];

        /// <summary>
        /// Page context of the most recent subscribe call, used for pushes and palette scripts; it
        /// is null before the first subscribe and after Dispose.
        /// </summary>
        private GalvaRiaWebBridgeContext _latestContext;
        /// <summary>
        /// Advanced once per subscribe call and once in Dispose; async steps compare their captured
        /// value with a Volatile.Read of it to detect that they are stale.
        /// </summary>
        private int _subscriptionVersion;

        /// <summary>
        /// The theme manager holds references to this instance through these handlers until Dispose
        /// removes them.
        /// </summary>
        internal GalvaRiaFuturesProductChainsWebBridgeObject()
        {
            ThemeManager.Current.ThemeChanged += OnThemeChanged;
            ThemeManager.Current.TokenChangedDetailed += OnThemeTokenChanged;
        }

        public override string Name => BridgeName;

        protected override IReadOnlyCollection<string> AllowedRootHosts => AllowedHostsList;

        protected override bool IsLegacyProtocolEnabled => false;

        protected override IEnumerable<CalreVioWebPagePatch> Patches => ProductChainsPatches;

        /// <summary>
        /// The returned script runs inside the page. It records the last pointer position in a
        /// window global, using capture-phase pointermove and mousemove listeners.
        /// </summary>
        protected override string BuildBootstrapScript()
        {
            // The bridge's call function is wrapped only once; the flag stops a second run from
            // wrapping it again, and nothing is wrapped if the bridge is not yet defined. For
            // openSmallTrendWindow, the last pointer position is merged into the arguments. A
            // one-object array becomes a copy of that object, a positional array such as ['M','C']
            // becomes {market:'M', code:'C', clientX, clientY}, and a plain object is copied.
            // Other shapes pass through unchanged.
            return """
                (function () {
                  var productChainsPointer = window.__fenveNorductChainsPointer || { hasValue: false, clientX: 0, clientY: 0 };
                  function rememberPointer(event) {
                    if (!event) {
                      return;
                    }
                    var clientX = Number(event.clientX);
                    var clientY = Number(event.clientY);
                    if (!Number.isFinite(clientX) || !Number.isFinite(clientY)) {
                      return;
                    }
                    productChainsPointer = { hasValue: true, clientX: clientX, clientY: clientY };
                    window.__fenveNorductChainsPointer = productChainsPointer;
                  }
                  document.addEventListener('pointermove', rememberPointer, true);
                  document.addEventListener('mousemove', rememberPointer, true);
                  if (window.__galvariaBridge && !window.__galvariaBridge.__productChainsPointerWrapped) {
                    var rawCall = window.__galvariaBridge.call;
                    window.__galvariaBridge.call = function (method, data) {
                      if (method === 'Quote.openSmallTrendWindow') {
                        var pointer = window.__fenveNorductChainsPointer;
                        if (pointer && pointer.hasValue) {
                          if (Array.isArray(data) && data.length === 1 && data[0] && typeof data[0] === 'object' && !Array.isArray(data[0])) {
                            data = Object.assign({}, data[0], { clientX: pointer.clientX, clientY: pointer.clientY });
                          } else if (Array.isArray(data) && data.length >= 2) {
                            data = { market: data[0], code: data[1], clientX: pointer.clientX, clientY: pointer.clientY };
                          } else if (data && typeof data === 'object' && !Array.isArray(data)) {
                            data = Object.assign({}, data, { clientX: pointer.clientX, clientY: pointer.clientY });
                          }
                        }
                      }
                      return rawCall.call(this, method, data);
                    };
                    window.__galvariaBridge.__productChainsPointerWrapped = true;
                  }
                })();
                """;
        }

        /// <summary>
        /// Pairs each page-callable method name with the handler that serves it.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> ExtraHandlers
        {
            get
            {
                yield return new(SubscribeQuotationMethod, HandleSubscribeQuotationAsync);
                yield return new("Quote.jumpToClientPage", HandleJumpToClientPageAsync);
                yield return new("Quote.openSmallTrendWindow", HandleOpenSmallTrendWindowAsync);
                yield return new("Quote.closeSmallTrendWindow", HandleCloseSmallTrendWindowAsync);
            }
        }

        /// <summary>
        /// Replaces any earlier subscription. After each await, the captured version is checked
        /// again, so a newer call wins and an older call stops its own work.
        /// </summary>
        private async Task<object?> HandleSubscribeQuotationAsync(
            GalvaRiaWebBridgeRequest request,
            GalvaRiaWebBridgeContext context)
        {
            // The context is stored before anything else, so pushes and palette scripts target the
            // page that subscribed last.
            lock (_pushJobsSync)
            {
                _latestContext = context;
            }

            var securities = ParseSubscribedSecurities(request.Parameters);
            // The version is taken before the reset, so jobs from all earlier calls are detached
            // and stopped while this call's jobs do not exist yet.
            var version = Interlocked.Increment(ref _subscriptionVersion);
            ResetPushJobs();

            LogSubscriptionReceived(version, securities, context);
            // An empty or unparsable list sends "[]" to the page and registers no jobs.
            if (securities.Count == 0)
            {
                await PushQuotePayloadAsync("[]", context, "empty-subscribe");
                return true;
            }

            var snapshot = await _quoteDataCore.RequestRealtimeV2(securities, RealtimeFields);
            // Another subscribe may have run during the snapshot await. For example, if call 1 is
            // waiting and call 2 advances the version to 2, call 1 sees 1 != 2 and discards its
            // snapshot.
            if (version != Volatile.Read(ref _subscriptionVersion))
            {
                LogHelper.Quote.LogInfo($"GalvaRiaWebBridge[{Name}].SubscribeSnapshotDiscarded: version={version}, reason=version-changed");
                return true;
            }

            // A missing snapshot, data map or value collection becomes an empty row list.
            var rows = snapshot?.data?.Values?.ToList()
                       ?? new List<Dictionary<QuoteField, object?>>();
            LogSnapshotReceived(version, rows);
            var snapshotPayload = BuildQuotePayload(rows);
            // An empty payload means no row carried the latest field, so the page gets nothing.
            if (!string.IsNullOrEmpty(snapshotPayload))
            {
                await PushQuotePayloadAsync(snapshotPayload, context, "snapshot");
            }
            else
            {
                LogHelper.Quote.LogInfo($"GalvaRiaWebBridge[{Name}].SubscribeSnapshotEmpty: version={version}");
            }

            var pushJobs = _quoteDataCore.SubscribeRealtimeV2(securities, RealtimeFields).ToList();
            // A stale call stops the jobs it just created itself. They are not in
            // _pushJobVersions, so no newer ResetPushJobs would reach them.
            if (version != Volatile.Read(ref _subscriptionVersion))
            {
                StopPushJobs(pushJobs);
                LogHelper.Quote.LogInfo($"GalvaRiaWebBridge[{Name}].SubscribePushDiscarded: version={version}, reason=version-changed, jobs={pushJobs.Count}");
                return true;
            }

            // Attaching the handler and recording the version under one lock means a push that
            // arrives early waits in TryGetPushJobVersion until the version is present.
            lock (_pushJobsSync)
            {
                foreach (var pushJob in pushJobs)
                {
                    pushJob.Pushed += OnRealtimePushed;
                    _pushJobVersions[pushJob] = version;
                }
            }

            LogHelper.Quote.LogInfo($"GalvaRiaWebBridge[{Name}].SubscribePushRegistered: version={version}, jobs={pushJobs.Count}");
            return true;
        }

        /// <summary>
        /// Builds the target security and hands it to the selection dispatcher on the UI thread.
        /// The dispatcher's result is returned to the page.
        /// </summary>
        private async Task<object?> HandleJumpToClientPageAsync(
            GalvaRiaWebBridgeRequest request,
            GalvaRiaWebBridgeContext context)
        {
            var target = BuildTargetSecurity(request.Parameters);
            // An invalid target or a missing dispatcher throws instead of returning false.
            if (Security.IsNullOrBad(target))
            {
                throw new InvalidOperationException("关联品种跳转目标无效。");
            }

            var dispatcher = ServiceLocator.TryGetService<ISecuritySelectionDispatcher>();
            if (dispatcher is null)
            {
                throw new InvalidOperationException("当前客户端未注册合约联动分发器。");
            }

            return await RunOnUiThreadAsync(() => dispatcher.Dispatch(
                context.Owner,
                target,
                SecuritySelectionScopeKind.Auto,
                SecuritySelectionSource.ExternalNavigation));
        }

        /// <summary>
        /// This method is not async, so an invalid target throws synchronously, before any Task
        /// exists. Pointer coordinates may be null when the page supplied none.
        /// </summary>
        private Task<object?> HandleOpenSmallTrendWindowAsync(
            GalvaRiaWebBridgeRequest request,
            GalvaRiaWebBridgeContext context)
        {
            var target = BuildTargetSecurity(request.Parameters);
            if (Security.IsNullOrBad(target))
            {
                throw new InvalidOperationException("关联品种迷你分时目标无效。");
            }

            var (clientX, clientY) = ReadPointerPosition(request.Parameters);
            return RunOnUiThreadAsync(() =>
            {
                InvokeBridgeEvent(context, "FuturesProductChains.OpenSmallTrend", new GalvaRiaFuturesProductChainsSmallTrendPayload(target, clientX, clientY));
                return true;
            });
        }

        /// <summary>
        /// Reads no parameters; it only raises the close event for the owning view.
        /// </summary>
        private Task<object?> HandleCloseSmallTrendWindowAsync(
            GalvaRiaWebBridgeRequest request,
            GalvaRiaWebBridgeContext context)
        {
            return RunOnUiThreadAsync(() =>
            {
                InvokeBridgeEvent(context, "FuturesProductChains.CloseSmallTrend");
                return true;
            });
        }

        public void Dispose()
        {
            // Theme handlers are removed first, so no further palette scripts are queued from
            // theme events.
            ThemeManager.Current.ThemeChanged -= OnThemeChanged;
            ThemeManager.Current.TokenChangedDetailed -= OnThemeTokenChanged;
            // Jobs are stopped first and the context is cleared afterwards, so later theme events
            // and pushes find no page to write to. The version is advanced so a subscribe call
            // still awaiting its snapshot stops its jobs instead of registering them.
            Interlocked.Increment(ref _subscriptionVersion);
            ResetPushJobs();
            lock (_pushJobsSync)
            {
                _latestContext = null;
            }
        }

        /// <summary>
        /// Maps the current theme to "white" for light themes and "dark" for all others, then
        /// passes that mode to the patch's script builder.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            var mode = ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId) ? "white" : "dark";
            QueuePaletteScript(FuturesProductChainsPalettePatch.BuildThemeAndPaletteApplyScript(mode), "theme");
        }

        private void OnThemeTokenChanged(object sender, ThemeTokenChangedEventArgs e)
        {
            // Token changes that touch none of the palette keys are ignored.
            if (!e.AffectsAny(PaletteResourceDependencyKeys))
            {
                return;
            }

            QueuePaletteScript(FuturesProductChainsPalettePatch.BuildCurrentPaletteApplyScript(), "token");
        }

        /// <summary>
        /// The context is read under the lock and captured, so a later subscribe or Dispose does
        /// not redirect a script that is already queued.
        /// </summary>
        private void QueuePaletteScript(string script, string source)
        {
            GalvaRiaWebBridgeContext context;
            lock (_pushJobsSync)
            {
                context = _latestContext;
            }

            // With no subscribed page, or after Dispose, there is nowhere to send the script.
            if (context == null)
            {
                return;
            }

            // The task is discarded; ApplyPaletteScriptAsync catches and logs its own failures.
            Dispatcher.UIThread.Post(() => _ = ApplyPaletteScriptAsync(script, context, source), DispatcherPriority.Background);
        }

        /// <summary>
        /// Nobody awaits this task, so exceptions are logged here rather than rethrown.
        /// </summary>
        private static async Task ApplyPaletteScriptAsync(
            string script,
            GalvaRiaWebBridgeContext context,
            string source)
        {
            try
            {
                await context.WebView.InvokeScript(script);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"GalvaRiaWebBridge[{BridgeName}].ApplyPalette failed: source={source}, error={ex}");
            }
        }

        /// <summary>
        /// Raised by push jobs, possibly off the UI thread. Pushes are dropped when the job has
        /// been removed by a reset, belongs to an older version, or carries no data. Exceptions are
        /// logged so they do not reach the push job.
        /// </summary>
        private void OnRealtimePushed(IPushJob<IRealTimePushData> pushJob, IRealTimePushData pushData)
        {
            try
            {
                if (!TryGetPushJobVersion(pushJob, out var version)
                    || version != Volatile.Read(ref _subscriptionVersion)
                    || pushData?.data == null
                    || pushData.data.Count == 0)
                {
                    return;
                }

                GalvaRiaWebBridgeContext context;
                lock (_pushJobsSync)
                {
                    context = _latestContext;
                }
                if (context == null)
                {
                    return;
                }

                var quotePayload = BuildQuotePayload(pushData.data);
                if (string.IsNullOrEmpty(quotePayload))
                {
                    return;
                }

                // The payload is built off the UI thread; only the script call is posted to the UI
                // thread.
                Dispatcher.UIThread.Post(() => _ = PushQuotePayloadAsync(quotePayload, context, "push"), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"GalvaRiaWebBridge[{Name}].PushFailed: error={ex}");
            }
        }

        /// <summary>
        /// Accepts only an array of objects with non-blank market and code values, given as strings
        /// or numbers. Items that are not objects, are incomplete, or build a bad security are
        /// skipped.
        /// </summary>
        private static List<Security> ParseSubscribedSecurities(JsonElement? parameters)
        {
            if (parameters == null || parameters.Value.ValueKind != JsonValueKind.Array)
            {
                return new List<Security>();
            }

            var securities = new List<Security>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in parameters.Value.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var market = ReadObjectString(item, "market");
                var code = ReadObjectString(item, "code");
                if (string.IsNullOrWhiteSpace(market) || string.IsNullOrWhiteSpace(code))
                {
                    continue;
                }

                var security = BuildSecurity(market, code);
                if (Security.IsNullOrBad(security))
                {
                    continue;
                }

                // The dedup key uses the untrimmed strings without regard to letter case. For
                // example, {market:"A",code:"x"} and {market:"a",code:"X"} yield one security,
                // while "A " and "A" count as different keys.
                var key = market + "|" + code;
                if (seen.Add(key))
                {
                    securities.Add(security);
                }
            }

            return securities;
        }

        /// <summary>
        /// Turns each row into a map from field-ID text to value text, with null values written as
        /// empty strings. Rows without the latest field are dropped, and an empty string is
        /// returned when no row remains.
        /// </summary>
        private static string BuildQuotePayload(IEnumerable<Dictionary<QuoteField, object?>> quoteRows)
        {
            var rows = new List<Dictionary<string, string>>();
            foreach (var item in quoteRows)
            {
                var row = new Dictionary<string, string>();
                foreach (var pair in item)
                {
                    row[pair.Key.FieldID.ToString()] = pair.Value?.ToString() ?? string.Empty;
                }

                if (row.ContainsKey(QuoteFields.latest.FieldID.ToString()))
                {
                    rows.Add(row);
                }
            }

            return rows.Count == 0
                ? string.Empty
                : JsonHelper.SerializeObjectByModel(rows);
        }

        private async Task PushQuotePayloadAsync(string payload, GalvaRiaWebBridgeContext context, string source)
        {
            try
            {
                // The JSON payload text is serialized again before it is embedded in the script.
                // The && guard makes the script do nothing when the page has not defined
                // updateSecurityData.
                var script = "window.updateSecurityData && window.updateSecurityData(" + JsonHelper.SerializeObjectByModel(payload) + ");";
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // A GalvaRiaBrowserView executes the script along with the function name and
                    // the source and payload; any other owner runs the script directly on the web
                    // view.
                    if (context.Owner is GalvaRiaBrowserView galvaRiaView)
                    {
                        await galvaRiaView.ExecuteScriptAsync(script, "window.updateSecurityData", new { source, payload });
                        return;
                    }

                    await context.WebView.InvokeScript(script);
                });
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"GalvaRiaWebBridge[{Name}].PushQuotePayload failed: source={source}, error={ex}");
            }
        }

        /// <summary>
        /// Accepts three shapes: [ {market, code} ], which recurses on the object; [market, code,
        /// ...], whose first two items are strings or numbers; and {market, code}. For example,
        /// ["X", 123] gives market "X" and code "123". Every other shape, including a positional
        /// array with blank values, ends as BadSecurity.
        /// </summary>
        private static Security BuildTargetSecurity(JsonElement? parameters)
        {
            if (parameters != null && parameters.Value.ValueKind == JsonValueKind.Array)
            {
                var arrayItems = parameters.Value.EnumerateArray().ToArray();
                if (arrayItems.Length == 1 && arrayItems[0].ValueKind == JsonValueKind.Object)
                {
                    return BuildTargetSecurity(arrayItems[0]);
                }

                if (arrayItems.Length >= 2)
                {
                    var marketArrayValue = ReadJsonValueString(arrayItems[0]);
                    var codeArrayValue = ReadJsonValueString(arrayItems[1]);
                    if (!string.IsNullOrWhiteSpace(marketArrayValue) && !string.IsNullOrWhiteSpace(codeArrayValue))
                    {
                        return BuildSecurity(marketArrayValue, codeArrayValue);
                    }
                }
            }

            if (parameters == null || parameters.Value.ValueKind != JsonValueKind.Object)
            {
                return Security.BadSecurity;
            }

            var market = ReadObjectString(parameters.Value, "market");
            var code = ReadObjectString(parameters.Value, "code");
            if (string.IsNullOrWhiteSpace(market) || string.IsNullOrWhiteSpace(code))
            {
                return Security.BadSecurity;
            }

            return BuildSecurity(market, code);
        }

        /// <summary>
        /// Follows the same shapes as BuildTargetSecurity, but a positional array yields (null,
        /// null). Coordinates may be JSON numbers or numeric strings.
        /// </summary>
        private static (double? ClientX, double? ClientY) ReadPointerPosition(JsonElement? parameters)
        {
            if (parameters != null && parameters.Value.ValueKind == JsonValueKind.Array)
            {
                var arrayItems = parameters.Value.EnumerateArray().ToArray();
                if (arrayItems.Length == 1 && arrayItems[0].ValueKind == JsonValueKind.Object)
                {
                    return ReadPointerPosition(arrayItems[0]);
                }
            }

            return parameters != null && parameters.Value.ValueKind == JsonValueKind.Object
                ? (ReadObjectDouble(parameters.Value, "clientX"), ReadObjectDouble(parameters.Value, "clientY"))
                : ((double?)null, (double?)null);
        }

        /// <summary>
        /// A number keeps its raw JSON text, so 1.50 stays "1.50"; other kinds give an empty
        /// string, which callers treat as missing.
        /// </summary>
        private static string ReadJsonValueString(JsonElement value)
        {
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? string.Empty,
                JsonValueKind.Number => value.GetRawText(),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Both parts are trimmed first. When MarketEx.ParseFromOldID yields a good market, that
        /// parsed market is used; otherwise the trimmed market text goes to the Security
        /// constructor as it is.
        /// </summary>
        private static Security BuildSecurity(string market, string code)
        {
            var marketId = market?.Trim() ?? string.Empty;
            var securityCode = code?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(marketId) || string.IsNullOrWhiteSpace(securityCode))
            {
                return Security.BadSecurity;
            }

            var parsedMarket = MarketEx.ParseFromOldID(marketId);
            return Market.IsGood(parsedMarket)
                ? new Security(parsedMarket, securityCode)
                : new Security(marketId, securityCode);
        }

        /// <summary>
        /// Callers pass only JSON objects, because TryGetProperty throws for other kinds. A missing
        /// property, or any kind other than string or number, gives an empty string.
        /// </summary>
        private static string ReadObjectString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return string.Empty;
            }

            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? string.Empty,
                JsonValueKind.Number => value.GetRawText(),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Strings are parsed with the invariant culture and NumberStyles.Float, so "1e3" gives
        /// 1000 and "1,5" gives null. Any other kind also gives null.
        /// </summary>
        private static double? ReadObjectDouble(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            return value.ValueKind switch
            {
                JsonValueKind.Number when value.TryGetDouble(out var number) => number,
                JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var text) => text,
                _ => null
            };
        }

        /// <summary>
        /// The job list is copied and cleared under the lock, so pushes still in flight fail
        /// TryGetPushJobVersion and are dropped. Detaching the handlers and stopping the jobs
        /// happens outside the lock.
        /// </summary>
        private void ResetPushJobs()
        {
            List<IPushJob<IRealTimePushData>> oldJobs;
            lock (_pushJobsSync)
            {
                oldJobs = _pushJobVersions.Keys.ToList();
                _pushJobVersions.Clear();
            }

            foreach (var pushJob in oldJobs)
            {
                pushJob.Pushed -= OnRealtimePushed;
            }

            StopPushJobs(oldJobs);
        }

        private static void StopPushJobs(IEnumerable<IPushJob<IRealTimePushData>> jobs)
        {
            foreach (var pushJob in jobs)
            {
                pushJob.Stop();
            }
        }

        /// <summary>
        /// A false result means the job was never registered or has already been reset.
        /// </summary>
        private bool TryGetPushJobVersion(IPushJob<IRealTimePushData> pushJob, out int version)
        {
            lock (_pushJobsSync)
            {
                return _pushJobVersions.TryGetValue(pushJob, out version);
            }
        }

        /// <summary>
        /// Logs the count, the first five securities, and the page URL after passing it through the
        /// log sanitizer.
        /// </summary>
        private static void LogSubscriptionReceived(
            int version,
            IReadOnlyCollection<Security> securities,
            GalvaRiaWebBridgeContext context)
        {
            LogHelper.Quote.LogInfo(
                $"GalvaRiaWebBridge[{BridgeName}].SubscribeQuotation: version={version}, securities={securities.Count}, sample={JoinSamples(securities.Take(5).Select(static security => security.ToString()))}, url={GalvaRiaWebLogSanitizer.SafeUrl(context.CurrentUrl)}");
        }

        private static void LogSnapshotReceived(int version, IReadOnlyCollection<Dictionary<QuoteField, object?>> rows)
        {
            LogHelper.Quote.LogInfo(
                $"GalvaRiaWebBridge[{BridgeName}].SubscribeSnapshotReceived: version={version}, rows={rows.Count}");
        }

        /// <summary>
        /// Blank entries are removed before joining with "|", and "none" is written when nothing
        /// remains.
        /// </summary>
        private static string JoinSamples(IEnumerable<string> items)
        {
            var sample = items
                .Where(static item => !string.IsNullOrWhiteSpace(item))
                .Take(5)
                .ToList();
            return sample.Count == 0 ? "none" : string.Join("|", sample);
        }

        /// <summary>
        /// When the context's options carry no event handler, the event is dropped with a warning
        /// instead of failing the page call.
        /// </summary>
        private static void InvokeBridgeEvent(GalvaRiaWebBridgeContext context, string eventName, object? payload = null)
        {
            var eventHandler = context.Options.BridgeCallbacks?.EventHandler;
            if (eventHandler == null)
            {
                LogHelper.Quote.LogWarn($"GalvaRiaWebBridge[{BridgeName}].CallbackMissing: event={eventName}");
                return;
            }

            eventHandler(new GalvaRiaBrowserBridgeEvent(eventName, payload));
        }
    }
}
