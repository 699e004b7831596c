/*
 * Wraps Microsoft.Data.Sqlite access to one database file whose connection string is fixed in the
 * constructor. The Execute*, schema and transaction methods each open their own connection, run
 * one command or batch, and dispose it before returning. ExecuteReader is the exception: it hands
 * the connection to the returned reader. Separately, GetConnection and GetConnectionAsync hand out
 * one shared connection, created or reopened under a one-slot semaphore. The schema helpers build
 * on ExecuteScalar, ExecuteQuery and ExecuteNonQuery, quoting table and column names with
 * QuoteIdentifier. After Dispose, every method that opens a connection throws
 * ObjectDisposedException.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static System.IO.Path;
using static System.IO.Directory;

namespace GalvaRia.Util
{
    /// <summary>
    /// SQLite 数据库操作辅助类
    /// </summary>
    public class SQLiteHelper : IDisposable
    {
        // 数据库连接字符串
        private readonly string _connectionString;

        // 保持一个连接实例（对于小型应用可以）
        private SqliteConnection _connection;

        // 线程同步对象
        private readonly SemaphoreSlim _connectionSemaphore = new SemaphoreSlim(1, 1);

        // 标记是否已释放
        private bool _disposed = false;

        /// <summary>
        /// 初始化 SQLite 助手
        /// </summary>
        /// <param name="dbFilePath">数据库文件路径</param>
        /// <param name="autoCreateDirectory">是否自动创建目录</param>
        public SQLiteHelper(string dbFilePath, bool autoCreateDirectory = true)
        {
            // Blank paths are rejected before any directory is touched.
            if (string.IsNullOrWhiteSpace(dbFilePath))
                throw new ArgumentException("数据库文件路径不能为空", nameof(dbFilePath));

            // 创建目录（如果不存在）
            if (autoCreateDirectory)
            {
                // A bare file name has no directory part, so nothing is created.
                string directory = GetDirectoryName(dbFilePath);
                if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
                {
                    CreateDirectory(directory);
                }
            }

            // 构建连接字符串
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = dbFilePath
            };
            // No connection option other than the data source is set, so library defaults apply to
            // everything else.
            _connectionString = builder.ToString();
        }

        /// <summary>
        /// 获取数据库连接（线程安全）
        /// </summary>
        public SqliteConnection GetConnection()
        {
            // The semaphore covers only the check-and-reopen of the shared connection. The caller
            // uses the returned instance after the slot is released, and every caller receives the
            // same instance.
            _connectionSemaphore.Wait();
            try
            {
                ThrowIfDisposed();
                // If a caller closes or disposes the returned connection, the next call sees it as
                // Closed and creates a fresh one.
                return EnsureSharedConnectionOpen();
            }
            finally
            {
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// 异步获取数据库连接
        /// </summary>
        public async Task<SqliteConnection> GetConnectionAsync()
        {
            // Waits without blocking a thread, but otherwise follows GetConnection step for step.
            await _connectionSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                ThrowIfDisposed();
                return await EnsureSharedConnectionOpenAsync().ConfigureAwait(false);
            }
            finally
            {
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// 关闭数据库连接
        /// </summary>
        public void CloseConnection()
        {
            _connectionSemaphore.Wait();
            try
            {
                ThrowIfDisposed();
                // Only closes the connection and keeps the object; the next GetConnection replaces
                // it because its state is Closed.
                if (_connection != null && _connection.State != ConnectionState.Closed)
                {
                    _connection.Close();
                }
            }
            finally
            {
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// 执行无返回结果的 SQL 语句（INSERT, UPDATE, DELETE 等）
        /// </summary>
        public int ExecuteNonQuery(string sql, Dictionary<string, object> parameters = null)
        {
            ValidateSql(sql);

            // Opens a fresh connection for each call, disposed together with the command when the
            // method returns, so these calls never use the GetConnection instance.
            using var connection = CreateOpenConnection();
            // Parameter names are the dictionary keys exactly, including any '@' prefix, as
            // TableExists shows.
            using var command = CreateCommand(connection, sql, parameters);
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// 异步执行无返回结果的 SQL 语句
        /// </summary>
        public async Task<int> ExecuteNonQueryAsync(string sql, Dictionary<string, object> parameters = null)
        {
            ValidateSql(sql);

            using var connection = await CreateOpenConnectionAsync().ConfigureAwait(false);
            using var command = CreateCommand(connection, sql, parameters);
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// 执行返回单个值的 SQL 语句（COUNT, SELECT 第一个值）
        /// </summary>
        public object ExecuteScalar(string sql, Dictionary<string, object> parameters = null)
        {
            ValidateSql(sql);

            using var connection = CreateOpenConnection();
            using var command = CreateCommand(connection, sql, parameters);
            return command.ExecuteScalar();
        }

        /// <summary>
        /// 异步执行返回单个值的 SQL 语句
        /// </summary>
        public async Task<object> ExecuteScalarAsync(string sql, Dictionary<string, object> parameters = null)
        {
            ValidateSql(sql);

            using var connection = await CreateOpenConnectionAsync().ConfigureAwait(false);
            using var command = CreateCommand(connection, sql, parameters);
            return await command.ExecuteScalarAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// 执行查询并返回 DataTable
        /// </summary>
        public DataTable ExecuteQuery(string sql, Dictionary<string, object> parameters = null)
        {
            ValidateSql(sql);

            using var connection = CreateOpenConnection();
            using var command = CreateCommand(connection, sql, parameters);
            using var reader = command.ExecuteReader();

            // DataTable.Load reads every row before the using declarations dispose the reader and
            // connection, so the table stays usable afterwards.
            var dataTable = new DataTable();
            dataTable.Load(reader);
            return dataTable;
        }

        /// <summary>
        /// 执行查询并返回 SqliteDataReader（用于流式处理大量数据）
        /// 注意：需要手动关闭连接
        /// </summary>
        public SqliteDataReader ExecuteReader(string sql, Dictionary<string, object> parameters = null)
        {
            ValidateSql(sql);

            // Not disposed here on success: the caller owns the reader, and CloseConnection makes
            // disposing the reader close this connection too.
            var connection = CreateOpenConnection();
            var command = CreateCommand(connection, sql, parameters);

            try
            {
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                command.Dispose();
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// 批量执行 SQL 语句（事务处理）
        /// </summary>
        public int ExecuteTransaction(IEnumerable<(string Sql, Dictionary<string, object> Parameters)> sqlStatements)
        {
            // A null sequence is rejected before any connection is opened.
            if (sqlStatements == null) throw new ArgumentNullException(nameof(sqlStatements));

            // The whole sequence runs on one connection and one transaction, and is enumerated
            // lazily inside the try. So a blank statement, a failing statement or an exception
            // from the enumerator rolls back every earlier statement in the batch.
            using var connection = CreateOpenConnection();
            using var transaction = connection.BeginTransaction();

            try
            {
                // Sums affected rows across statements: three updates touching 2, 0 and 5 rows
                // return 7, and an empty sequence commits nothing and returns 0.
                int totalAffected = 0;
                foreach (var (sql, parameters) in sqlStatements)
                {
                    ValidateSql(sql);

                    using var command = CreateCommand(connection, sql, parameters);
                    command.Transaction = transaction;
                    totalAffected += command.ExecuteNonQuery();
                }

                transaction.Commit();
                return totalAffected;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// 异步批量执行 SQL 语句（事务处理）
        /// </summary>
        public async Task<int> ExecuteTransactionAsync(IEnumerable<(string Sql, Dictionary<string, object> Parameters)> sqlStatements)
        {
            if (sqlStatements == null) throw new ArgumentNullException(nameof(sqlStatements));

            using var connection = await CreateOpenConnectionAsync().ConfigureAwait(false);
            // Starting, committing and rolling back the transaction run synchronously; only the
            // connection open and each statement are awaited.
            using var transaction = connection.BeginTransaction();

            try
            {
                int totalAffected = 0;
                foreach (var (sql, parameters) in sqlStatements)
                {
                    ValidateSql(sql);

                    using var command = CreateCommand(connection, sql, parameters);
                    command.Transaction = transaction;
                    totalAffected += await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                transaction.Commit();
                return totalAffected;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// 检查表是否存在
        /// </summary>
        public bool TableExists(string tableName)
        {
            // A blank name throws ArgumentException with the given message before any query runs.
            ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");

            var parameters = new Dictionary<string, object>
            {
                { "@tableName", tableName }
            };

            // The table name is bound as a parameter and matched as a value. ExecuteScalar yields
            // null when no row matches, which gives false.
            string sql = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tableName";
            return ExecuteScalar(sql, parameters) != null;
        }

        /// <summary>
        /// 异步检查表是否存在
        /// </summary>
        public async Task<bool> TableExistsAsync(string tableName)
        {
            ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");

            var parameters = new Dictionary<string, object>
            {
                { "@tableName", tableName }
            };

            string sql = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tableName";
            return await ExecuteScalarAsync(sql, parameters).ConfigureAwait(false) != null;
        }

        /// <summary>
        /// 获取表的记录数
        /// </summary>
        public long GetRowCount(string tableName)
        {
            ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");

            // Table names cannot be bound as parameters, so they are quoted with QuoteIdentifier
            // instead.
            string sql = $"SELECT COUNT(*) FROM {QuoteIdentifier(tableName)}";
            // SQLite returns COUNT(*) as a 64-bit integer, which Convert.ToInt64 passes through
            // unchanged.
            return Convert.ToInt64(ExecuteScalar(sql));
        }

        /// <summary>
        /// 清空表数据
        /// </summary>
        public int TruncateTable(string tableName)
        {
            ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");

            string sql = $"DELETE FROM {QuoteIdentifier(tableName)}";
            // Deletes every row; the returned count is the number of rows removed.
            return ExecuteNonQuery(sql);
        }

        /// <summary>
        /// 添加列（如果不存在）
        /// </summary>
        public bool AddColumn(string tableName, string columnName, string columnType = "TEXT", object defaultValue = null, bool notNull = false)
        {
            ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");
            ValidateIdentifier(columnName, nameof(columnName), "列名不能为空");
            // columnType is placed into the ALTER statement verbatim, so any extra text it holds
            // becomes part of the column definition.
            ValidateSqlType(columnType);

            // Returns false when the column already exists (compared case-insensitively), so
            // calling this repeatedly adds the column only once.
            if (ColumnExists(tableName, columnName))
                return false;

            try
            {
                // Example: AddColumn("t", "flag", "INTEGER", 0, true) runs ALTER TABLE "t" ADD
                // COLUMN "flag" INTEGER NOT NULL DEFAULT 0. SQLite rejects adding a NOT NULL
                // column without a non-null default.
                ExecuteNonQuery(BuildAddColumnSql(tableName, columnName, columnType, defaultValue, notNull));
                return true;
            }
            catch (SqliteException ex) when (
                ex.SqliteErrorCode == 1 &&
                ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
            {
                // Error code 1 is SQLite's generic error, so the message text narrows it to a
                // duplicate column. That happens when the column appears between the existence
                // check and the ALTER. Every other failure propagates.
                return false;
            }
        }

        /// <summary>
        /// 异步添加列（如果不存在）
        /// </summary>
        public async Task<bool> AddColumnAsync(string tableName, string columnName, string columnType, object defaultValue = null, bool notNull = false)
        {
            ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");
            ValidateIdentifier(columnName, nameof(columnName), "列名不能为空");
            ValidateSqlType(columnType);

            // Same check-then-alter sequence as AddColumn, except that columnType has no default
            // here and must be passed.
            if (await ColumnExistsAsync(tableName, columnName).ConfigureAwait(false))
                return false;

            try
            {
                await ExecuteNonQueryAsync(BuildAddColumnSql(tableName, columnName, columnType, defaultValue, notNull)).ConfigureAwait(false);
                return true;
            }
            catch (SqliteException ex) when (
                ex.SqliteErrorCode == 1 &&
                ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        /// <summary>
        /// 检查列是否存在
        /// </summary>
        public bool ColumnExists(string tableName, string columnName)
        {
            ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");
            ValidateIdentifier(columnName, nameof(columnName), "列名不能为空");

            string sql = $"PRAGMA table_info({QuoteIdentifier(tableName)})";
            var columns = ExecuteQuery(sql);

            foreach (DataRow row in columns.Rows)
            {
                string currentColumnName = row["name"]?.ToString();
                // Compared case-insensitively, matching how SQLite treats column names.
                if (string.Equals(currentColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 异步检查列是否存在
        /// </summary>
        public async Task<bool> ColumnExistsAsync(string tableName, string columnName)
        {
            ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");
            ValidateIdentifier(columnName, nameof(columnName), "列名不能为空");

            string sql = $"PRAGMA table_info({QuoteIdentifier(tableName)})";
            using var connection = await CreateOpenConnectionAsync().ConfigureAwait(false);
            using var command = CreateCommand(connection, sql);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                string currentColumnName = reader["name"]?.ToString();
                if (string.Equals(currentColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 获取表的列信息
        /// </summary>
        public DataTable GetTableColumns(string tableName)
        {
            ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");

            string sql = $"PRAGMA table_info({QuoteIdentifier(tableName)})";
            return ExecuteQuery(sql);
        }

        #region 私有方法

        internal static string QuoteIdentifier(string name)
        {
            // Wraps the name in double quotes and doubles any embedded quote, so my"tbl becomes
            // "my""tbl".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        // 改为 internal static，扩展类可访问
        internal static void ValidateIdentifier(string name, string paramName, string emptyMessage)
        {
            // Only blankness is checked; all other characters are left for QuoteIdentifier.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException(emptyMessage, paramName);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(SQLiteHelper));
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        private SqliteConnection CreateOpenConnection()
        {
            ThrowIfDisposed();

            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        private async Task<SqliteConnection> CreateOpenConnectionAsync()
        {
            ThrowIfDisposed();

            var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            return connection;
        }

        private SqliteConnection EnsureSharedConnectionOpen()
        {
            // Any state other than Closed or Broken, such as Open or Executing, keeps the existing
            // instance. Otherwise the old object is disposed before it is replaced.
            if (_connection == null ||
                _connection.State == ConnectionState.Closed ||
                _connection.State == ConnectionState.Broken)
            {
                _connection?.Dispose();
                _connection = new SqliteConnection(_connectionString);
                _connection.Open();
            }

            return _connection;
        }

        private async Task<SqliteConnection> EnsureSharedConnectionOpenAsync()
        {
            if (_connection == null ||
                _connection.State == ConnectionState.Closed ||
                _connection.State == ConnectionState.Broken)
            {
                _connection?.Dispose();
                _connection = new SqliteConnection(_connectionString);
                await _connection.OpenAsync().ConfigureAwait(false);
            }

            return _connection;
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only SQL before a connection is opened.
        /// </summary>
        private static void ValidateSql(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                throw new ArgumentException("SQL语句不能为空", nameof(sql));
        }

        private static void ValidateSqlType(string columnType)
        {
            if (string.IsNullOrWhiteSpace(columnType))
                throw new ArgumentException("列类型不能为空", nameof(columnType));
        }

        private static string BuildAddColumnSql(string tableName, string columnName, string columnType, object defaultValue, bool notNull)
        {
            // NOT NULL is appended before DEFAULT, and no DEFAULT clause is added when
            // defaultValue is null.
            string sql = $"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN {QuoteIdentifier(columnName)} {columnType}";
            if (notNull)
                sql += " NOT NULL";
            if (defaultValue != null)
                sql += " DEFAULT " + FormatSqlLiteral(defaultValue);
            return sql;
        }

        private static string FormatSqlLiteral(object value)
        {
            // Arm order matters: DateTime, DateTimeOffset and Guid are also IFormattable and would
            // lose their quotes if the IFormattable arm came first. Examples: "O'Neil" gives
            // 'O''Neil', true gives 1, 3.5 gives 3.5 in every culture, and bytes 0x0A 0xFF give
            // X'0AFF'.
            return value switch
            {
                null => "NULL",
                DBNull => "NULL",
                string s => "'" + s.Replace("'", "''") + "'",
                char c => "'" + c.ToString().Replace("'", "''") + "'",
                bool b => b ? "1" : "0",
                DateTime d => "'" + d.ToString("O", CultureInfo.InvariantCulture) + "'",
                DateTimeOffset dto => "'" + dto.ToString("O", CultureInfo.InvariantCulture) + "'",
                Guid g => "'" + g.ToString() + "'",
                byte[] bytes => "X'" + Convert.ToHexString(bytes) + "'",
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => "'" + value.ToString()?.Replace("'", "''") + "'"
            };
        }

        private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, Dictionary<string, object> parameters = null)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;

            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    var dbParam = command.CreateParameter();
                    dbParam.ParameterName = param.Key;
                    // A null dictionary value is bound as DBNull.Value, that is, SQL NULL.
                    dbParam.Value = param.Value ?? DBNull.Value;
                    command.Parameters.Add(dbParam);
                }
            }

            return command;
        }

        #endregion

        #region IDisposable 实现

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A call with disposing false changes nothing.
            if (!_disposed && disposing)
            {
                // Taking the semaphore waits for any in-progress shared-connection check to
                // finish. _disposed is checked again inside, so a second concurrent Dispose does
                // nothing.
                _connectionSemaphore.Wait();
                try
                {
                    if (!_disposed)
                    {
                        // Set before disposing the shared connection, so GetConnection calls
                        // queued on the semaphore throw ObjectDisposedException once they enter.
                        _disposed = true;

                        _connection?.Dispose();
                        _connection = null;
                    }
                }
                finally
                {
                    _connectionSemaphore.Release();
                }
            }
        }

        #endregion
    }
}
