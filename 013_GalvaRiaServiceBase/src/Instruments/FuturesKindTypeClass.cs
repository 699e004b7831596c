/*
 * Maps securities to a variety or kind string. For CME realtime markets it uses a
 * market-to-variety table downloaded once at startup, and for other markets it uses the letters of
 * the code. The singleton's constructor starts InitCache, and GetSecurityKindType waits for that
 * task if it is still running before reading the table. The static helpers strip market prefixes
 * and digits, prefer a main-contract variety from MainContractClass, and give Dalian average-price
 * futures a "MAF" suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Instruments
{
    public partial class FuturesKindTypeClass
    {
        /// <summary>
        /// Created during static initialization, so the download starts the first time the class is
        /// used.
        /// </summary>
        private static FuturesKindTypeClass _instance = new FuturesKindTypeClass();
        private static object _sync = new object();
        private Task _initTask;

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
                return _instance;
            }
        }

        /// <summary>
        /// Market name mapped to its distinct variety prefixes. InitCache alone fills it.
        /// </summary>
        private Dictionary<string, List<string>> _dicKindType = new Dictionary<string, List<string>>();

        private FuturesKindTypeClass()
        {
            // The task is stored so readers can wait for the download instead of seeing an empty
            // table.
            _initTask = InitCache();
        }

        private async Task InitCache()
        {
            // An empty response leaves the table empty without logging. A response is accepted
            // only with "code" equal to "0" and a "data" array of objects carrying "market" and
            // "variety".
            string src = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.CMEKindTypeUrl));
            if (string.IsNullOrEmpty(src))
            {
                return;
            }
            var obj = JsonHelper.ParseObject(src);
            if (obj is null || string.IsNullOrEmpty(obj.ToString()))
            {
                LogHelper.Quote.LogError("Request FuturesKindType Null");
                return;
            }
            var code = obj["code"];
            if (code is null || string.IsNullOrEmpty(code.ToString()) || code.ToString() != "0")
            {
                LogHelper.Quote.LogError($"Request FuturesKindType error,code：{code},msg：{obj["msg"]}");
                return;
            }
            var data = obj["data"];
            if (data is null)
            {
                return;
            }

            // Collects the distinct markets first, then gathers each market's entries. A null
            // market is skipped when adding.
            var set = data.AsArray()
                          .Select(p =>
                          {
                              var variety = p?["market"];
                              return variety?.ToString();
                          })
                          .Distinct()
                          .ToList(); //market set

            if (set is null)
            {
                return;
            }
            foreach (var key in set)
            {
                var foundlist = data.AsArray()
                          .Where(p => p is not null && p["market"] is not null && p["market"]!.ToString().Equals(key))
                          .ToList();
                if (foundlist is null)
                    continue;
                foreach (var found in foundlist)
                {
                    if (found is not null)
                    {
                        var newvariety = found["variety"];
                        if (newvariety is not null && key is not null)
                        {
                            // Each market's list is created on first use and receives each variety
                            // once, in response order.
                            if (!_dicKindType.TryGetValue(key.ToString(), out var value))
                            {
                                _dicKindType[key.ToString()] = new List<string>();
                            }
                            //去重
                            if (!_dicKindType[key.ToString()].Contains(newvariety.ToString()))
                            {
                                _dicKindType[key.ToString()].Add(newvariety.ToString());
                            }
                        }
                    }
                }
            }
        }

        private async Task<string> GetSecurityKindType(Security security)
        {
            // Waits only while the download is running. Once the task has finished in any state,
            // the table is read as it stands.
            if (_initTask != null && _initTask.IsCompleted == false)
            {
                await _initTask;
            }
            string market = security.Market.ToString();
            string code = security.Code.ToString();
            if (_dicKindType.TryGetValue(market, out var list))
            {
                // The longest matching prefix wins, so with "C" before "CL", code "CLZ4"
                // returns "CL".
                string best = string.Empty;
                foreach (var item in list)
                {
                    if (code.StartsWith(item) && item.Length > best.Length)
                    {
                        best = item;
                    }
                }
                return best;
            }
            return string.Empty;
        }

        public static string GetMainContractTypeStr(string str)
        {
            string[] array = str.Split(new char[1] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            // For "X:rb2405" the part after the colon, "rb2405", is used. Text without a colon is
            // used whole. The result is lowercased and trimmed.
            str = ((array.Length > 1) ? array[1] : array[0]);
            return GetHomeSecurityTypeStr(str.Replace(":", "").Replace("-", "")).ToLower().Trim();
        }

        public static string GetHomeSecurityTypeStr(string codeStr)
        {
            CodeModel? codeModel = CodeDBManager.GetCodeModel(codeStr, Exchange_F.NONE);
            if (codeModel != null)
            {
                // A main-contract entry whose Variety matches the record's original variety takes
                // priority over any text rule.
                MainContractDetail? resultdetail =
                        MainContractClass.Getinstance().GetCacheMainContractDetail()?.Find(o => o.Variety == codeModel.OriVarietyCode);
                if (resultdetail != null)
                {
                    return resultdetail.VarietyCode;
                }

                // Dalian average-price futures use their first run of letters plus "MAF", so
                // "a2405" gives "aMAF".
                if (codeModel.MarketCode == Markets.DaLianAvgFutures.ToString())
                {
                    MatchCollection matchCollection = LettersRegex().Matches(codeStr);
                    if (matchCollection.Count > 0)
                    {
                        return matchCollection[0].Value + "MAF";
                    }

                    return DigitIgnoreCaseRegex().Replace(codeStr, "").Trim();
                }
            }

            return DigitIgnoreCaseRegex().Replace(codeStr, "").Trim();
        }

        public static string GetHomeSecurityTypeStrWithoutLX(string codeStr)
        {
            return GetHomeSecurityTypeStr(codeStr);
        }

        public static async Task<string> GetSecurityTypeStrAsync(Security security)
        {
            if (security.Market.IsCMERealtimeMarket())
            {
                return await Instance.GetSecurityKindType(security);
            }

            string code = security.Code.ToString();
            // Returns the characters before the first digit, so "rb2405" gives "rb". A code with
            // no digit, or one starting with a digit, matches at index 0 and is returned
            // unchanged.
            int digitIndex = DigitCharRegex().Match(code).Index;
            if (digitIndex > 0)
                return new string(code.Take(digitIndex).ToArray());
            else
                return code;
        }

        [GeneratedRegex("[a-zA-Z]+")]
        private static partial Regex LettersRegex();

        [GeneratedRegex("[0-9]", RegexOptions.IgnoreCase)]
        private static partial Regex DigitIgnoreCaseRegex();

        [GeneratedRegex(@"\d")]
        private static partial Regex DigitCharRegex();
    }
}
