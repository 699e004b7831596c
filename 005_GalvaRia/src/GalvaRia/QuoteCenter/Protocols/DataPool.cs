/*
 * Process-wide store of the latest field values per security, organised as market to DataPoolItem
 * to code to QuoteRow, behind one ReaderWriterLockSlim. Reader methods take the read lock and
 * differ only in how they report a missing row or field. Writers call ApplyFields or
 * ResolveSecurity, which lock around a whole dictionary, or bracket a batch with BeginWrite and
 * EndWrite and call the non-locking GetOrCreateRow with PushValue or PushDecodedValue.
 * MarketChanged drops whole markets under the write lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using App.QuoteAdapters;
using GalvaRia.Model;
using GalvaRia.QuoteCore.Protocols;
using static GalvaRia.ServiceBase.MarketData.QuoteFields;

namespace GalvaRia.QuoteCenter.Protocols;

public static class DataPool
{
    /// <summary>
    /// Created with the default no-recursion policy, so a thread already inside BeginWrite that
    /// calls a locking method here throws LockRecursionException instead of nesting.
    /// </summary>
    private static readonly ReaderWriterLockSlim RwLock = new();
    private static readonly Dictionary<Market, DataPoolItem> _dataPoolByMarket = new();

    /// <summary>读取字段 快照转换</summary>
    public static Dictionary<QuoteField, FieldValue> GetFieldValues(Security security, List<QuoteField> fields,
        Dictionary<QuoteField, FieldValue>? dic = null)
    {
        RwLock.EnterReadLock();
        try
        {
            // A caller-supplied dictionary is reused as is: earlier entries stay and matching keys
            // are overwritten.
            dic ??= new Dictionary<QuoteField, FieldValue>();
            if (!TryGetDataPoolRow(security, out var row))
                return dic; // 证券行不存在 → 返回空字典

            foreach (var field in fields)
            {
                // Fields the row lacks are left out of the result, whereas a field set empty is
                // included with a DBNull value.
                if (row!.TryGetValue(field, out var value))
                    dic[field] = new FieldValue(value);
            }

            return dic;
        }
        finally
        {
            RwLock.ExitReadLock();
        }
    }

    public static Dictionary<QuoteField, object> GetFieldObjects(Security security, List<QuoteField> fields,
        Dictionary<QuoteField, object>? dic = null)
    {
        RwLock.EnterReadLock();
        try
        {
            dic ??= new Dictionary<QuoteField, object>();
            if (!TryGetDataPoolRow(security, out var row))
                return dic; // 证券行不存在 → 返回空字典

            foreach (var field in fields)
            {
                // Unlike GetFieldValues, every requested field gets an entry: a missing one
                // becomes DBNull.Value, the same as a field set empty.
                if (row!.TryGetValue(field, out var value))
                    dic[field] = value!;
                else
                    dic[field] = DBNull.Value;
            }

            return dic;
        }
        finally
        {
            RwLock.ExitReadLock();
        }
    }

    /// <summary>读取字段 快照转换</summary>
    public static object? GetValue(Security security, QuoteField field)
    {
        RwLock.EnterReadLock();
        try
        {
            // Null means the security has no row at all; DBNull.Value means the row exists but
            // lacks the field.
            if (TryGetDataPoolRow(security, out var row))
            {
                if (row!.TryGetValue(field, out var value))
                    return value;
                return DBNull.Value;
            }
            return null;
        }
        finally
        {
            RwLock.ExitReadLock();
        }
    }

    /// <summary>读取字段 快照转换 专用方法，避免装箱和拆箱</summary>
    public static double GetDoubleValue(Security security, QuoteField field)
    {
        RwLock.EnterReadLock();
        try
        {
            if (TryGetDataPoolRow(security, out var row))
            {
                if (row!.TryGetDouble(field, out double value))
                    return value;
            }
            // NaN covers a missing row, a missing field and a non-double cell, so callers cannot
            // tell these apart from a stored NaN.
            return double.NaN;
        }
        finally
        {
            RwLock.ExitReadLock();
        }
    }

    private static void RemoveOutdateSecuritiesFrom(string mainMarketName)
    {
        // Only two-character main-market names are acted on; any other length leaves the pool
        // unchanged.
        if (2 != mainMarketName.Length) return;

        // Matches are collected first because removing from the dictionary while enumerating its
        // Keys would throw.
        var toRemove = new List<Market>();
        foreach (var key in _dataPoolByMarket.Keys)
        {
            if (key.IsMatchMainMarketName(mainMarketName))
                toRemove.Add(key);
        }

        foreach (var key in toRemove)
            _dataPoolByMarket.Remove(key);
    }

    /// <summary>当数据显示有变化，可以调用这个方法</summary>
    public static void MarketChanged(string mainMarketName)
    {
        RwLock.EnterWriteLock();
        try
        {
            RemoveOutdateSecuritiesFrom(mainMarketName);
        }
        finally
        {
            RwLock.ExitWriteLock();
        }
    }

    internal static Security ApplyFields(Security security, Dictionary<QuoteField, object> valueByFieldDictionary, bool preventNoUpdatePushDataFlowIn)
    {
        // Rejected securities return BadSecurity before any lock is taken, so nothing is written.
        if (Security.IsNullOrBad(security)) return Security.BadSecurity;

        var code = security.Code.ToString()!;

        RwLock.EnterWriteLock();
        try
        {
            // The row is created even when the dictionary is empty, so an empty update still
            // registers the security.
            var row = GetOrCreateRow(security, code);
            foreach (var kv in valueByFieldDictionary)
            {
                PushValue(row, security, kv.Key, kv.Value, preventNoUpdatePushDataFlowIn, code);
            }
            return security;
        }
        finally
        {
            RwLock.ExitWriteLock();
        }
    }

    /// <summary>按 full_code 字段解析证券，再把字段值写入数据池；见 <see cref="ApplyFields"/>。</summary>
    internal static Security ResolveSecurity(
        Dictionary<QuoteField, object> valueByFieldDictionary,
        bool preventNoUpdatePushDataFlowIn)
    {
        // A missing or null full_code value yields BadSecurity; otherwise the parsed security is
        // still checked again by ApplyFields.
        if (!valueByFieldDictionary.TryGetValue(full_code, out var fullCodeVal) || fullCodeVal is null)
            return Security.BadSecurity;

        return ApplyFields(Security.FromString(fullCodeVal.ToString()!), valueByFieldDictionary, preventNoUpdatePushDataFlowIn);
    }

    /// <summary>获取写锁。</summary>
    internal static void BeginWrite() => RwLock.EnterWriteLock();

    internal static void EndWrite() => RwLock.ExitWriteLock();

    /// <summary>取（不存在则创建）证券的数据行。调用方必须已持有写锁。</summary>
    internal static App.QuoteAdapters.QuoteRow GetOrCreateRow(Security security, string code)
    {
        if (!_dataPoolByMarket.TryGetValue(security.Market, out var dataPoolItem))
        {
            dataPoolItem = new DataPoolItem();
            _dataPoolByMarket[security.Market] = dataPoolItem;
        }

        return dataPoolItem.GetOrCreateRow(code);
    }

    internal static void PushValue(App.QuoteAdapters.QuoteRow row, Security security, QuoteField field, object? value,
        bool preventNoUpdatePushDataFlowIn, string code)
    {
        if (preventNoUpdatePushDataFlowIn)
        {
            // With the filter on, doubles and strings that IsPushNoUpdate flags are dropped and
            // the stored value stays; other types always pass.
            if (value is double d && d.IsPushNoUpdate(security, field))
                return;
            if (value is string s && s.IsPushNoUpdate())
                return;
        }

        // The full_code field always stores the code string taken from the security, whatever
        // value arrived with it.
        if (field.FieldID == full_code.FieldID)
        {
            row.SetValue(full_code, code);
            return;
        }

        row.SetValue(field, value);
    }
    /// <summary>写单个解码字段的公共逻辑（DBNull.Value / string / int / long / double / 市场代码）。</summary>
    internal static void PushDecodedValue(
        App.QuoteAdapters.QuoteRow row,
        Security security,
        QuoteField field,
        in global::GalvaRia.QuoteCore.Protocols.QuoteDecodedValue decodedValue,
        bool preventNoUpdatePushDataFlowIn,
        string code)
    {
        // Each branch checks full_code only after its own filter, so a filtered double or string
        // skips the field entirely; Int32, Int64 and SecurityRef values are never filtered.
        var isFullCodeField = field.FieldID == full_code.FieldID;

        switch (decodedValue.Kind)
        {
            case global::GalvaRia.QuoteCore.Protocols.QuoteDecodedValueKind.Double:
                if (preventNoUpdatePushDataFlowIn && decodedValue.DoubleValue.IsPushNoUpdate(security, field))
                    return;
                if (isFullCodeField) { row.SetValue(full_code, code); return; }
                row.SetValue(field, decodedValue.DoubleValue);
                break;
            case global::GalvaRia.QuoteCore.Protocols.QuoteDecodedValueKind.Int32:
                if (isFullCodeField) { row.SetValue(full_code, code); return; }
                row.SetValue(field, decodedValue.Int32Value);
                break;
            case global::GalvaRia.QuoteCore.Protocols.QuoteDecodedValueKind.Int64:
                if (isFullCodeField) { row.SetValue(full_code, code); return; }
                // Without the object cast, overload resolution would pick the double overload
                // through the implicit long-to-double conversion; boxed, the long goes through
                // AssignObject and is stored as Other.
                row.SetValue(field, (object)decodedValue.Int64Value);
                break;
            case global::GalvaRia.QuoteCore.Protocols.QuoteDecodedValueKind.String:
                // With the filter on, a null string is also dropped; with it off, null is stored
                // as a String cell that reads back as null.
                if (preventNoUpdatePushDataFlowIn &&
                    (decodedValue.StringValue is null || decodedValue.StringValue.IsPushNoUpdate()))
                    return;
                if (isFullCodeField) { row.SetValue(full_code, code); return; }
                row.SetValue(field, decodedValue.StringValue);
                break;
            case global::GalvaRia.QuoteCore.Protocols.QuoteDecodedValueKind.SecurityRef:
                if (isFullCodeField) { row.SetValue(full_code, code); return; }
                row.SetValue(field, ValueConverter.ToRawValue(in decodedValue).ToString());
                break;
            // DbNull empties the field even for full_code, and no filter applies; a kind not
            // listed here writes nothing.
            case global::GalvaRia.QuoteCore.Protocols.QuoteDecodedValueKind.DbNull:
                row.SetValue(field);
                break;
        }
    }

    /// <summary>仅供读锁块内调用：不再自己锁，由 GetFieldValues 等外层保证锁生命周期。</summary>
    private static bool TryGetDataPoolRow(Security security, out App.QuoteAdapters.QuoteRow? row)
    {
        row = null;
        if (!_dataPoolByMarket.TryGetValue(security.Market, out var dataPoolItem))
            return false;
        return dataPoolItem.TryGetRow(security.Code.ToString()!, out row);
    }
}
