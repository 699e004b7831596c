/*
 * Downloads the pending or listed IPO pool and turns it into a real-time reply whose data maps
 * each security to a small quote dictionary. LoadAsync picks the endpoint and checks transport
 * success. Parse checks the envelope and every entry, and it fails the whole snapshot with
 * FormatException if any entry lacks a valid market or code.
 */
using System.Globalization;
using System.Text.Json;
using GalvaRia.CompositeControl;
using GalvaRia.Http;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using Security = GalvaRia.Model.Security;

namespace GalvaRia.Product.Pages;

internal sealed class IpoSnapshot : IRealTimeReplyData
{
    /// <summary>
    /// Later entries for the same security replace earlier ones.
    /// </summary>
    public Dictionary<Security, Dictionary<QuoteField, object>> data { get; } = new();

    public static async Task<IpoSnapshot> LoadAsync(bool listed, CancellationToken token)
    {
        // No cookie is sent, and the reply is bounded to 10 seconds and 2 MiB.
        HttpRequestResult response = await HttpHelper.GetAsync(
                HttpEndpoints.Resolve(listed
                    ? UrlType.ListedIpoUrl : UrlType.PendingIpoUrl),
                "application/x-www-form-urlencoded",
                timeout: 10_000,
                cancellationToken: token,
                maxResponseBytes: 2 * 1024 * 1024)

            .ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (!response.IsSuccess) throw new InvalidOperationException("新股股票池请求失败");
        return Parse(response.GetString());
    }

    internal static IpoSnapshot Parse(string json)
    {
        using JsonDocument document = JsonHelper.ParseDocument(json);
        JsonElement root = document.RootElement;
        // errorcode is compared as text, so both the number 0 and the string "0" pass.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("errorcode", out JsonElement errorcode)
            || errorcode.ToString() != "0"
            || !root.TryGetProperty("result", out JsonElement result)
            || result.ValueKind != JsonValueKind.Array)
            throw new FormatException("新股股票池未返回成功数据");
        IpoSnapshot snapshot = new();
        foreach (JsonElement item in result.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("market", out JsonElement market)
                || !item.TryGetProperty("stock_code", out JsonElement code))
                throw new FormatException("新股股票池缺少证券代码");
            Market security = MarketEx.ParseFromOldID(market.ToString());
            string identity = code.ToString();
            if (Market.IsNullOrBad(security) || string.IsNullOrWhiteSpace(identity))
                throw new FormatException("新股股票池包含无效证券");
            Dictionary<QuoteField, object> quote = new();
            // A finite industry_ratio is stored under IsEarningCYB; without one, the security is
            // still included with an empty quote.
            if (item.TryGetProperty("industry_ratio", out JsonElement industryRatio)
                && double.TryParse(industryRatio.ToString(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio)
                && double.IsFinite(ratio))
                quote[QuoteFields.IsEarningCYB] = ratio;
            // Only a string and a boxed double leave the loop, so nothing refers to the
            // JsonDocument after it is disposed.
            snapshot.data[new Security(security, identity)] = quote;
        }
        return snapshot;
    }
}
