/*
 * Keeps a local SQLite table of contract records and answers lookups and keyword searches over it,
 * turning each row into a CodeModel whose variety code and product class depend on the row's
 * market. The static constructor opens the database through SQLiteHelper and builds the table,
 * extra columns and indexes before any other member of the class is used. InsertData and
 * DeleteData turn pipe-delimited strings into one command list and run it under _objLock.
 * InsertData also empties the list of keyword searches that found nothing, which QueryByKey checks
 * before it queries. Reads pass rows through ConvertToCodeModel, and the queries that return lists
 * skip rows for which it returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GalvaRia.Util;
using GalvaRia.Logging;
using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using Microsoft.Data.Sqlite;
using Serilog;

// ReSharper disable once CheckNamespace
namespace GalvaRia.ServiceBase.Instruments
{
    /// <summary>
    /// Every member is static, so all callers share one SQLiteHelper, one lock and one negative
    /// search cache for the life of the process.
    /// </summary>
    public static class CodeDB
    {
        /// <summary>
        /// Bare file name; ServiceBasePaths.GetCodeDbPath joins it to the code database directory
        /// in FileName.
        /// </summary>
        static readonly string _dbFile = "code-db.db";
        /// <summary>
        /// Used to build the CREATE TABLE, the helper's AddColumn calls and the error messages,
        /// while the index, insert, delete and query SQL spell out Contracts directly.
        /// </summary>
        static readonly string _tableName = "Contracts";
        /// <summary>
        /// Taken by table creation, index creation, InsertData and DeleteData so that schema
        /// changes and writes never overlap; the query methods read without it.
        /// </summary>
        static readonly object _objLock = new object();

        /// <summary>
        /// Created once in the static constructor and shared by every read and write below.
        /// </summary>
        static SQLiteHelper _dbHelper;

        /// <summary>
        /// 不存在的查询，下次不再查询
        /// </summary>
        static List<string> _noQueryValueList;

        #region 私有方法

        static string FilePath
        {
            get
            {
                return GalvaRia.ServiceBase.Infrastructure.ServiceBasePaths.GetCodeDbDir();
            }
        }

        static string FileName
        {
            get
            {
                return GalvaRia.ServiceBase.Infrastructure.ServiceBasePaths.GetCodeDbPath(_dbFile);
            }
        }

        /// <summary>
        /// The order matters: the helper and the cache list must exist before InitDB runs, because
        /// InitDB uses the helper.
        /// </summary>
        static CodeDB()
        {
            _dbHelper = new SQLiteHelper(FileName, true);
            _noQueryValueList = new List<string>();
            InitDB();
        }

        static void InitDB()
        {
            // Creates the table first, then asks for the four later columns, then builds the
            // indexes, since both later steps need the table. A failure is logged and not
            // rethrown, so the type still loads and later queries surface their own errors.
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

        /// <summary>
        /// 检查库还是否存在，如果不存在则创建
        /// </summary>
        /// <returns>true 存在 NOET false 创建失败</returns>
        public static bool CheckAndCreateDB()
        {
            // The directory is created before CreateDBTable because SQLite cannot create a file in
            // a missing folder. CreateDBTable logs and swallows its own errors, so true here only
            // means no exception reached this method.
            try
            {
                if (!System.IO.Directory.Exists(FilePath))
                {
                    System.IO.Directory.CreateDirectory(FilePath);
                }

                CreateDBTable();
                return true;
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CodeDB.CheckAndCreateDB", "");
                return false;
            }
        }

        /// <summary>
        /// 检查表是否生成，没有创建
        /// </summary>
        static void CreateDBTable()
        {
            // The composite key on (Code, MarketCode) lets the same code exist once per market.
            // INSERT OR IGNORE in InsertData relies on that key to skip duplicates.
            lock (_objLock)
            {
                try
                {
                    // 通用列类型
                    string sql =
                        @"
                        CREATE TABLE IF NOT EXISTS " + _tableName + @" (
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
                    // IF NOT EXISTS makes this a no-op when the table is already there, so it can
                    // run on every start.
                    _dbHelper.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    // 写入日志,如果表创建失败，再说别的
                    APMException.AddTradeExceptionAndLocal(ex, "CodeDB.CreateDBTable", "");
                }
            }
        }

        /// <summary>
        /// 检查是否存在数据库表
        /// </summary>
        public static bool IsExistContractDBTable()
        {
            try
            {
                // The name is a literal 'Contracts' rather than _tableName. Any count above zero
                // means the table exists, and an error reads as false.
                string sql = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Contracts';";
                if (Convert.ToInt32(_dbHelper.ExecuteScalar(sql)) > 0)
                {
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

        /// <summary>
        /// 补充列
        /// </summary>
        static void AddMissingColumns()
        {
            try
            {
                // These four names are also declared in CREATE TABLE; each is handed to the
                // helper's AddColumn as TEXT. An exception in any call stops the loop, skips the
                // remaining names and is logged.
                var addColumnList = new List<string> { "OptionSide", "ExecutePrice", "TradeAmount", "AllPinyin" };

                foreach (var column in addColumnList)
                {
                    _dbHelper.AddColumn(_tableName, column, "TEXT");
                }
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CodeDB.AddMissingColumns", "");
            }
        }

        /// <summary>
        /// 创建索引
        /// </summary>
        public static void CreateIndexesForContracts()
        {
            lock (_objLock)
            {
                try
                {
                    // The three indexes cover the columns GetCodeModel matches against: Code,
                    // TradeCode and DisplayCode.
                    string sql = @"
                         CREATE INDEX IF NOT EXISTS idx_contracts_code ON Contracts (Code);
                         CREATE INDEX IF NOT EXISTS idx_contracts_tradecode ON Contracts (TradeCode);
                         CREATE INDEX IF NOT EXISTS idx_contracts_displaycode ON Contracts (DisplayCode);";

                    _dbHelper.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    APMException.AddTradeExceptionAndLocal(ex, "CodeDB.CreateIndexesForContracts", "");
                }
            }
        }

        #endregion

        #region 内容更新

        /// <summary>
        /// 插入或更新相关数据
        /// </summary>
        /// <param name="addItems"></param>
        public static void InsertData(List<string> addItems, bool isClearData = false)
        {
            // The whole batch, including the optional clear, is built and run while the lock is
            // held, so DeleteData or another InsertData cannot interleave with it.
            lock (_objLock)
            {
                var commandList = new List<(string Sql, Dictionary<string, object> Params)>();

                // The DELETE is added first, so it runs before any insert in the same command
                // list.
                if (isClearData)
                {
                    string sql = "DELETE FROM Contracts";
                    commandList.Add((sql, null));
                }

                // OR IGNORE keeps the row already stored when an item repeats an existing (Code,
                // MarketCode) pair; the new values are not written over it.
                string sqlInsert = @"
                        INSERT OR IGNORE INTO Contracts (
                            Code, Name, Pinyin, MarketNumber, MarketCode, DisplayCode, ExprieDate, Subject, Limits, TradeCode, VarietyCode,ExecutePrice,TradeAmount,OptionSide,AllPinyin
                        ) VALUES (
                            @Code, @Name, @Pinyin, @MarketNumber, @MarketCode, @DisplayCode, @ExprieDate, @Subject, @Limits, @TradeCode, @VarietyCode,@ExecutePrice,@TradeAmount,@OptionSide,@AllPinyin
                        )";

                foreach (var item in addItems)
                {
                    // Each item is one '|'-separated record of at least 15 fields. For example,
                    // fields 1–13 fill Name through OptionSide and field 14 fills Code; field 0 is
                    // not read.
                    var vals = item.Split('|');
                    var parameters = new Dictionary<string, object>();

                    if (vals.Length >= 15)
                    {
                        parameters.Add("@Code", vals[14]);
                        parameters.Add("@Name", vals[1]);
                        parameters.Add("@Pinyin", vals[2]);
                        parameters.Add("@MarketNumber", vals[3]);
                        parameters.Add("@MarketCode", vals[4]);
                        parameters.Add("@DisplayCode", vals[5]);
                        parameters.Add("@ExprieDate", vals[6]);
                        parameters.Add("@Subject", vals[7]);
                        parameters.Add("@Limits", vals[8]);
                        parameters.Add("@TradeCode", vals[9]);
                        parameters.Add("@VarietyCode", vals[10]);
                        parameters.Add("@ExecutePrice", vals[11]);
                        parameters.Add("@TradeAmount", vals[12]);
                        parameters.Add("@OptionSide", vals[13]);
                        // AllPinyin is not taken from the input; it is computed from the Name
                        // field.
                        parameters.Add("@AllPinyin", PinYinClass.GetAllSpell(vals[1]));
                    }

                    commandList.Add((sqlInsert, parameters));
                }

                _dbHelper.ExecuteTransaction(commandList);
                // Clearing after the batch means a search that failed before this insert is tried
                // against the database again.
                lock (_noQueryValueList)
                {
                    _noQueryValueList.Clear();
                }
            }
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        /// <param name="delItems"></param>
        public static void DeleteData(List<string> delItems)
        {
            lock (_objLock)
            {
                var commandList = new List<(string Sql, Dictionary<string, object> Params)>();

                // Each item is "Code|MarketNumber"; the row is matched on MarketNumber, not on the
                // MarketCode half of the primary key.
                string sqlInsert = @"DELETE FROM Contracts WHERE Code = @Code AND MarketNumber = @MarketNumber";

                foreach (var item in delItems)
                {
                    var parameters = new Dictionary<string, object>();
                    var vals = item.Split('|');
                    if (vals.Length == 2)
                    {
                        parameters.Add("@Code", vals[0]);
                        parameters.Add("@MarketNumber", vals[1]);
                    }

                    commandList.Add((sqlInsert, parameters));
                }

                _dbHelper.ExecuteTransaction(commandList);
            }
        }
        #endregion

        #region 内容查询
        /// <summary>
        /// 根据code、交易所获取合约规则
        /// </summary>
        /// <param name="code"></param>
        /// <param name="exchange"></param>
        /// <returns></returns>
        public static CodeModel GetCodeModel(string code, Exchange_F exchange)
        {
            CodeModel codeModel = null;
            var lstCodeModels = new List<CodeModel>();
            // One code can match several rows, such as the same code in different markets or a
            // value that is one row's Code and another's TradeCode, so every match is collected
            // before choosing.
            var sql = "SELECT * FROM Contracts WHERE Code = @Code or TradeCode = @Code or DisplayCode = @Code ";

            var param = new Dictionary<string, object> { { "@Code", code } };
            using (var reader = _dbHelper.ExecuteReader(sql, param))
            {
                while (reader.Read())
                {
                    var con = ConvertToCodeModel(reader);
                    if (con != null)
                    {
                        lstCodeModels.Add(con);
                    }
                }
            }

            // 1.交易所一定要相同
            // 2.没有指定交易所就取第1个
            if (exchange != Exchange_F.NONE)
            {
                // The row's VarietyCode here is the normalized form from ConvertToCodeModel, such
                // as "-m" for an option, and that is the key used in VarietyInfos. Every match
                // assigns codeModel, so the last matching row wins. A row whose variety is
                // unknown, or in another exchange, is skipped, and null is returned if none fit.
                lstCodeModels?.ForEach(o =>
                {
                    if (VarietyManager.VarietyInfos.TryGetValue(o.VarietyCode, out var varietyInfo) && varietyInfo.Market == exchange)
                    {
                        codeModel = o;
                    }
                });
            }
            else if (lstCodeModels.Count > 0)
            {
                // With no exchange given, the first row in reader order is returned.
                codeModel = lstCodeModels[0];
            }

            return codeModel;
        }

        /// <summary>
        /// 根据code或tradeCode、交易所获取合约规则
        /// </summary>
        /// <param name="code"></param>
        /// <param name="exchange"></param>
        /// <returns></returns>
        public static CodeModel GetCodeModel(string code, Market market)
        {
            CodeModel codeModel = null;
            // The market filter is the Market's SafeToString text compared with the stored
            // MarketCode text.
            var sql = "SELECT * FROM Contracts WHERE (Code = @Code or TradeCode = @Code or DisplayCode = @Code) AND MarketCode =  @MarketCode  ";
            var param = new Dictionary<string, object>
                            {
                                { "@Code", code },
                                { "@MarketCode", market.SafeToString() }
                            };

            using (var reader = _dbHelper.ExecuteReader(sql, param))
            {
                // Only the first matching row is read; any others are ignored.
                if (reader.Read())
                {
                    codeModel = ConvertToCodeModel(reader);
                }
            }

            return codeModel;
        }

        /// <summary>
        /// Derives the product class from the market and rewrites VarietyCode into the form the
        /// rest of the code looks up, while OriVarietyCode keeps the stored value.
        /// </summary>
        static CodeModel ConvertToCodeModel(SqliteDataReader reader)
        {
            try
            {
                var productClass = ProductClass.None;
                var market = Market.Parse(reader["MarketCode"].ToString());
                var oriVarietyCode = reader["VarietyCode"].ToString();
                var varietyCode = oriVarietyCode;
                // Stock options are kept out of this branch and reach the StockOption case below.
                if (!market.IsBad && market.IsOption() && !market.IsStockOption())
                {
                    productClass = ProductClass.Option;
                    // 期权品种要去掉后面的O
                    if (!market.IsOneOf(Markets.IndexOption) && oriVarietyCode.EndsWith('O'))
                    {
                        // Example: a stored variety "mO" becomes "m", is lowercased and then
                        // prefixed, giving "-m". Index options keep the trailing character.
                        oriVarietyCode = oriVarietyCode.Substring(0, oriVarietyCode.Length - 1);
                    }

                    // The "-" prefix marks an option variety, so it never equals the futures
                    // variety key of the same letters.
                    oriVarietyCode = market.IsOneOf(Markets.IndexOption, Markets.ZZOption, Markets.ZZSOption) ? oriVarietyCode.ToUpper() : oriVarietyCode.ToLower();
                    varietyCode = "-" + oriVarietyCode;
                }
                else if (!market.IsBad && market.IsArbitrageMarket())
                {
                    productClass = ProductClass.Arbitrage;
                    if (market.IsOneOf(Markets.UDFM, Markets.UGAM, Markets.USAM, Markets.UNAM))
                    {
                        // 境外的Sub品种需要转换
                        var subStrs = oriVarietyCode.Split(" ", StringSplitOptions.None);
                        // Example: "ABC DEF" becomes "ABC def". A value without a space keeps its
                        // stored form.
                        if (subStrs.Length > 1)
                        {
                            varietyCode = subStrs[0] + " " + subStrs[1].ToLower();
                        }
                    }
                }
                else if (!market.IsBad && market.IsOnlyChinaFutures())
                {
                    productClass = ProductClass.Futures;
                    // 整个品种小写、除了郑州、沪深指数
                    varietyCode = market.IsOneOf(Markets.ZhengZhouFutures, Markets.IndexFuture) ? oriVarietyCode.ToUpper() : oriVarietyCode.ToLower();
                }
                else if (!market.IsBad && market.IsStockOption())
                {
                    productClass = ProductClass.StockOption;
                }
                else if (!market.IsBad && market.IsStock())
                {
                    productClass = ProductClass.Stock;
                }

                var executePrice =0d;
                // A missing or non-numeric price leaves 0, since TryParse sets its out value to 0
                // on failure.
                double.TryParse(reader["ExecutePrice"]?.ToString(),out executePrice);

                // Only the text "1" means Call; any other value, including null or empty, becomes
                // Put.
                var optionSideObj = reader["OptionSide"]?.ToString() == "1" ? OptionSide.Call : OptionSide.Put;

                var tradeAmount = 0d;
            double.TryParse(reader["TradeAmount"]?.ToString(), out tradeAmount);

                var allPinyin = reader["AllPinyin"]?.ToString();

                return new CodeModel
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
                    VarietyCode = varietyCode,
                    OriVarietyCode =reader["VarietyCode"]?.ToString() ,
                    ProductClass = productClass,
                    OptionSide= optionSideObj,
                    ExecutePrice = executePrice,
                    TradeAmount = tradeAmount,
                    AllPinyin =allPinyin
                };
            }
            catch (Exception ex)
            {
                // Returning null makes the list-building queries skip this row instead of failing
                // the whole read.
                APMException.AddQuoteExceptionAndLocal(ex, "CodeDB.ConvertToCodeModel", "");
                return null;
            }
        }

        /// <summary>
        /// 根据市场编号查询合约
        /// </summary>
        /// <param name="code"></param>
        /// <param name="exchange"></param>
        /// <returns></returns>
        public static List<CodeModel> QueryByMarketCodes(List<string> marketCodes)
        {
            var results = new List<CodeModel>();

            // 动态构建 IN 子句占位符
            var inClause = string.Join(",", marketCodes.Select((_, index) => $"@p{index}"));

            // Every market code gets its own @pN parameter. Rows with an empty TradeCode are left
            // out, and so are rows with a NULL TradeCode, because NULL != '' is not true in SQL.
            var sql = $"SELECT * FROM Contracts WHERE MarketCode IN ({inClause}) AND TradeCode != ''";


            var param = new Dictionary<string, object>();

            // 添加参数到字典
            for (int i = 0; i < marketCodes.Count; i++)
            {
                param.Add($"@p{i}", marketCodes[i]);
            }

            using (var reader = _dbHelper.ExecuteReader(sql, param))
            {
                while (reader.Read())
                {
                    var con = ConvertToCodeModel(reader);
                    if (con != null)
                    {
                        results.Add(con);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// 根据关键字查询合约，精确到指定交易所,代号相同远期合约优先
        /// </summary>
        /// <param name="query"></param>
        /// <param name="futuresCodes"></param>
        /// <param name="optionsCodes"></param>
        /// <param name="maxResults"></param>
        /// <returns></returns>
        public static List<CodeModel> QueryByKey(string query, List<string> futuresCodes, List<string> optionsCodes, int maxResults = 30)
        {
            var existingCodes = new HashSet<string>();
            var finalResults = new List<CodeModel>();

            // The market lists are joined with "','" and are split apart again in
            // QueryKeyByColumn, so a market code that contains that sequence would split wrongly.
            var futuresCodesOne = string.Join("','", futuresCodes);
            var optionsCodesOne = string.Join("','", optionsCodes);

            // Queries that earlier found nothing for the same market lists act as a negative cache. A query starting with
            // one of them returns empty without touching the database: after "xyz" finds nothing,
            // "xyzw" does too. InsertData empties the cache, so contracts inserted later are found.
            var cacheKey = futuresCodesOne + "\n" + optionsCodesOne + "\n" + query;
            lock (_noQueryValueList)
            {
                foreach (var item in _noQueryValueList)
                {
                    if (cacheKey.StartsWith(item, StringComparison.Ordinal))
                    {
                        return finalResults;
                    }
                }
            }

            // 搜索列数组
            var searchColumns = new string[] { "DisplayCode", "Pinyin", "Name", "AllPinyin" };
            // Futures markets are searched before option markets. Within each group the columns
            // are tried in the order above, so a display-code hit ranks ahead of a pinyin or name
            // hit.
            var codesstrs = new List<string>() { futuresCodesOne, optionsCodesOne };

            foreach (var codes in codesstrs)
            {
                if (finalResults.Count >= maxResults)
                {
                    break;
                }

                foreach (var oneColumn in searchColumns)
                {
                    if (finalResults.Count >= maxResults)
                    {
                        break;
                    }

                    // Each column query asks only for the remaining room and excludes codes
                    // already found. Example: maxResults 30 and 12 DisplayCode hits leave a limit
                    // of 18 for the Pinyin query.
                    var oneResults = QueryKeyByColumn(query, oneColumn, codes, maxResults - finalResults.Count, existingCodes);

                    // Deduplication is by Code alone, so the same code from a second market is
                    // dropped once the first has been taken.
                    AddResults(finalResults, oneResults, existingCodes);
                }
            }

            // 什么都没查到才加入
            if (finalResults.Count < 1)
            {
                lock (_noQueryValueList)
                {
                    if (!_noQueryValueList.Contains(cacheKey))
                    {
                        _noQueryValueList.Add(cacheKey);
                    }
                }
            }

            // A cache entry is added only when both groups and all four columns returned nothing.
            return finalResults.Take(maxResults).ToList();
        }

        /// <summary>
        /// 搜索首页只按名称/简拼/代码搜索，但不能丢掉已有数据库里的指数、境外等市场数据。
        /// </summary>
        public static List<CodeModel> QueryAllMarketsByKey(string query, int maxResults = 30)
        {
            var results = new List<CodeModel>();
            // A blank query or a non-positive limit returns an empty list without touching the
            // database.
            if (string.IsNullOrWhiteSpace(query) || maxResults <= 0)
            {
                return results;
            }

            // The backslash is doubled first so the escapes added for % and _ are not doubled in
            // turn. Example: "a_b" becomes "a\_b", so _ matches only a literal underscore.
            var escaped = query.Trim()
                .Replace(@"\", @"\\", StringComparison.Ordinal)
                .Replace("%", @"\%", StringComparison.Ordinal)
                .Replace("_", @"\_", StringComparison.Ordinal);

            // Unlike QueryByKey, this search has no market filter and no TradeCode condition. Rows
            // are ranked 0 for an exact Code/DisplayCode, 1 for an exact Name/Pinyin, 2 and 3 for
            // the same prefixes, and 4 for any other substring hit. Ties are ordered by
            // MarketCode, then Code.
            const string sql = @"SELECT * FROM Contracts
WHERE Code LIKE @contains ESCAPE '\' OR DisplayCode LIKE @contains ESCAPE '\'
   OR Name LIKE @contains ESCAPE '\' OR Pinyin LIKE @contains ESCAPE '\'
   OR AllPinyin LIKE @contains ESCAPE '\'
ORDER BY CASE
    WHEN Code = @exact COLLATE NOCASE OR DisplayCode = @exact COLLATE NOCASE THEN 0
    WHEN Name = @exact COLLATE NOCASE OR Pinyin = @exact COLLATE NOCASE THEN 1
    WHEN Code LIKE @prefix ESCAPE '\' OR DisplayCode LIKE @prefix ESCAPE '\' THEN 2
    WHEN Name LIKE @prefix ESCAPE '\' OR Pinyin LIKE @prefix ESCAPE '\' THEN 3
    ELSE 4 END, MarketCode, Code
LIMIT @limit";

            var parameters = new Dictionary<string, object>
            {
                ["@exact"] = query.Trim(),
                ["@prefix"] = escaped + "%",
                ["@contains"] = "%" + escaped + "%",
                ["@limit"] = maxResults
            };

            using (var reader = _dbHelper.ExecuteReader(sql, parameters))
            {
                while (reader.Read())
                {
                    var item = ConvertToCodeModel(reader);
                    if (item != null)
                    {
                        results.Add(item);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// 查询所有合约
        /// </summary>
        /// <returns></returns>
        public static List<CodeModel> QueryAll()
        {
            var results = new List<CodeModel>();
            // Reads the whole table with no filter or limit.
            using (var reader = _dbHelper.ExecuteReader("SELECT * FROM Contracts", new Dictionary<string, object>()))
            {
                while (reader.Read())
                {
                    var item = ConvertToCodeModel(reader);
                    if (item != null)
                    {
                        results.Add(item);
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// searchColumn is put into the SQL as text, so it must be one of the fixed column names
        /// from QueryByKey. The key matches only as a prefix, and no LIKE characters in it are
        /// escaped.
        /// </summary>
        static List<CodeModel> QueryKeyByColumn(string searchKey, string searchColumn, string inClause, int limit, HashSet<string> excludeCodes)
        {
            var results = new List<CodeModel>();

            var parameters = new Dictionary<string, object>
                                {
                                    { "@limit", limit },
                                    { "@querykey", $"{searchKey}%" }
                                };

            // 市场代码以参数传入
            var marketCodes = inClause.Split("','");
            // An empty market list becomes one empty-string parameter, so only rows whose
            // MarketCode is empty can match.
            var marketParams = string.Join(",", marketCodes.Select((_, index) => $"@m{index}"));
            for (int i = 0; i < marketCodes.Length; i++)
            {
                parameters.Add($"@m{i}", marketCodes[i]);
            }

            // Rows with an empty TradeCode still pass when Code ends in 7777, 8888 or 9999.
            var sql = $@"SELECT * FROM Contracts 
                                    WHERE MarketCode IN ({marketParams}) 
                                    AND ({searchColumn} LIKE @querykey) 
                                    AND (TradeCode != '' OR Code Like '%7777' OR Code Like '%8888' OR Code Like '%9999')";

            // Each code already collected gets its own @eN parameter. The set grows with each
            // call, so later calls send more parameters.
            if (excludeCodes.Count > 0)
            {
                var excludeParams = string.Join(",", excludeCodes.Select((_, index) => $"@e{index}"));
                sql += $@" AND Code NOT IN ({excludeParams})";

                var index = 0;
                foreach (var excludeCode in excludeCodes)
                {
                    parameters.Add($"@e{index++}", excludeCode);
                }
            }

            // Within one call, rows are ordered by Subject, then Name, before the limit is
            // applied.
            sql += "ORDER BY Subject,Name LIMIT @limit ";

            using (var reader = _dbHelper.ExecuteReader(sql, parameters))
            {
                while (reader.Read())
                {
                    var item = ConvertToCodeModel(reader);
                    if (item != null)
                    {
                        results.Add(item);
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// 将不残在的列表加入最终结果
        /// </summary>
        /// <param name="finalResults"></param>
        /// <param name="newResults"></param>
        /// <param name="existingCodes"></param>
        static void AddResults(List<CodeModel> finalResults, List<CodeModel> newResults, HashSet<string> existingCodes)
        {
            // The first CodeModel seen for a code is kept. existingCodes is updated at the same
            // time, so later column queries exclude that code in SQL too.
            foreach (var item in newResults)
            {
                if (!existingCodes.Contains(item.Code))
                {
                    finalResults.Add(item);
                    existingCodes.Add(item.Code);
                }
            }
        }

        #endregion
    }
}
