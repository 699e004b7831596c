/*
 * Keeps a local contract code database in step with a remote service and answers code lookups from
 * it through in-memory caches. A push carries a timestamp; when it differs from the one stored in
 * the version text file, DownloadCodeFile runs DownloadFileAsync. That either applies an
 * incremental add/delete update or, when local files or the table are missing or the server
 * answers -104, downloads and imports a full zipped dump. Lookups check a failure dictionary, then
 * a model cache keyed by code plus exchange or market text, then CodeDB, caching each hit.
 * Incremental updates evict the affected cache entries, and a full import clears both
 * dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Runtime;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.Interface;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.ServiceBase.MarketData;


namespace GalvaRia.ServiceBase.Instruments
{
    /// <summary>
    /// Every member is static, so the caches and the version file are shared by all callers in the
    /// process.
    /// </summary>
    public class CodeDBManager
    {
        #region headfile
        /// <summary>
        /// Keys are either the bare code (code-only lookup) or the code with the exchange or market
        /// text appended, so one code can own several entries; DeleteCodeCache relies on this
        /// prefix shape to evict them together.
        /// </summary>
        static ConcurrentDictionary<string, CodeModel> _codesDic = new ConcurrentDictionary<string, CodeModel>();
        /// <summary>
        /// A code present here makes every GetCodeModel overload return null at once, whatever
        /// exchange or market is asked for; DeleteCodeCache removes single entries and a full
        /// import clears it.
        /// </summary>
        static ConcurrentDictionary<string, string> _codesFailedDic = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// A property, so the directory is resolved again on every access rather than fixed at type
        /// initialisation.
        /// </summary>
        private static string FilePath => ServiceBasePaths.GetCodeDbDir();
        /// <summary>
        /// Holds the server's update timestamp as raw text; pushes are compared with it verbatim
        /// and it is sent as the argument of the incremental update request.
        /// </summary>
        private static readonly string _versionPath = "code-db-update.txt";
        /// <summary>
        /// The five trade-market lists each map one ProductClass to the market texts handed to
        /// CodeDB.QueryByMarketCodes in GetCodeModelsByProductClass.
        /// </summary>
        static List<string> _futureTradeMarket = new List<string>
        {
            Markets.ShangHaiFutures.ToString(),
            Markets.DaLianFutures.ToString(),
            Markets.ZhengZhouFutures.ToString(),
            Markets.GuangZhouFutures.ToString(),
            Markets.IndexFuture.ToString(),
            Markets.DaLianAvgFutures.ToString()
        };

        static List<string> _optionTradeMarket = new List<string>
        {
            Markets.DLOption.ToString(),
            Markets.DLSOption.ToString(),
            Markets.IndexOption.ToString(),
            Markets.SHOption.ToString(),
            Markets.ZZOption.ToString(),
            Markets.GZOption.ToString(),
            Markets.ZZSOption.ToString(),
        };

        static List<string> _arbitrageTradeMarket = new List<string>
        {
            Markets.UDFM.ToString(),
            Markets.UZFM.ToString(),
            Markets.UGAM.ToString(),
            Markets.USAM.ToString(),
            Markets.UNAM.ToString()
        };

        static List<string> _stockOptionTradeMarket = new List<string>
        {
            Markets.SHANGFOption.ToString(),
            Markets.SHENFOption.ToString()
        };

        static List<string> _stockTradeMarket = new List<string>
        {
            Markets.ShanghaiFund.ToString(),
            Markets.ShenzhenFund.ToString()
        };

        /// <summary>
        /// The two supported-market lists feed only the keyed search in GetCodeModelByKeyAsync;
        /// unlike the trade lists, this one includes CommodityIndex and the option list includes
        /// the stock option markets.
        /// </summary>
        static List<string> _allSupportedFuturesMarket = new List<string>
        {
            Markets.CommodityIndex.ToString(),
            Markets.ZhengZhouFutures.ToString(),
            Markets.IndexFuture.ToString(),
            Markets.DaLianFutures.ToString(),
            Markets.ShangHaiFutures.ToString(),
            Markets.GuangZhouFutures.ToString()
        };

        static List<string> _allSupportedOptionMarket = new List<string>
        {
            Markets.SHOption.ToString(),
            Markets.ZZOption.ToString(),
            Markets.SHANGFOption.ToString(),
            Markets.SHENFOption.ToString(),
            Markets.IndexOption.ToString(),
            Markets.DLOption.ToString(),
            Markets.DLSOption.ToString(),
            Markets.ZZSOption.ToString(),
            Markets.GZOption.ToString(),
        };


        private static CircuitBreaker _circuitBreaker = new CircuitBreaker(1000, 3, 3000);
        #endregion


        #region Action

        /// <summary>
        /// Entry point for server pushes: logs the payload, ignores an empty one, and starts a
        /// download when no version file exists or its text differs from the pushed Time.
        /// </summary>
        public static void OnCodeUpdatePushed(string data)
        {
            try
            {
                LogHelper.Quote.LogInfo($"Code Push Update ：{data}");
                if (string.IsNullOrEmpty(data)) return;

                var push = JsonHelper.DeserializeObjectByString<CodePushData>(data);
                if (push != null)
                {
                    // The comparison is exact string equality, so any textual difference triggers
                    // a download. The download task is not awaited, so this handler returns while
                    // it runs and its failures are logged inside DownloadCodeFile.
                    string updateTimePath = Path.Combine(FilePath, _versionPath);
                    // 本地时间戳和本次推送的时间戳不一样，需要同步本地库
                    if (File.Exists(updateTimePath) && File.ReadAllText(updateTimePath) == push.Time)
                        LogHelper.Quote.LogInfo("codeinfo no update");
                    else
                        DownloadCodeFile();
                }
            }
            catch (Exception e)
            {
                // Parse or file-read errors are logged and swallowed, so a bad push never reaches
                // the caller.
                APMException.AddQuoteExceptionAndLocal(e, "CodeDBManager.OnCodeUpdatePushed", "");
            }
        }

        /// <summary>
        /// Thin wrapper so that callers which do not await still get failures of DownloadFileAsync
        /// logged.
        /// </summary>
        public static async Task DownloadCodeFile()
        {
            try
            {
                await DownloadFileAsync();
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "CodeDBManager.DownloadCodeFile", "");
            }
        }


        /// <summary>
        /// Exchange_F.NONE falls back to the code-only lookup. On a cache miss CodeDB is queried
        /// and only non-null results are cached, so an unknown code reaches the database on every
        /// call. If an exception occurs, whatever was found so far, usually null, is returned.
        /// </summary>
        public static CodeModel? GetCodeModel(string code, Exchange_F exchange)
        {
            if (string.IsNullOrEmpty(code)) return null;
            if (exchange == Exchange_F.NONE) return GetCodeModel(code);

            CodeModel? codeModel = null;

            try
            {
                // The failure check below uses the bare code, not this key, so a code listed as
                // failed is rejected for every exchange.
                string key = code + exchange.ToString();
                CodeModel cm;
                string failedValue;

                if (_codesFailedDic.TryGetValue(code, out failedValue))
                    return null;

                codeModel = _codesDic.TryGetValue(key, out cm) ? cm : null;

                if (codeModel == null)
                {
                    codeModel = CodeDB.GetCodeModel(code, exchange);
                    if (codeModel != null)
                    {
                        // If another thread stored the same key in the meantime, the model read
                        // here replaces it.
                        _codesDic.AddOrUpdate(key, codeModel, (k, oldValue) => codeModel);
                    }
                }

                return codeModel;
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "CodeDBManager.GetCodeModel", "");
                return codeModel;
            }
        }

        /// <summary>
        /// Same flow as the exchange overload but keyed by Market.SafeToString(); a market flagged
        /// IsBad falls back to the code-only lookup.
        /// </summary>
        public static CodeModel? GetCodeModel(string code, Market market)
        {
            if (string.IsNullOrEmpty(code)) return null;
            if (market.IsBad) return GetCodeModel(code);

            CodeModel? codeModel = null;

            try
            {
                string key = code + market.SafeToString();
                CodeModel cm;
                string failedValue;

                if (_codesFailedDic.TryGetValue(code, out failedValue))
                    return null;

                codeModel = _codesDic.TryGetValue(key, out cm) ? cm : null;

                if (codeModel == null)
                {
                    codeModel = CodeDB.GetCodeModel(code, market);
                    if (codeModel != null)
                    {
                        _codesDic.AddOrUpdate(key, codeModel, (k, oldValue) => codeModel);
                    }
                }

                return codeModel;
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "CodeDBManager.GetCodeModel", "");
                return codeModel;
            }
        }

        /// <summary>
        /// Public route to the private code-only overload.
        /// </summary>
        public static CodeModel? GetCodeModelByCode(string code)
        {
            return GetCodeModel(code);
        }

        /// <summary>
        /// Code-only lookup: the cache key is the bare code and CodeDB is asked with
        /// Exchange_F.NONE; DeleteCodeCache removes exactly this key first.
        /// </summary>
        private static CodeModel? GetCodeModel(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;

            CodeModel? codeModel = null;

            try
            {
                CodeModel cm;
                string failedValue;

                if (_codesFailedDic.TryGetValue(code, out failedValue))
                    return null;

                codeModel = _codesDic.TryGetValue(code, out cm) ? cm : null;

                if (codeModel == null)
                {
                    codeModel = CodeDB.GetCodeModel(code, Exchange_F.NONE);
                    if (codeModel != null)
                    {
                        _codesDic.AddOrUpdate(code, codeModel, (k, oldValue) => codeModel);
                    }
                }

                return codeModel;
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "CodeDBManager.GetCodeModel", "");
                return codeModel;
            }
        }

        /// <summary>
        /// Classes without a market list yield an empty list; results come straight from CodeDB and
        /// are not cached.
        /// </summary>
        public static List<CodeModel> GetCodeModelsByProductClass(ProductClass productClass)
        {
            List<CodeModel> result;
            switch (productClass)
            {
                case ProductClass.Futures: result = CodeDB.QueryByMarketCodes(_futureTradeMarket); break;
                case ProductClass.Option: result = CodeDB.QueryByMarketCodes(_optionTradeMarket); break;
                case ProductClass.Arbitrage: result = CodeDB.QueryByMarketCodes(_arbitrageTradeMarket); break;
                case ProductClass.StockOption: result = CodeDB.QueryByMarketCodes(_stockOptionTradeMarket); break;
                case ProductClass.Stock: result = CodeDB.QueryByMarketCodes(_stockTradeMarket); break;
                default: result = new List<CodeModel>(); break;
            }
            return result;
        }


        /// <summary>
        /// 将合约转换为 ContractInfo，若 ContractInfosFromQuotes 中尚不存在则添加
        /// </summary>
        private static void AddContractInfosFromQuotes(CodeModel codeModel)
        {
            var contract = QuerySupport.ConvertCodelModelToContractInfo(codeModel, codeModel.ProductClass);

            if (QuerySupport.ContractInfosFromQuotes.Find(o => o.Symbol == contract.Symbol && o.MarketCode == contract.MarketCode) == null)
            {
                QuerySupport.ContractInfosFromQuotes.Add(contract);
            }
        }

        /// <summary>
        /// Incremental update. Result codes: 0 success, -1 empty or unusable response, -104 passed
        /// through so DownloadFileAsync can fall back to a full import, -2 exception (including a
        /// missing version file). Deletions run before additions, so a code in both lists ends up
        /// present. The timestamp is written last, so a failure partway leaves the old one and the
        /// next push repeats the request.
        /// </summary>
        private static async Task<ResultInfo> UpdateCodeDataInfo()
        {
            try
            {
                string updatetime = File.ReadAllText(Path.Combine(FilePath, _versionPath));

                // The stored timestamp text and "v2" are passed to the endpoint resolver to build
                // the request.
                string responseJson = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.UpdateCodeInofUrl, updatetime, "v2"));

                if (string.IsNullOrEmpty(responseJson))
                    return new ResultInfo(-1, "request update code failed");

                var response = JsonHelper.DeserializeObjectByString<ApiResponse<UpdateData>>(responseJson);
                // Checked before the generic test, which would otherwise report -104 as -1 and
                // lose the fallback signal.
                if (response != null && response.Code == -104)
                    return new ResultInfo(-104, "-104 no update code : " + responseJson);
                if (response == null || response.Code != 0 || response.Data == null)
                    return new ResultInfo(-1, "no update code : " + responseJson);

                var updateData = response.Data;

                var dels = updateData.Del;
                if (dels != null && dels.Count > 0)
                {
                    CodeDB.DeleteData(dels);
                    // Cache eviction follows each database change so the next lookup rereads the
                    // changed rows.
                    DeleteCodeCache(dels);
                }

                var adds = updateData.Add;
                if (adds != null && adds.Count > 0)
                {
                    CodeDB.InsertData(adds, false);
                    DeleteCodeCache(adds);
                }

                // An empty Time leaves the previous timestamp, so a later push with a different
                // time downloads again.
                if (!string.IsNullOrEmpty(updateData.Time))
                    SetUpdateTime(updateData.Time);

                LogHelper.Quote.LogInfo($"update codeInfo success, new update time is {updateData.Time}");

                return new ResultInfo(0, "request update code success");
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "CodeDBManager.UpdateCodeDataInfo", "");
                return new ResultInfo(-2, "request update code failed");
            }
        }

        /// <summary>
        /// Entries must hold exactly one '|'; others are skipped. For "ABC|X" it removes the key
        /// "ABC", every key starting with "ABC" (code+exchange and code+market keys, and also any
        /// longer code sharing that prefix), and the failure entry "ABC". ConcurrentDictionary.Keys
        /// returns a snapshot, so removing inside the loop is allowed.
        /// </summary>
        private static void DeleteCodeCache(List<string> dels)
        {
            dels.ForEach(o =>
            {
                var tmpArr = o.Split(new string[] { "|" }, StringSplitOptions.None);
                if (tmpArr.Length == 2)
                {
                    CodeModel codeModel;
                    _codesDic.TryRemove(tmpArr[0], out codeModel);
                    foreach (var cacheKey in _codesDic.Keys)
                    {
                        if (cacheKey.StartsWith(tmpArr[0], StringComparison.Ordinal))
                            _codesDic.TryRemove(cacheKey, out codeModel);
                    }
                    string value;
                    _codesFailedDic.TryRemove(tmpArr[0], out value);
                }
            });
        }

        private static DateTime GetUpdateTime()
        {
            DateTime dateTime = DateTime.MinValue;
            string pathFile = Path.Combine(FilePath, _versionPath);
            if (File.Exists(pathFile))
            {
                string updatetime = File.ReadAllText(pathFile);
                dateTime = ConvertTimestampToDateTime(Convert.ToInt64(updatetime));
            }
            return dateTime;
        }

        /// <summary>
        /// Replaces the whole file content with the new timestamp.
        /// </summary>
        private static void SetUpdateTime(string updatetime)
        {
            string pathFile = Path.Combine(FilePath, _versionPath);
            File.WriteAllText(pathFile, updatetime);
        }

        /// <summary>
        /// Removes every .txt file in the code DB directory, the version file included, so the next
        /// DownloadFileAsync takes the full-import branch. An error is logged, and files already
        /// deleted stay deleted.
        /// </summary>
        public static void DeleteUpdateTxt()
        {
            try
            {
                if (Directory.Exists(FilePath))
                {
                    // 使用 Directory.GetFiles 方法指定 *.txt 文件，然后删除每个文件
                    string[] files = Directory.GetFiles(FilePath, "*.txt");

                    foreach (string file in files)
                    {
                        File.Delete(file); // 删除文件
                    }
                }
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "DeleteUpdateTxt.CodeDBManager", "");
            }
        }



        /// <summary>
        /// Incremental update needs a non-empty version file, the database file and the contract
        /// table; a -104 answer then falls back to a full import, while other failures leave the
        /// database untouched until the next push.
        /// </summary>
        private static async Task DownloadFileAsync()
        {
            try
            {
                string versionFilePath = Path.Combine(FilePath, _versionPath);
                string databasePath = Path.Combine(FilePath, "code-db.db");

                // The && order matters: the file is only read after File.Exists succeeds, and the
                // table check only runs once the database file exists.
                if (File.Exists(versionFilePath) &&
                    !string.IsNullOrEmpty(File.ReadAllText(versionFilePath)) &&
                    File.Exists(databasePath) &&
                    CodeDB.IsExistContractDBTable()
                    )
                {
                    var result = await UpdateCodeDataInfo();
                    if (result.ErrorNo == -104)
                        await GetAllCodeInfo();
                }
                else
                {
                    // code-db.db may be missing; creating the schema gives
                    // GetAllCodeInfo's InsertData a stable target.
                    if (CodeDB.CheckAndCreateDB())
                        await GetAllCodeInfo();
                }
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "CodeDBManager.DownloadFileAsync", "");
            }
        }

        /// <summary>
        /// Full import. Failures before the temp file exists throw to DownloadFileAsync; later
        /// failures are logged here, and the temp file is deleted in every case.
        /// </summary>
        private static async Task GetAllCodeInfo()
        {
            string responseJson = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.AllCodeInofUrl));

            if (string.IsNullOrEmpty(responseJson))
                throw new Exception("requeset codeinfo failed");

            var response = JsonHelper.DeserializeObjectByString<ApiResponse<FileData>>(responseJson);
            if (response == null || response.Code != 0 || response.Data == null)
                throw new Exception("requeset codeinfo failed");

            FileData filedata = response.Data;

            // GetTempFileName creates an empty file, so the finally block always has a file to
            // delete even if the download fails.
            string? tempZipPath = Path.GetTempFileName();
            try
            {
                string url = filedata.Url;
                string targetFileName = filedata.FileName;

                byte[] fileBytes = await HttpHelper.GetBytesAsync(url);

                using (var fileStream = new FileStream(tempZipPath, FileMode.Create))
                {
                    fileStream.Write(fileBytes, 0, fileBytes.Length);
                }

                using (ZipArchive archive = ZipFile.OpenRead(tempZipPath))
                {
                    ZipArchiveEntry? entry = null;
                    // ZipArchiveEntry.Name is empty for directory entries, so this takes the first
                    // file entry; any later files in the archive are ignored.
                    foreach (var e in archive.Entries)
                    {
                        if (!string.IsNullOrEmpty(e.Name))
                        {
                            entry = e;
                            break;
                        }
                    }

                    if (entry == null)
                        throw new Exception("no zip file found in archive");

                    string outputFilePath = Path.Combine(FilePath, targetFileName);
                    string? directoryPath = Path.GetDirectoryName(outputFilePath);
                    // Creates the target folder when the code DB directory is absent or FileName
                    // includes subfolders.
                    if (!Directory.Exists(directoryPath) && !string.IsNullOrEmpty(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }
                    // Overwrite is true, so an extract left by an earlier import is replaced.
                    entry.ExtractToFile(outputFilePath, true);

                    // Each line of the extracted file goes to InsertData with true, unlike the
                    // false used for incremental adds. Both caches are cleared only after the
                    // insert, so lookups made during it can still return old models.
                    CodeDB.InsertData(ReadTxtFiles(outputFilePath), true);
                    _codesDic.Clear();
                    _codesFailedDic.Clear();

                    // The timestamp is stored last, so a failed import leaves the old one and a
                    // later push retries.
                    if (!string.IsNullOrEmpty(filedata.UpdateTime))
                        SetUpdateTime(filedata.UpdateTime);

                    LogHelper.Quote.LogInfo($"GetAllCodeInfo codeInfo success, new update time is {filedata.UpdateTime}");
                }
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "CodeDBManager.GetAllCodeInfo", "");
            }
            finally
            {
                File.Delete(tempZipPath);
            }
        }

        /// <summary>
        /// The value is read as milliseconds since the Unix epoch and returned as UTC; 1000 gives
        /// one second past the epoch.
        /// </summary>
        public static DateTime ConvertTimestampToDateTime(long timestampInSeconds)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(timestampInSeconds).UtcDateTime;
        }

        /// <summary>
        /// Reads the file at the given path line by line into a list; a missing file yields an
        /// empty list.
        /// </summary>
        private static List<string> ReadTxtFiles(string directoryPath)
        {
            if (!File.Exists(directoryPath))
                return new List<string>();

            List<string> lines = new List<string>();
            foreach (var line in File.ReadLines(directoryPath))
            {
                lines.Add(line);
            }

            return lines;
        }

        /// <summary>
        /// Runs the search on the thread pool, limited to the supported futures and option markets;
        /// the declared result may be null.
        /// </summary>
        public static async Task<List<CodeModel>?> GetCodeModelByKeyAsync(string key, int maxResults = 30)
        {
            return await Task.Run(() => CodeDB.QueryByKey(key, _allSupportedFuturesMarket, _allSupportedOptionMarket, maxResults));
        }

        /// <summary>
        /// 全市场按名称/简拼/代码搜索（含指数、境外等市场）
        /// </summary>
        public static async Task<List<CodeModel>> GetAllMarketCodeModelsByKeyAsync(string key, int maxResults = 30)
        {
            // Same thread-pool wrapping, but the search spans every market with no market filter.
            return await Task.Run(() => CodeDB.QueryAllMarketsByKey(key, maxResults));
        }

        /// <summary>
        /// 码表中的全部合约
        /// </summary>
        public static List<CodeModel> GetAllCatalogCodeModels()
        {
            return CodeDB.QueryAll();
        }

        /// <summary>
        /// 优先查字典缓存，缓存中没有的话查本地数据库，都没有则返回空
        /// </summary>
        public static string GetSecurityName(string code, Market market)
        {
            // Goes through the cached market lookup, so a code in the failure dictionary also
            // gives an empty name.
            var codeModel = GetCodeModel(code, market);
            if (codeModel != null)
                return codeModel.Name;
            return string.Empty;
        }

        /// <summary>
        /// Chooses display or trade code on the thread pool; the default false returns the trade
        /// code.
        /// </summary>
        public static async Task<string> AsyncGetOptionCodeByKey(Security security, bool isDisplayCode = false)
        {
            return await Task.Run(() => isDisplayCode ? GetOptionDisplayCode(security) : GetOptionTradeCode(security));
        }

        /// <summary>
        /// Non-option markets return the raw code unchanged; an option found in the table returns
        /// its TradeCode, an unknown one the raw code. A null or bad security, or any exception,
        /// gives an empty string.
        /// </summary>
        public static string GetOptionTradeCode(Security security)
        {
            try
            {
                if (Security.IsNullOrBad(security)) return "";
                if (!security.Market.IsOption()) return security.Code.ToString();

                var codeModel = GetCodeModel(security.Code.ToString(), security.Market);

                if (codeModel != null)
                    return codeModel.TradeCode;

                return security.Code.ToString();
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "CodeDBManager.GetOptionCodeByKey", "");
                return "";
            }
        }

        /// <summary>
        /// Same flow as GetOptionTradeCode but returns DisplayCode; its error log reuses the same
        /// label.
        /// </summary>
        public static string GetOptionDisplayCode(Security security)
        {
            try
            {
                if (Security.IsNullOrBad(security)) return "";
                if (!security.Market.IsOption()) return security.Code.ToString();

                var codeModel = GetCodeModel(security.Code.ToString(), security.Market);

                if (codeModel != null)
                    return codeModel.DisplayCode;

                return security.Code.ToString();
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "CodeDBManager.GetOptionCodeByKey", "");
                return "";
            }
        }

        /// <summary>
        /// Same shape for arbitrage markets: only codes on an IsArbitrageMarket market are looked
        /// up, for their DisplayCode.
        /// </summary>
        public static string GetArbitrageDisplayCode(Security security)
        {
            try
            {
                if (Security.IsNullOrBad(security)) return "";
                if (!security.Market.IsArbitrageMarket()) return security.Code.ToString();

                var codeModel = GetCodeModel(security.Code.ToString(), security.Market);

                if (codeModel != null)
                    return codeModel.DisplayCode;

                return security.Code.ToString();
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "CodeDBManager.GetArbitrageDisplayCode", "");
                return "";
            }
        }

        #endregion
    }

    /// <summary>
    /// Full-import metadata: Url is downloaded, FileName names the extract target under the code DB
    /// directory, and UpdateTime becomes the stored timestamp.
    /// </summary>
    public class FileData
    {
        public string? UpdateTime { get; set; }
        public string? Url { get; set; }
        public string? FileName { get; set; }
    }
    /// <summary>
    /// Helpers that look up CodeDBManager to break arbitrage codes into their legs.
    /// </summary>
    public static class CodeFExtension
    {
        // 从套利 Code_F 中提取两腿 Code_F
        // CodeModel.Subject 字段格式为 "FirstLegCode,SecondLegCode"
        public static bool TryGetLegCodes(this Code_F code, out Code_F firstLeg, out Code_F secondLeg)
        {
            // Outputs are set before any early return, so callers see BadValue whenever false
            // comes back.
            firstLeg = Code_F.BadValue;
            secondLeg = Code_F.BadValue;

            if (code == null || code.ProductClass != ProductClass.Arbitrage)
                return false;

            // 通过 CodeDBManager 查询该套利合约的数据库记录
            CodeModel? model = CodeDBManager.GetCodeModel(code.InstrumentId, code.Exchange);
            // The record lookup uses InstrumentId and Exchange, so failed or unknown codes stop
            // here.
            if (model == null || string.IsNullOrEmpty(model.Subject))
                return false;

            string[] parts = model.Subject.Split(',');
            // Exactly two parts are required: "A,B" gives two legs, while "A" or "A,B,C" returns
            // false.
            if (parts.Length != 2)
                return false;

            // Both legs take the exchange of the arbitrage code, since Subject carries only codes.
            firstLeg = new Code_F(parts[0], code.Exchange);
            secondLeg = new Code_F(parts[1], code.Exchange);
            return true;
        }
    }

    /// <summary>
    /// Push payload; Time is compared verbatim with the version file text.
    /// </summary>
    public class CodePushData
    {
        public string? Time { get; set; }
    }

}
