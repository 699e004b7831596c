/*
 * Maps securities to a variety or kind string. A single shared instance, created when the type is
 * first used, downloads a market-to-varieties table from the quote kinds endpoint into
 * _dicKindType. Securities in CME realtime markets are resolved by longest prefix against that
 * table, and other securities by cutting the code at its first digit. The static main-contract and
 * home-type helpers instead use CodeDBManager and the cached main-contract details, and fall back
 * to stripping digits from the code.
 */
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalvaRia.ServiceBase.Instruments
{
    public class FuturesKindTypeClass
    {
        /// <summary>
        /// Double-checked lock. The static initializer below normally creates the instance first,
        /// so the lock is taken only if it is still null.
        /// </summary>
        public static FuturesKindTypeClass Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_sync)
                    {
                        if (_instance == null)
                        {
                            _instance = new FuturesKindTypeClass();
                        }
                    }
                }

                return _instance!;
            }
        }

        private Dictionary<string, List<string>> _dicKindType = new Dictionary<string, List<string>>();
        /// <summary>
        /// Kept so that lookups can wait for the download, which the constructor starts without
        /// awaiting.
        /// </summary>
        private Task? _initTask;

        private FuturesKindTypeClass()
        {
            _initTask = InitCache();
        }

        /// <summary>
        /// Builds a table from market to distinct variety codes; entries {market M1, variety ES}
        /// and {market M1, variety ESM} give M1 → [ES, ESM]. An empty response or a missing data
        /// array returns silently. An unparsable object or a code other than "0" is logged. In each
        /// of these cases the table stays empty.
        /// </summary>
        private async Task InitCache()
        {
            string response = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.quote_kinds_etc));
            if (string.IsNullOrEmpty(response))
            {
                return;
            }

            JsonObject obj = JsonHelper.ParseObject(response);
            if (obj == null || string.IsNullOrEmpty(obj.ToString()))
            {
                LogHelper.Quote.LogError("Request FuturesKindType Null");
                return;
            }

            JsonNode codeNode = obj["code"];
            if (codeNode == null || string.IsNullOrEmpty(codeNode.ToString()) || codeNode.ToString() != "0")
            {
                LogHelper.Quote.LogError($"Request FuturesKindType error,code：{codeNode},msg：{obj["msg"]}");
                return;
            }

            JsonArray? jsonArr = obj["data"]?.AsArray();
            if (jsonArr == null)
            {
                return;
            }

            // Entries with no market give a null key, which the filter below never matches, so
            // they are skipped.
            List<string> markets = jsonArr
                .Select(p => p["market"]?.ToString())
                .Distinct()
                .ToList();

            if (markets == null)
            {
                return;
            }

            foreach (string key in markets)
            {
                List<JsonNode> jsonArrs = jsonArr
                     .Where(p => p != null && p["market"] != null && p["market"].ToString().Equals(key))
                     .ToList();
                if (jsonArrs == null)
                {
                    continue;
                }

                foreach (JsonNode item in jsonArrs)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    JsonNode variety = item["variety"];
                    if (variety == null || key == null)
                    {
                        continue;
                    }

                    // A variety listed twice for the same market is stored once.
                    if (!_dicKindType.TryGetValue(key.ToString(), out var value))
                    {
                        _dicKindType[key.ToString()] = new List<string>();
                    }

                    if (!_dicKindType[key.ToString()].Contains(variety.ToString()))
                    {
                        _dicKindType[key.ToString()].Add(variety.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// The longest matching prefix wins, so a shorter variety listed before a longer one
        /// sharing its start does not shadow it.
        /// </summary>
        private async Task<string> GetSecurityKindType(Model.Security security)
        {
            // Callers arriving while the download runs wait for it. Once it has finished, in any
            // state, it is not awaited again, and lookups use whatever the table holds.
            if (_initTask != null && !_initTask.IsCompleted)
            {
                await _initTask;
            }

            string market = security.Market.ToString();
            string code = security.Code.ToString();

            if (_dicKindType.TryGetValue(market, out var value))
            {
                string best = string.Empty;
                foreach (string varCode in value)
                {
                    // Matching is case-sensitive. An unknown market, or a code with no matching
                    // prefix, returns empty.
                    if (code.StartsWith(varCode) && varCode.Length > best.Length)
                    {
                        best = varCode;
                    }
                }
                return best;
            }

            return string.Empty;
        }

        public static string GetMainContractTypeStr(string str)
        {
            // Takes the part after the first ':' when present, so M:ag2412 and ag2412 both reach
            // the lookup as ag2412. Without a database entry that becomes ag.
            string[] arrStr = str.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            str = arrStr.Length > 1 ? arrStr[1] : arrStr[0];

            string varietyCode = GetHomeSecurityTypeStr(str.Replace(":", "").Replace("-", ""));
            return varietyCode.ToLower().Trim();
        }

        public static string GetHomeSecurityTypeStr(string codeStr)
        {
            // A main-contract entry for the original variety takes priority. Otherwise average
            // futures get their first letter run plus MAF (a2501 gives aMAF), and every other code
            // has its digits removed.
            CodeModel? codeModel = CodeDBManager.GetCodeModel(codeStr);
            if (codeModel != null)
            {
                MainContractDetail? detail = MainContractClass.Getinstance().GetCacheMainContractDetail()?.Find(o => o.Variety == codeModel.OriVarietyCode);
                if (detail != null)
                {
                    return detail.VarietyCode;
                }
                else if (codeModel.MarketCode == Markets.DaLianAvgFutures.ToString())
                {
                    MatchCollection ms = Regex.Matches(codeStr, "[a-zA-Z]+");
                    if (ms.Count > 0)
                    {
                        return ms[0].Value + "MAF";
                    }
                    else
                    {
                        return Regex.Replace(codeStr, @"[0-9]", "", RegexOptions.IgnoreCase).Trim();
                    }
                }
                else
                {
                    return Regex.Replace(codeStr, @"[0-9]", "", RegexOptions.IgnoreCase).Trim();
                }
            }
            else
            {
                return Regex.Replace(codeStr, @"[0-9]", "", RegexOptions.IgnoreCase).Trim();
            }
        }

        public static string GetHomeSecurityTypeStrWithoutLX(string codeStr)
        {
            // Returns exactly what GetHomeSecurityTypeStr returns for the same code.
            return GetHomeSecurityTypeStr(codeStr);
        }

        public static async Task<string> GetSecurityTypeStrAsync(Model.Security security)
        {
            if (security.Market.IsCMERealtimeMarket())
            {
                return await Instance.GetSecurityKindType(security);
            }

            // 因为有的品种有变种出现,如商品指数CRB,如果不用Kind,就很难分辨是什么
            string strCode = security.Code.ToString();
            // Index of the first digit. A code with no digit reports 0, the same as a leading
            // digit, so the whole code is returned. For rb2501 the index is 2 and the result is
            // rb.
            int number = new Regex(@"\d").Match(strCode).Index;
            if (number > 0)
            {
                string varietyCode = new string(strCode.Take(number).ToArray());
                return varietyCode;
            }
            else
            {
                return strCode;
            }
        }

        private static FuturesKindTypeClass? _instance = new FuturesKindTypeClass();

        private static object _sync = new object();
    }

    public class KindInfo
    {
        public int Id { get; set; }

        public string? Market { get; set; }

        public string? Type { get; set; }

        public string? Name { get; set; }

        public int TradeUnit { get; set; }

        public int BidUnit { get; set; }

        public string? PriceUnit { get; set; }

        public string? UnitName { get; set; }

        public double PriceStep { get; set; }
    }
}
