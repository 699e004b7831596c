/*
 * Keeps the contract code table in a local SQLite file and answers lookups and keyword searches
 * from it. The static constructor creates the directory, the Contracts table, any missing columns
 * and the indexes, and it logs failures instead of throwing them. InsertData and DeleteData apply
 * pipe-delimited rows as one transaction under _objLock. Readers turn each row into a CodeModel
 * through ConvertToCodeModel, which derives the product class and a normalised variety code from
 * the market. QueryByKey runs prefix searches column by column, removes duplicate codes and
 * remembers keys that found nothing until the next insert.
 */
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalvaRia.ServiceBase.Instruments
{
    /// <summary>
    /// 简单的代码表数据库访问类，用于管理 code-db.db 文件。
    /// </summary>
    public static class CodeDB
    {
        private static readonly string _dbFile = "code-db.db";
        private static readonly string _tableName = "Contracts";
        /// <summary>
        /// Guards schema creation, inserts, deletes and the no-result cache. Plain reads through
        /// ExecuteReader do not take it.
        /// </summary>
        private static object _objLock = new object();
        /// <summary>
        /// Static field initialisers run before the static constructor, so the helper already
        /// exists when InitDB runs.
        /// </summary>
        private static GalvaRia.Util.SQLiteHelper _dbHelper = new GalvaRia.Util.SQLiteHelper(FileName, true);
        /// <summary>
        /// Caches search keys, together with their market lists, that returned no results. It is
        /// reset when contracts are inserted, and any later key with one of these as a prefix for
        /// the same markets is answered empty without a query.
        /// </summary>
        private static List<string> _noQueryValueList = new List<string>() { };

        /// <summary> 获取文件路径 </summary>
        private static string FilePath => ServiceBasePaths.GetCodeDbDir();

        /// <summary> 获取文件路径 </summary>
        private static string FileName => ServiceBasePaths.GetCodeDbPath(_dbFile);

        // 静态构造函数用于初始化数据库。
        static CodeDB()
        {
            // Runs once, before the first use of any member, so every public method sees an
            // initialised schema.
            InitDB();
        }

        /// <summary> 初始化数据库：建表、补列、建索引 </summary>
        private static void InitDB()
        {
            // The order matters: columns and indexes need the Contracts table to exist. Each step
            // catches and logs its own exceptions, so one failure does not stop the steps after
            // it.
            try
            {
                CheckAndCreateDB();

                AddMissingColumns();

                CreateIndexesForContracts();
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CodeDB.InitDB", "");
            }
        }

        /// 检查数据库及表是否存在，若不存在则创建。
        public static bool CheckAndCreateDB()
        {
            try
            {
                if (!Directory.Exists(FilePath))
                {
                    Directory.CreateDirectory(FilePath);
                }

                // 打开链接时生成文件
                CreateDBTable();

                return true;
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CodeDB.CheckAndCreateDB", "");
                return false;
            }
        }

        /// 创建代码表（如果不存在）。
        private static void CreateDBTable()
        {
            lock (_objLock)
            {
                // ExprieDate is the column name that InsertData writes and ConvertToCodeModel
                // reads. Renaming it here alone would break both.
                try
                {
                    // CREATE TABLE语法：https://www.sqlite.org/lang_createtable.html
                    string createTableQuery = $@"
                        CREATE TABLE IF NOT EXISTS {_tableName} (
                            Code TEXT,
                            Name TEXT,
                            Pinyin TEXT,
                            MarketNumber INTEGER,
                            MarketCode TEXT,
                            DisplayCode TEXT,
                            ExprieDate TEXT,
                            Subject TEXT,  
                            Limits TEXT,
                            TradeCode TEXT,
                            VarietyCode TEXT,
                            OptionSide TEXT,
                            ExecutePrice TEXT,
                            TradeAmount TEXT,
                            AllPinyin TEXT,
                            PRIMARY KEY(Code,MarketCode)
                        )";

                    // 主键同时包含MarketCode，避免同一合约重复
                    _dbHelper.ExecuteNonQuery(createTableQuery, null);
                }
                catch (Exception ex)
                {
                    APMException.AddTradeExceptionAndLocal(ex, "CodeDB.CreateDBTable", "");
                }
            }
        }

        // 检查 Contracts 表是否存在。
        public static bool IsExistContractDBTable()
        {
            try
            {
                // The table name is written out here rather than taken from _tableName.
                string query = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Contracts';";
                int count = Convert.ToInt32(_dbHelper.ExecuteScalar(query, null));
                if (count > 0)
                {
                    // 表存在;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CodeDB.IsEsistContractDBTable", "");
                return false;
            }
        }

        // 添加缺少的列（数据库版本升级）
        private static void AddMissingColumns()
        {
            try
            {
                List<string> columns = new List<string>();
                //合约类型（是否为看涨期权） 0看涨，1看跌
                columns.Add("OptionSide");
                //期权行权价数据 
                columns.Add("ExecutePrice");
                //每手数量
                columns.Add("TradeAmount");
                //合约名称全拼
                columns.Add("AllPinyin");

                foreach (var colName in columns)
                {
                    // Fresh tables already have these columns from CreateDBTable, so this matters
                    // only for tables created without them. An exception stops the loop, leaving
                    // the remaining columns unadded.
                    _dbHelper.AddColumn(_tableName, colName, "TEXT", null, false);
                }
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CodeDB.AddMissingColumns", "");
            }
        }

        /// <summary> 创建索引以优化 Contracts 表的查询性能。 </summary>
        public static void CreateIndexesForContracts()
        {
            lock (_objLock)
            {
                try
                {
                    // The three indexes cover the columns that GetCodeModel matches against.
                    string indexQuery = $@"
                         CREATE INDEX IF NOT EXISTS idx_contracts_code ON Contracts (Code);
                         CREATE INDEX IF NOT EXISTS idx_contracts_tradecode ON Contracts (TradeCode);
                         CREATE INDEX IF NOT EXISTS idx_contracts_displaycode ON Contracts (DisplayCode);";
                    _dbHelper.ExecuteNonQuery(indexQuery, null);
                }
                catch (Exception ex)
                {
                    APMException.AddTradeExceptionAndLocal(ex, "CodeDB.CreateIndexesForContracts", "");
                }
            }
        }

        /// 插入数据到 Contracts 表
        public static void InsertData(List<string> addItems, bool isClearData = false)
        {
            lock (_objLock)
            {
                var dbActions = new List<(string query, Dictionary<string, object> parameters)>();
                // The DELETE goes first in the same transaction, so a clearing insert replaces the
                // whole table in one step.
                if (isClearData)
                {
                    string sql = "DELETE FROM Contracts";
                    dbActions.Add((sql, null));
                }

                // The primary key is (Code, MarketCode), so INSERT OR IGNORE keeps the first row
                // for a key. Later duplicates, in the same batch or already stored, are dropped
                // and not updated.
                string insQuery = @"
                        INSERT OR IGNORE INTO Contracts (
                            Code, Name, Pinyin, MarketNumber, MarketCode, DisplayCode, ExprieDate, Subject, Limits, TradeCode, VarietyCode,ExecutePrice,TradeAmount,OptionSide,AllPinyin
                        ) VALUES (
                            @Code, @Name, @Pinyin, @MarketNumber, @MarketCode, @DisplayCode, @ExprieDate, @Subject, @Limits, @TradeCode, @VarietyCode,@ExecutePrice,@TradeAmount,@OptionSide,@AllPinyin
                        )";
                foreach (string str in addItems)
                {
                    // Field 0 is not read and Code comes from field 14. AllPinyin is computed from
                    // the Name field rather than read from the row.
                    var arr = str.Split('|');
                    var parameters = new Dictionary<string, object>();
                    if (arr.Length >= 15)
                    {
                        parameters.Add("@Code", arr[14]);
                        parameters.Add("@Name", arr[1]);
                        parameters.Add("@Pinyin", arr[2]);
                        parameters.Add("@MarketNumber", arr[3]);
                        parameters.Add("@MarketCode", arr[4]);
                        parameters.Add("@DisplayCode", arr[5]);
                        parameters.Add("@ExprieDate", arr[6]);
                        parameters.Add("@Subject", arr[7]);
                        parameters.Add("@Limits", arr[8]);
                        parameters.Add("@TradeCode", arr[9]);
                        parameters.Add("@VarietyCode", arr[10]);
                        parameters.Add("@ExecutePrice", arr[11]);
                        parameters.Add("@TradeAmount", arr[12]);
                        parameters.Add("@OptionSide", arr[13]);
                        parameters.Add("@AllPinyin", PinYinClass.GetAllSpell(arr[1]));
                    }

                    dbActions.Add((insQuery, parameters));
                }

                _dbHelper.ExecuteTransaction(dbActions);
                // New rows may now match keys that were empty before, so the no-result cache is
                // discarded.
                _noQueryValueList = new List<string>();
            }
        }

        /// 从 Contracts 表删除数据
        /// item1: code|marketNumber
        public static void DeleteData(List<string> delItems)
        {
            lock (_objLock)
            {
                var dbActions = new List<(string query, Dictionary<string, object> parameters)>();
                // Matches on MarketNumber, not MarketCode. Deleting cannot make an empty search
                // non-empty, so the no-result cache is left as it is.
                string delQuery = "DELETE FROM Contracts WHERE Code = @Code AND MarketNumber = @MarketNumber";
                foreach (string str in delItems)
                {
                    var parameters = new Dictionary<string, object>();
                    var arr = str.Split('|');
                    if (arr.Length == 2)
                    {
                        parameters.Add("@Code", arr[0]);
                        parameters.Add("@MarketNumber", arr[1]);
                    }

                    dbActions.Add((delQuery, parameters));
                }

                _dbHelper.ExecuteTransaction(dbActions);
            }
        }

        /// <summary> 获取codemodel类 </summary>
        public static CodeModel GetCodeModel(string code, Exchange_F exchange)
        {
            CodeModel codeModel = null;
            List<CodeModel> list = new List<CodeModel>();
            // A symbol may match one row's Code and another row's TradeCode or DisplayCode, so
            // several rows can come back.
            string query = $"SELECT * FROM {_tableName} WHERE Code = @Code or TradeCode = @Code or DisplayCode = @Code ";
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("@Code", code);
            using (SqliteDataReader reader = _dbHelper.ExecuteReader(query, dic))
            {
                while (reader.Read())
                {
                    var model = ConvertToCodeModel(reader);
                    if (model != null)
                    {
                        list.Add(model);
                    }
                }
            }
            // With an exchange given, the last row whose normalised variety is found in
            // VarietyManager for that exchange wins. Rows with unknown varieties are skipped, and
            // null is returned when none fits. With the default exchange, the first row in reader
            // order is taken.
            if (exchange != Exchange_F.Default)
            {
                list?.ForEach(o =>
                {
                    if (VarietyManager.VarietyInfos.TryGetValue(o.VarietyCode, out var model) && model.Market == exchange)
                    {
                        codeModel = o;
                    }
                });
            }
            else 
            {
                if (list.Count > 0)
                    codeModel = list[0];
            }
            
            return codeModel;
        }

        public static CodeModel GetCodeModel(string code, Market market)
        {
            CodeModel codeModel = null;
            // The market restricts the match, and only the first row is read.
            string query = $"SELECT * FROM {_tableName} WHERE (Code = @Code or TradeCode = @Code or DisplayCode = @Code) AND MarketCode =  @MarketCode  ";
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("@Code", code);
            dic.Add("@MarketCode", market.SafeToString());
            using (SqliteDataReader reader = _dbHelper.ExecuteReader(query, dic))
            {
                if (reader.Read())
                {
                    codeModel = ConvertToCodeModel(reader);
                }
            }

            return codeModel;
        }


        /// <summary>
        /// Derives the product class from the market and normalises the variety code. Branches are
        /// tried in order, and a market that parses as bad, or fits none of them, keeps class None
        /// and the stored variety.
        /// </summary>
        private static CodeModel ConvertToCodeModel(SqliteDataReader reader)
        {
            try
            {
                ProductClass code = ProductClass.None;
                var market = Market.Parse(reader["MarketCode"].ToString());
                var varietyCode = reader["VarietyCode"].ToString();
                string oriVarietyCode = varietyCode;
                if (!market.IsBad && MarketTypeExtension.IsOption(market) && !MarketEx.IsStockOption(market))
                {
                    /*期货期权*/
                    code = ProductClass.Option;
                    // Outside index options, a trailing uppercase "O" is dropped. A stored "mO"
                    // becomes "m" and then "-m", while IndexOption, ZZOption and ZZSOption results
                    // are uppercased instead.
                    if (!market.IsOneOf(Markets.IndexOption) && varietyCode.EndsWith("O"))
                    {
                        varietyCode = varietyCode.Substring(0, varietyCode.Length - 1);
                    }
                    /*期权品种代码加前缀“-”*/
                    varietyCode = market.IsOneOf(Markets.IndexOption, Markets.ZZOption, Markets.ZZSOption) ? varietyCode.ToUpper() : varietyCode.ToLower();
                    oriVarietyCode = "-" + varietyCode;
                }
                else if (!market.IsBad && MarketTypeExtension.IsArbitrageMarket(market))
                {
                    /*套利*/
                    code = ProductClass.Arbitrage;
                    // For these four markets, "SP M" becomes "SP m". Only the first two
                    // space-separated parts are kept, and other arbitrage markets keep the stored
                    // value.
                    if (market.IsOneOf(Markets.UDFM, Markets.UGAM, Markets.USAM, Markets.UNAM))
                    {
                        string[] parts = varietyCode.Split(" ");
                        if (parts.Count() > 1)
                        {
                            oriVarietyCode = parts[0] + " " + parts[1].ToLower();
                        }
                    }
                }
                else if (!market.IsBad && MarketTypeExtension.IsOnlyChinaFutures(market))
                {
                    /*期货*/
                    code = ProductClass.Futures;
                    // Futures varieties are uppercased for ZhengZhouFutures and IndexFuture and
                    // lowercased elsewhere.
                    oriVarietyCode = market.IsOneOf(Markets.ZhengZhouFutures, Markets.IndexFuture) ? varietyCode.ToUpper() : varietyCode.ToLower();
                }
                else if (!market.IsBad && MarketEx.IsStockOption(market))
                {
                    /*个股期权*/
                    code = ProductClass.StockOption;
                }
                else if (!market.IsBad && MarketEx.IsStock(market))
                {
                    /*现货*/
                    code = ProductClass.Stock;
                }

                /*行权价格*/
                double.TryParse(reader["ExecutePrice"]?.ToString(), out double execute);

                /*合约类型（是否为看涨期权） 0看涨，1看跌*/
                OptionSide optionSide = reader["OptionSide"]?.ToString() == "1" ? OptionSide.Put : OptionSide.Call;

                /*每手数量*/
                double.TryParse(reader["TradeAmount"]?.ToString(), out double tradeAmount);

                /*合约名称全拼音*/
                string allPinyin = reader["AllPinyin"]?.ToString();

                // VarietyCode carries the normalised value and OriVarietyCode the stored column.
                // Unparseable prices and amounts become 0, and any OptionSide other than "1" means
                // Call.
                return new CodeModel()
                {
                    Code = reader["Code"]?.ToString(),
                    Name = reader["Name"]?.ToString(),
                    Pinyin = reader["Pinyin"]?.ToString(),
                    MarketNumber = reader["MarketNumber"]?.ToString(),
                    MarketCode = reader["MarketCode"]?.ToString(),
                    DisplayCode = reader["DisplayCode"]?.ToString(),
                    ExpiryDate = reader["ExprieDate"]?.ToString(),
                    Subject = reader["Subject"]?.ToString(),
                    Limits = reader["Limits"]?.ToString(),
                    TradeCode = reader["TradeCode"]?.ToString(),
                    VarietyCode = oriVarietyCode,
                    OriVarietyCode = reader["VarietyCode"]?.ToString(),
                    ProductClass = code,
                    OptionSide = optionSide,
                    ExecutePrice = execute,
                    TradeAmount = tradeAmount,
                    AllPinyin = allPinyin
                };
            }
            catch (Exception ex)
            {
                // A failing row logs and yields null, and every caller skips null models.
                APMException.AddQuoteExceptionAndLocal(ex, "CodeDB.ConvertToCodeModel", "");
                return null;
            }
        }

        /// <summary> 根据市场代码查询codemodel </summary>
        /// <param name="marketCodes">市场代码列表</param>
        public static List<CodeModel> QueryByMarketCodes(List<string> marketCodes)
        {
            var list = new List<CodeModel>();
            // 用参数绑定防止SQL注入，且TradeCode必须存在，这是必须的，否则无法订阅
            string inClause = string.Join(",", marketCodes.Select((t, value) => $"@p{value}"));
            // Comparing with '' also excludes rows whose TradeCode is NULL, because SQL treats
            // that comparison as not true.
            string query = $"SELECT * FROM {_tableName} WHERE MarketCode IN ({inClause}) AND TradeCode != ''";
            var dic = new Dictionary<string, object>();
            for (int i = 0; i < marketCodes.Count; i++)
            {
                dic.Add($"@p{i}", marketCodes[i]);
            }

            using (SqliteDataReader reader = _dbHelper.ExecuteReader(query, dic))
            {
                while (reader.Read())
                {
                    var model = ConvertToCodeModel(reader);
                    if (model != null)
                    {
                        list.Add(model);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// 模糊查询合约代码列表。使用 LIKE 查询
        /// </summary>
        /// <param name="query"></param>
        /// <param name="futuresCodes"></param>
        /// <param name="optionsCodes"></param>
        /// <param name="maxResults">返回的数据量</param>
        public static List<CodeModel> QueryByKey(string query, List<string> futuresCodes, List<string> optionsCodes, int maxResults = 30)
        {
            var uniqueCodes = new HashSet<string>();
            var finalResults = new List<CodeModel>();

            // Each list is flattened into one string separated by "','", which QueryKeyByColumn
            // splits again. An empty list becomes a single empty market code, so that pass matches
            // only rows with an empty MarketCode.
            string futuresInClause = string.Join("','", futuresCodes);
            string optionsInClause = string.Join("','", optionsCodes);
            // Any key that starts with a key already known to be empty for the same markets
            // returns immediately, because longer prefixes cannot match more rows.
            string cacheKey = futuresInClause + "\n" + optionsInClause + "\n" + query;
            lock (_objLock)
            {
                // For example, if "A','B\nC\ns" is cached, the key "sr" for the same markets
                // starts with it and returns empty. An empty key that once found nothing blocks
                // every key for those markets until the next InsertData.
                foreach (string nq in _noQueryValueList)
                {
                    if (cacheKey.StartsWith(nq)) return finalResults;
                }
            }

            // 定义优先级顺序的列
            string[] searchColumns = { "DisplayCode", "Pinyin", "Name", "AllPinyin" };

            // 1. 先查期货合约
            var marketCodes = new List<string>
            {
                futuresInClause,
                optionsInClause
            };

            // Futures markets are searched before option markets. Within each, columns are
            // searched in priority order, and each call asks only for the remaining slots while
            // excluding codes already found. With maxResults 30, if DisplayCode returns 12 rows,
            // Pinyin is asked for at most 18.
            foreach (var market in marketCodes)
            {
                if (finalResults.Count >= maxResults) break;

                // 按列优先级查询
                foreach (var column in searchColumns)
                {
                    if (finalResults.Count >= maxResults) break;

                    var results = QueryKeyByColumn(
                        query,
                        column,
                        market,
                        maxResults - finalResults.Count,
                        uniqueCodes);

                    AddResults(finalResults, results, uniqueCodes);
                }
            }

            lock (_objLock)
            {
                // Only searches that found nothing are cached, and Contains keeps duplicate
                // entries out.
                if (finalResults.Count < 1 && !_noQueryValueList.Contains(cacheKey))
                {
                    _noQueryValueList.Add(cacheKey);
                }
            }

            return finalResults.Take(maxResults).ToList();
        }

        /// <summary>
        /// 按指定列进行查询
        /// </summary>
        private static List<CodeModel> QueryKeyByColumn(string searchKey, string searchColumn,
            string inClause, int limit, HashSet<string> excludeCodes)
        {
            var results = new List<CodeModel>();
            var dic = new Dictionary<string, object>
            {
                { "@limit", limit },
                { "@querykey", searchKey + "%" }
            };

            // 市场代码使用参数绑定
            string[] marketCodes = inClause.Split(new[] { "','" }, StringSplitOptions.None);
            for (int i = 0; i < marketCodes.Length; i++)
            {
                dic.Add($"@m{i}", marketCodes[i]);
            }
            string marketIn = string.Join(",", marketCodes.Select((t, i) => $"@m{i}"));

            // 使用LIKE进行查询，但优化为前缀匹配
            string sql = $@"SELECT * FROM Contracts 
                                    WHERE MarketCode IN ({marketIn}) 
                                    AND ({searchColumn} LIKE @querykey) 
                                    AND (TradeCode != '' OR Code Like '%7777' OR Code Like '%8888' OR Code Like '%9999')";
            // 排除已经存在的结果
            if (excludeCodes.Count > 0)
            {
                // Exclusion is by Code alone, so a code found in one market also hides rows with
                // that code in another market.
                var excludeList = excludeCodes.ToList();
                for (int i = 0; i < excludeList.Count; i++)
                {
                    dic.Add($"@e{i}", excludeList[i]);
                }
                string excludeIn = string.Join(",", excludeList.Select((t, i) => $"@e{i}"));
                sql += $" AND Code NOT IN ({excludeIn})";
            }

            // Rows are ordered by Subject and then Name before the limit is applied, so the
            // cut-off follows that order.
            sql += "ORDER BY Subject,Name LIMIT @limit ";
            using (var reader = _dbHelper.ExecuteReader(sql, dic))
            {
                while (reader.Read())
                {
                    var model = ConvertToCodeModel(reader);
                    if (model != null)
                        results.Add(model);
                }

                return results;
            }
        }

        /// <summary>
        ///  添加到结果集（去重）
        /// </summary>
        private static void AddResults(List<CodeModel> finalResults, List<CodeModel> newResults,
            HashSet<string> existingCodes)
        {
            // Adding each new code to the shared set makes later QueryKeyByColumn calls exclude
            // it, and it also drops repeats within one batch.
            foreach (var model in newResults)
            {
                if (!existingCodes.Contains(model.Code))
                {
                    finalResults.Add(model);
                    existingCodes.Add(model.Code);
                }
            }
        }
    }
}
