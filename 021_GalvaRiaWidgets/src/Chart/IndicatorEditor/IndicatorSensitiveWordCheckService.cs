/*
 * Screens indicator editor fields against a remote sensitive-word service.
 * FindSensitiveFieldsAsync first posts the name, parameter names, source and description joined
 * together under the aggregation app id. If that passes, it makes no per-field calls. Otherwise it
 * checks each field in turn under its own app id and collects the display label of each rejected
 * field. CheckAsync counts empty content, a missing or unreadable result, and any failure that is
 * not a cancellation as a pass.
 */
using System.Text.Json.Nodes;
using GalvaRia.Business.SensitiveWords;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart.IndicatorEditor
{
    internal static class IndicatorSensitiveWordCheckService
    {
        /// <summary>
        /// Per-request timeout in milliseconds, passed to HttpHelper.PostStringAsync. One
        /// FindSensitiveFieldsAsync call can issue up to five of these requests, one after another.
        /// </summary>
        private const int RequestTimeoutMs = 1000;

        public static async Task<IReadOnlyList<string>> FindSensitiveFieldsAsync(
            string name,
            string parameterNames,
            string sourceCode,
            string description,
            CancellationToken cancellationToken = default)
        {
            // The fields are joined with no separators, and a null argument adds nothing. If all
            // four are empty, CheckAsync passes without sending a request, so the result is an
            // empty array.
            string allContent = name + parameterNames + sourceCode + description;
            if (await CheckAsync(SensitiveWordCheckAppId.PointerAggregation, allContent, cancellationToken).ConfigureAwait(false))
            {
                return Array.Empty<string>();
            }

            // Reached only when the combined text was not reported safe. Each field is then
            // rechecked to name the ones at fault. The list can still come back empty if no single
            // field is rejected on its own.
            List<string> unsafeFields = new List<string>();
            if (!await CheckAsync(SensitiveWordCheckAppId.PointerNameEditing, name, cancellationToken).ConfigureAwait(false))
            {
                unsafeFields.Add("指标名称");
            }

            if (!await CheckAsync(SensitiveWordCheckAppId.PointerParamNameEditing, parameterNames, cancellationToken).ConfigureAwait(false))
            {
                unsafeFields.Add("指标参数");
            }

            if (!await CheckAsync(SensitiveWordCheckAppId.PointerCodeEditing, sourceCode, cancellationToken).ConfigureAwait(false))
            {
                unsafeFields.Add("指标代码");
            }

            if (!await CheckAsync(SensitiveWordCheckAppId.PointerDescriptionEditing, description, cancellationToken).ConfigureAwait(false))
            {
                unsafeFields.Add("指标说明");
            }

            return unsafeFields;
        }

        private static async Task<bool> CheckAsync(
            SensitiveWordCheckAppId field,
            string? content,
            CancellationToken cancellationToken)
        {
            // Runs before the empty-content shortcut, so a cancelled caller gets
            // OperationCanceledException even for empty input.
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrEmpty(content))
            {
                return true;
            }

            // appName carries the integer value of the enum, so each field is checked under its
            // own numeric app id.
            string requestBody = JsonHelper.SerializeObjectByModel(new
            {
                appName = (int)field,
                content = content
            });

            try
            {
                string responseJson = await HttpHelper.PostStringAsync(
                    HttpEndpoints.Resolve(UrlType.IndicatorSensitiveWordCheckUrl),
                    requestBody,
                    "application/json",
                    RequestTimeoutMs).ConfigureAwait(false);

                // The POST is given no token, so cancellation is only noticed after it returns.
                // This throw escapes the catch below because the filter skips cancelled tokens.
                cancellationToken.ThrowIfCancellationRequested();

                var response = JsonHelper.ParseObject(responseJson);
                var data = response?["data"] as JsonObject;
                if (data != null && TryReadBoolean(data["result"], out bool isSafe))
                {
                    return isSafe;
                }

                // A response with no data object, or with a result that is not a readable boolean,
                // counts as safe.
                return true;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Any failure while the token is not cancelled, such as a timeout, a network error
                // or bad JSON, is logged and counted as a pass. Once cancellation is requested,
                // exceptions propagate instead.
                LogHelper.Quote.LogWarn($"[IndicatorSensitiveWordCheck] 校验服务不可用，按放行处理: error={ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Accepts a JSON boolean, or falls back to bool.TryParse on the node text, so "True" or
        /// "false" strings also work. A null node or any other text returns false with value false.
        /// </summary>
        private static bool TryReadBoolean(JsonNode? node, out bool value)
        {
            if (node is JsonValue jsonValue && jsonValue.TryGetValue(out value))
            {
                return true;
            }

            return bool.TryParse(node?.ToString(), out value);
        }
    }
}
