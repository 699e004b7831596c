/*
 * Keeps futures reference data in a local SQLite table whose columns are named after
 * FuturesDataType values. On first access the single instance opens the database, creates the
 * table and inserts a seed row. QueryAsync reads a column from the first row, while
 * UpdateDataAsync calls AddColumn and then writes the value into every row. Writes run on the
 * thread pool and are serialized by the same static lock that guards instance creation; failures
 * are logged, not thrown.
 */
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;
namespace GalvaRia.ServiceBase.FuturesWeb;

public class FuturesDataBackupManager : IDisposable
{
    private static readonly object _objLock = new object();

    /// <summary>
    /// Volatile, so the unlocked first check in Instance sees a fully constructed object published
    /// by another thread.
    /// </summary>
    private static volatile FuturesDataBackupManager _instance = null;
    
    private readonly SQLiteHelper _dbHelper;
    private string _configPath;
    private string _configDirectory;
    private bool _disposedValue;
    
    /// <summary>
    /// 表名
    /// </summary>
    private readonly string _tableName = "FuturesData";
    
    public static FuturesDataBackupManager Instance
    {
        get
        {
            // Double-checked locking: the lock is taken only until the instance exists, and the
            // inner check stops two racing threads from both constructing one.
            if (_instance is null)
            {
                lock (_objLock)
                {
                    if (_instance is null)
                    {
                        _instance = new FuturesDataBackupManager();
                    }
                }
            }
            return _instance;
        }
    }
    
    private FuturesDataBackupManager()
    {
        _configDirectory = ServiceBasePaths.GetFuturesDataBackupDir();
        _configPath = ServiceBasePaths.GetFuturesDataBackupDbPath();

        _dbHelper = new SQLiteHelper(_configPath, true);
        // Runs on every construction, so each new process adds one more seed row to an existing
        // database. Reads use LIMIT 1, and updates write to all rows.
        CreateTable();
    }

    public async Task<string> QueryAsync(string columnName)
    {
        try
        {
            // Returns the first row's value for the column. It returns null when the table has no
            // rows, when the value is NULL, or when the query throws.
            var querySql = $"SELECT {columnName} FROM {_tableName} LIMIT 1";
            var result = await _dbHelper.ExecuteScalarAsync(querySql).ConfigureAwait(false);
            return result?.ToString();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError(ex.ToString());
            return null;
        }
    }

    public async Task InsertDataAsync(string columnName, string content)
    {
        // The synchronous insert runs on the thread pool, so the caller does not block while
        // waiting for the lock and the database.
        await Task.Run(() =>
        {
            InsertData([columnName], [content]);
        });
    }

    public async Task UpdateDataAsync(string columnName, string content)
    {
        await Task.Run(() =>
        {
            UpdateData(columnName, content);
        });
    }
    
    /// <summary>
    /// 创建表格
    /// </summary>
    private void CreateTable()
    {
        var companiesDetail = FuturesDataType.COMPANIESDETAIL.ToString();
        var mainContractDetail = FuturesDataType.MAINCONTRACT.ToString();
        var condition = FuturesDataType.CONDITION.ToString();
        var option = FuturesDataType.OPTION.ToString();
        var arbitrageQuoteCodeDic = FuturesDataType.ARBITRAGEQUOTECODEDIC.ToString();
        var companyVersion = FuturesDataType.COMPANYVERSION.ToString();
        var industry = FuturesDataType.INDUSTRY.ToString();
        var allVarietyInfo = FuturesDataType.AllVarietyInfo.ToString();
        var mainContract = FuturesDataType.MAINCONTRACTDETAIL.ToString();
        var sqlCreateTable = $"CREATE TABLE IF NOT EXISTS {_tableName} (ID INTEGER PRIMARY KEY AUTOINCREMENT,{companiesDetail} TEXT,{mainContractDetail} TEXT,{option} TEXT,{arbitrageQuoteCodeDic} TEXT,{industry} TEXT,{allVarietyInfo} TEXT,{companyVersion} TEXT,{mainContract} TEXT,{condition} TEXT)";
        _dbHelper.ExecuteNonQuery(sqlCreateTable);

        // The seed values are bound as @p0 to @p8 in list order. COMPANYVERSION starts at "0" and
        // every other column at an empty string.
        InsertData(
            [FuturesDataType.COMPANIESDETAIL.ToString(), FuturesDataType.MAINCONTRACT.ToString(), FuturesDataType.CONDITION.ToString(), FuturesDataType.OPTION.ToString(), FuturesDataType.ARBITRAGEQUOTECODEDIC.ToString(),
             FuturesDataType.COMPANYVERSION.ToString(),FuturesDataType.INDUSTRY.ToString(), FuturesDataType.AllVarietyInfo.ToString(), FuturesDataType.MAINCONTRACTDETAIL.ToString()],
            ["", "", "", "", "", "0", "", "", ""]);
    }

    private void InsertData(string[] columnNames, string[] columnContents)
    {
        lock (_objLock)
        {
            try
            {
                string columnStr = null;
                // Builds the column list and the matching placeholders. For example, names [A, B]
                // give "A,B" and "@p0,@p1", with @p0 and @p1 bound to the contents in order. An
                // empty array leaves the list null, so the SQL fails and the catch logs the error.
                for (var i = 0; i < columnNames.Count(); i++)
                {
                    columnStr += columnNames[i];
                    if (i != columnNames.Count() - 1)
                    {
                        columnStr += ",";
                    }
                }

                string contentStr = null;
                var parameters = new Dictionary<string, object>();
                for (var i = 0; i < columnContents.Count(); i++)
                {
                    contentStr += "@p" + i;
                    parameters["@p" + i] = columnContents[i];
                    if (i != columnContents.Count() - 1)
                    {
                        contentStr += ",";
                    }
                }

                var upAddSql = $"INSERT INTO {_tableName} ({columnStr}) VALUES ({contentStr})";
                _dbHelper.ExecuteNonQuery(upAddSql, parameters);
            }
            catch (Exception e)
            {
                // Errors are logged at info level and not rethrown, so callers of InsertDataAsync
                // cannot tell a failed insert from a successful one.
                LogHelper.Quote.LogInfo($"{e}");
            }
        }
    }

    private void UpdateData(string columnName, string columnContent)
    {
        lock (_objLock)
        {
            try
            {
                // Called before the UPDATE so that a column name outside the initial CREATE TABLE
                // can still be written.
                _dbHelper.AddColumn(_tableName, columnName, "TEXT",null,false);
                // There is no WHERE clause, so the value goes into every row, including any extra
                // seed rows.
                var query = $"UPDATE {_tableName} SET {columnName} = @value";
                _dbHelper.ExecuteNonQuery(query, new Dictionary<string, object>
                {
                    {"@value", columnContent}
                    
                });
            }
            catch (Exception e)
            {
                LogHelper.Quote.LogInfo($"{e}");
            }
        }
    }
    
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                // Only the SQLite helper is released; the flag makes repeated Dispose calls do
                // nothing.
                _dbHelper.Dispose();
            }

            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
