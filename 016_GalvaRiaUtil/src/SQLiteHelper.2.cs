/*
 * Wraps one SQLite database file. Every public operation opens a fresh connection from the stored
 * connection string and disposes it before returning, except ExecuteReader, whose connection stays
 * open until the caller disposes the returned reader. ExecuteTransaction runs a sequence of
 * statements on one connection and commits only if all of them succeed. AddColumn checks the
 * table's existing columns, then builds an ALTER TABLE statement from quoted identifiers and an
 * inline default literal. Dispose only sets a flag that later connection opens check.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace GalvaRia.Util;

/// <summary>
/// SQLite数据库操作封装类 - 提供高级数据库操作
/// </summary>
public class SQLiteHelper : IDisposable
{
    private readonly string _connectionString;

    /// <summary>
    /// Read each time a connection is opened; setting it does not interrupt calls that already hold
    /// a connection.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// 初始化SQLite操作类
    /// </summary>
    /// <param name="dbFilePath">数据库文件路径</param>
    /// <param name="autoCreateDirectory">是否自动创建目录</param>
    public SQLiteHelper(string dbFilePath, bool autoCreateDirectory = true)
    {
        if (string.IsNullOrWhiteSpace(dbFilePath))
            throw new ArgumentException("数据库文件路径不能为空", nameof(dbFilePath));

        if (autoCreateDirectory)
        {
            var directory = Path.GetDirectoryName(dbFilePath);
            // A bare file name has no directory part, so nothing is created. SQLite creates the
            // file itself when the first connection opens.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        // Going through the builder quotes the path as needed inside the connection string.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbFilePath
        };
        _connectionString = builder.ToString();
    }

    /// <summary>
    /// 执行SQL命令（INSERT/UPDATE/DELETE）
    /// </summary>
    public int ExecuteNonQuery(string sql, Dictionary<string, object>? parameters = null)
    {
        ValidateSql(sql);

        // Both objects are disposed on return, so no connection outlives the call.
        using var connection = CreateOpenConnection();
        using var command = CreateCommand(connection, sql, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// 执行查询SQL并返回单个值
    /// </summary>
    public object? ExecuteScalar(string sql, Dictionary<string, object>? parameters = null)
    {
        ValidateSql(sql);

        using var connection = CreateOpenConnection();
        using var command = CreateCommand(connection, sql, parameters);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// 执行查询SQL并返回单个值（异步）
    /// </summary>
    public async Task<object?> ExecuteScalarAsync(string sql, Dictionary<string, object>? parameters = null)
    {
        ValidateSql(sql);

        using var connection = await CreateOpenConnectionAsync().ConfigureAwait(false);
        using var command = CreateCommand(connection, sql, parameters);
        return await command.ExecuteScalarAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// 执行查询SQL并返回DataReader（用于大量数据读取）
    /// 注意：调用者需要负责关闭Reader和Connection
    /// </summary>
    public SqliteDataReader ExecuteReader(string sql, Dictionary<string, object>? parameters = null)
    {
        ValidateSql(sql);

        var connection = CreateOpenConnection();
        var command = CreateCommand(connection, sql, parameters);
        try
        {
            // CloseConnection ties the connection to the reader: disposing the reader closes the
            // connection opened here.
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }
        catch
        {
            // When execution fails, no reader owns the connection, so both are disposed here
            // before rethrowing.
            command.Dispose();
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// 批量执行SQL语句（事务）
    /// </summary>
    public int ExecuteTransaction(IEnumerable<(string Sql, Dictionary<string, object>? Parameters)> sqlStatements)
    {
        if (sqlStatements == null) throw new ArgumentNullException(nameof(sqlStatements));

        using var connection = CreateOpenConnection();
        // Every statement is attached to this transaction. Leaving through the catch rolls back
        // all statements already run.
        using var transaction = connection.BeginTransaction();

        try
        {
            var totalAffected = 0;
            // The sequence is enumerated lazily inside the try, so an exception raised while
            // producing an item also rolls back.
            foreach (var (sql, parameters) in sqlStatements)
            {
                ValidateSql(sql);
                using var command = CreateCommand(connection, sql, parameters);
                command.Transaction = transaction;
                totalAffected += command.ExecuteNonQuery();
            }

            transaction.Commit();
            // Sum of the rows each statement reports; for example, three single-row inserts give
            // 3.
            return totalAffected;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// 向数据表添加列（幂等：列已存在时直接返回 false）
    /// </summary>
    public bool AddColumn(string tableName, string columnName, string columnType = "TEXT", object? defaultValue = null, bool notNull = false)
    {
        ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");
        ValidateIdentifier(columnName, nameof(columnName), "列名不能为空");
        ValidateSqlType(columnType);

        // The column name is compared case-insensitively; an existing column returns false without
        // running ALTER.
        if (ColumnExists(tableName, columnName)) return false;

        try
        {
            var sql = BuildAddColumnSql(tableName, columnName, columnType, defaultValue, notNull);
            ExecuteNonQuery(sql);
            return true;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1 && ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
        {
            // Error code 1 with this message means the column appeared between the check and the
            // ALTER, so it is reported like the earlier check. Other errors, such as a missing
            // table, propagate.
            return false;
        }
    }

    /// <summary>
    /// 检查列是否存在
    /// </summary>
    private bool ColumnExists(string tableName, string columnName)
    {
        ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");
        ValidateIdentifier(columnName, nameof(columnName), "列名不能为空");

        var sql = $"PRAGMA table_info({QuoteIdentifier(tableName)})";
        // Disposing the reader also closes its connection, because ExecuteReader uses
        // CloseConnection.
        using var reader = ExecuteReader(sql);
        while (reader.Read())
        {
            if (string.Equals(reader["name"]?.ToString(), columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// 转义 SQLite 标识符
    /// </summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    private static void ValidateIdentifier(string name, string paramName, string emptyMessage)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException(emptyMessage, paramName);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SQLiteHelper));
        }
    }

    private SqliteConnection CreateOpenConnection()
    {
        ThrowIfDisposed();
        var connection = new SqliteConnection(_connectionString);
        // Returned open; the caller owns it and must dispose it.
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

    private static string BuildAddColumnSql(string tableName, string columnName, string columnType, object? defaultValue, bool notNull)
    {
        // Example: ("t", "c", "INTEGER", 0, true) gives ALTER TABLE "t" ADD COLUMN "c" INTEGER NOT
        // NULL DEFAULT 0.
        var sql = $"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN {QuoteIdentifier(columnName)} {columnType}";
        if (notNull)
        {
            sql += " NOT NULL";
        }
        // A null default adds no DEFAULT clause, while DBNull.Value adds DEFAULT NULL.
        if (defaultValue != null)
        {
            sql += $" DEFAULT {FormatSqlLiteral(defaultValue)}";
        }
        return sql;
    }

    private static string FormatSqlLiteral(object value)
    {
        // Arm order matters: DateTime, DateTimeOffset and Guid are IFormattable, so they must
        // match before the IFormattable arm to come out quoted. Examples: "it's" becomes 'it''s',
        // true becomes 1, bytes {1, 255} become X'01FF', and 2.5 becomes 2.5 in invariant culture.
        return value switch
        {
            DBNull => "NULL",
            string text => $"'{text.Replace("'", "''")}'",
            char ch => $"'{ch.ToString().Replace("'", "''")}'",
            bool flag => flag ? "1" : "0",
            DateTime dateTime => $"'{dateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture)}'",
            DateTimeOffset dateTimeOffset => $"'{dateTimeOffset.ToString("O", System.Globalization.CultureInfo.InvariantCulture)}'",
            Guid guid => $"'{guid}'",
            byte[] bytes => $"X'{Convert.ToHexString(bytes)}'",
            IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => $"'{value.ToString()?.Replace("'", "''")}'"
        };
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, Dictionary<string, object>? parameters = null)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;

        if (parameters != null)
        {
            foreach (var param in parameters)
            {
                var sqliteParam = command.CreateParameter();
                sqliteParam.ParameterName = param.Key;
                // A null value is bound as DBNull.Value so it reaches SQLite as NULL. Keys are
                // used verbatim as parameter names, e.g. "@id", and are matched against the
                // placeholders in the SQL.
                sqliteParam.Value = param.Value ?? DBNull.Value;
                command.Parameters.Add(sqliteParam);
            }
        }

        return command;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the flag is set; connections are opened per call, so nothing is held open to
            // release.
            _disposed = true;
        }
    }
}
