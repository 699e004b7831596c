/*
 * Adds two operations on top of SQLiteHelper. QueryAndMap turns each row of a query result into an
 * object through a caller-supplied mapper. BatchInsert builds one parameterized INSERT from a
 * table name and column list and runs it once per data row inside a single transaction. Rows are
 * validated while the transaction enumerates them, so one bad row rolls back the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace GalvaRia.Util
{
    /// <summary>
    /// SQLiteHelper 的扩展方法
    /// </summary>
    public static class SQLiteHelperExtensions
    {
        /// <summary>
        /// 查询并自动映射到对象列表
        /// </summary>
        public static List<T> QueryAndMap<T>(
            this SQLiteHelper helper,
            string sql,
            Dictionary<string, object> parameters,
            Func<DataRow, T> mapper)
        {
            if (helper == null) throw new ArgumentNullException(nameof(helper));
            if (mapper == null) throw new ArgumentNullException(nameof(mapper));

            var dataTable = helper.ExecuteQuery(sql, parameters);
            // Capacity is preset from the row count, and the mapper is called once per row in
            // result order.
            var result = new List<T>(dataTable.Rows.Count);

            foreach (DataRow row in dataTable.Rows)
            {
                result.Add(mapper(row));
            }

            return result;
        }

        /// <summary>
        /// 插入数据并返回影响的记录数
        /// </summary>
        public static int BatchInsert(this SQLiteHelper helper, string tableName, string[] columns,
            IEnumerable<object[]> rows)
        {
            if (helper == null) throw new ArgumentNullException(nameof(helper));

            SQLiteHelper.ValidateIdentifier(tableName, nameof(tableName), "表名不能为空");
            if (columns == null || columns.Length == 0)
                throw new ArgumentException("列名数组不能为空", nameof(columns));
            if (rows == null) throw new ArgumentNullException(nameof(rows));

            for (int i = 0; i < columns.Length; i++)
            {
                SQLiteHelper.ValidateIdentifier(columns[i], nameof(columns), "列名不能为空");
            }

            string quotedColumns = string.Join(", ", columns.Select(SQLiteHelper.QuoteIdentifier));
            string parameterNames = string.Join(", ", columns.Select((_, i) => $"@param{i}"));
            // Example: table "t" with columns ["a", "b"] gives INSERT INTO "t" ("a", "b") VALUES
            // (@param0, @param1), and every row reuses this text.
            string sql = $"INSERT INTO {SQLiteHelper.QuoteIdentifier(tableName)} ({quotedColumns}) VALUES ({parameterNames})";

            // An empty rows sequence produces no statements and returns 0.
            return helper.ExecuteTransaction(BuildInsertStatements(rows, columns, sql));
        }

        private static IEnumerable<(string Sql, Dictionary<string, object> Parameters)> BuildInsertStatements(
            IEnumerable<object[]> rows, string[] columns, string sql)
        {
            foreach (var row in rows)
            {
                // This iterator body runs only as ExecuteTransaction pulls items, so these throws
                // happen inside its try and undo rows already inserted.
                if (row == null)
                    throw new ArgumentException("数据行不能为空", nameof(rows));
                if (row.Length != columns.Length)
                    throw new ArgumentException("数据行列数与列名数组长度不匹配", nameof(rows));

                var parameters = new Dictionary<string, object>(row.Length);
                for (int i = 0; i < row.Length; i++)
                {
                    // Parameter i carries row[i], matching the placeholder at the same position. A
                    // null cell is bound as NULL when the command is created.
                    parameters[$"@param{i}"] = row[i];
                }

                yield return (sql, parameters);
            }
        }
    }
}
