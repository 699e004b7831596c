/*
 * Loads and caches the list of option kinds from a futures web endpoint. OptionKind is the JSON
 * item shape, and OptionKindClass is a lazily created holder of the cached list. Callers go
 * through GetOptionKindList, which returns the cache when it has items, or ReInitOptionKind, which
 * forces a reload. Both share a single in-flight load task under _loadLock, so overlapping callers
 * await one request. A failed or empty fetch leaves the previous list in place.
 */
using GalvaRia.ServiceBase.FuturesWeb;
using GalvaRia.Util;
using GalvaRia.Logging;
using GalvaRia.Http;
using System.Text.Json;

namespace GalvaRia.ServiceBase.SecurityData
{
    public class OptionKind
    {
        public GalvaRia.Model.Market Market { get; set; } = GalvaRia.Model.Market.BadMarket;

        public string is_futures { get; set; }
        public string display_name { get; set; }

        public string link_code { get; set; }
        public string link_name { get; set; }
        public string market_code { get; set; }
        public string futures_code { get; set; }
        public string MarketName { get; set; }
    }

    public class OptionKindClass
    {
        private static OptionKindClass _instance;
        private List<OptionKind> _optionKinds = new List<OptionKind>();
        private Task<List<OptionKind>> _loadingTask;
        private readonly object _loadLock = new object();
        public List<OptionKind> OptionKinds
        {
            get { return _optionKinds; }
        }
        public static OptionKindClass Getinstance()
        {
            // The instance is created on the first call.
            if (_instance == null)
            {
                _instance = new OptionKindClass();
            }
            return _instance;
        }
        private OptionKindClass()
        {
        }

        public async Task ReInitOptionKind()
        {
            Task<List<OptionKind>> task;
            lock (_loadLock)
            {
                // Starts a new load only when none is running; a caller arriving during a load
                // awaits the existing task.
                if (_loadingTask == null || _loadingTask.IsCompleted)
                {
                    _loadingTask = LoadOptionKindListAsync();
                }
                task = _loadingTask;
            }
            await task;
        }

        public async Task<List<OptionKind>> GetOptionKindList()
        {
            Task<List<OptionKind>> task;
            lock (_loadLock)
            {
                // A non-empty cache is returned with no network call, so only ReInitOptionKind
                // refreshes a populated list.
                if (_optionKinds.Count > 0)
                {
                    return _optionKinds;
                }

                if (_loadingTask == null || _loadingTask.IsCompleted)
                {
                    _loadingTask =LoadOptionKindListAsync();
                }

                task = _loadingTask;
            }

            return await task;
        }

        private async Task<List<OptionKind>> LoadOptionKindListAsync()
        {

            await GetOptionKindInfo();

            // Returns the field after the fetch, so it is the earlier list, possibly empty, when
            // the fetch changed nothing.
            return _optionKinds;
        }

        private async Task GetOptionKindInfo()
        {
            try
            {
                var receive = await FuturesWebDataHelper.GetFuturesDataAsStringAsync(HttpEndpoints.Resolve(UrlType.OptionKindInfoUrl), FuturesDataType.OPTION);
                // An empty response keeps the current list; an empty cache makes the next
                // GetOptionKindList try again.
                if (string.IsNullOrEmpty(receive))
                {
                    return;
                }

                var obj = JsonHelper.ParseObject(receive);
                if (obj != null)
                {
                    // The "data" member holds the array; a null result keeps the old list, while a
                    // good result replaces it whole.
                    var optionKinds = JsonHelper.DeserializeObjectByString<List<OptionKind>>(obj["data"]?.ToString());
                    if (optionKinds != null)
                    {
                        _optionKinds = optionKinds;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so load tasks awaited by callers do not fail
                // from errors raised here.
                LogHelper.Quote.LogError(ex.ToString());
            }
        }
    }
}
