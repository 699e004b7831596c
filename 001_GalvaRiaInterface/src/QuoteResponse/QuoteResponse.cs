/*
 * Defines row types for quote replies and pushes: a column descriptor, a row keyed by QuoteField,
 * a rank-order reply, and several time-stamped items that pair a DateTime with a
 * QuoteField-to-FieldValue dictionary. The items differ mainly in mutability: some let the
 * timestamp and values be reassigned, TrendPushDataItemV2 fixes its timestamp at construction, and
 * UnusualEventReplyDataItem fixes both. The constructors store the dictionary they are given
 * without copying it, so the caller and the item share it.
 */
using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse
{
    /// <summary>
    /// 新的行情列设计：固定列 + 数据列
    /// </summary>
    public readonly record struct QuoteDataColumn(
        QuoteField Field,      // 纯字段
        string Name,           // 列名： "price" 或 "price::600519"
        string Header,         // 显示名称
        Type ValueType,        // 列数据类型
        bool IsTimeColumn      // 是否为时间列（如分时图的时间列）
        );

    /// <summary>
    /// 行数据
    /// </summary>
    public sealed class QuoteDataRow
    {
        /// <summary>
        /// Defaults to an empty dictionary, so a row built without Fields can be read without a
        /// null check.
        /// </summary>
        public IReadOnlyDictionary<QuoteField, FieldValue> Fields { get; init; } = new Dictionary<QuoteField, FieldValue>();        
    }

    public class RankOrder_ReplyDataV2
    {
        /// <summary>		
        /// 时间	
        /// </summary>		
        public uint time;

        /// <summary>		
        /// 价格
        /// </summary>		
        public double Price;

        /// <summary>		
        /// 成交量
        /// </summary>		
        public double Count;

        /// <summary>		
        /// 档位
        /// </summary>		
        public uint record;

        /// <summary>		
        /// 指定档位的总成交量
        /// </summary>		
        public uint Total;

        /// <summary>		
        /// 指定档位的订单数		
        /// </summary>		
        public uint OrderOptions;

        /// <summary>		
        /// 指定档位的订单数组 (大单数 小单数 中单数 散单数)
        /// </summary>		
        public List<Int32> Volumes;

        /// <summary>
        /// 错误编号，0表示没有问题
        /// </summary>
        public int ErrorCode;

        /// <summary>
        /// 如果是期货的远期合约，该值为主力合约
        /// </summary>
        public string old_code;

        /// <summary>
        /// 如果是期货的远期合约，该值为主力合约市场编号
        /// </summary>
        public byte old_market;

        /// <summary>
        /// Sets seven fields; ErrorCode stays 0, old_code null and old_market 0 until assigned. The
        /// Volumes list is stored by reference, so later changes by the caller show here.
        /// </summary>
        public RankOrder_ReplyDataV2(uint ltime, double m_hxPrice, double m_hxCount, uint m_record, uint m_nTotal, uint m_lOrderOptions, List<int> lVolume)
        {
            time = ltime;
            Price = m_hxPrice;
            Count = m_hxCount;
            record = m_record;
            Total = m_nTotal;
            OrderOptions = m_lOrderOptions;
            Volumes = lVolume;
        }

        public uint GetRecord()
        {
            // Keeps only the low 12 bits of record; e.g. 0x1005 gives 5, 4095 stays 4095 and 4096
            // gives 0.
            return record & 0xfff;
        }
    }

    public class TradeHistroyDataItem
    {
        public DateTime date_time;
        /// <summary>
        /// Not initialised, so it is null until the caller assigns a dictionary.
        /// </summary>
        public Dictionary<QuoteField, FieldValue> values;
    }

    public class TransactionDetailReplyItem
    {
        public DateTime date_time { get; set; }

        public Dictionary<QuoteField, FieldValue> field_values { get; set; }

        /// <summary>
        /// Leaves field_values null and date_time at DateTime.MinValue until the properties are
        /// set.
        /// </summary>
        public TransactionDetailReplyItem()
        {
        }

        public TransactionDetailReplyItem(DateTime date_time, Dictionary<QuoteField, FieldValue> field_values, bool is_push = false)
        {
            this.date_time = date_time;
            this.field_values = field_values;
        }

    }

    public class TrendPushDataItemV2
    {
        public DateTime date_time
        {
            get; private set;
        }

        // 当前字段类型的集合
        public Dictionary<QuoteField, FieldValue> field_values { get; set; }

        /// <summary>
        /// date_time can only be set here, while field_values can still be replaced later.
        /// </summary>
        public TrendPushDataItemV2(DateTime date_time, Dictionary<QuoteField, FieldValue> field_values)
        {
            this.date_time = date_time;
            this.field_values = field_values;
        }
    }

    public class TrendReplyDataItem
    {
        public bool is_push_item = false;
        public DateTime date_time { get; set; }

        // 当前字段类型的集合
        public Dictionary<QuoteField, FieldValue> field_values { get; set; }

        public TrendReplyDataItem()
        {
        }

        /// <summary>
        /// is_push defaults to false and is copied into is_push_item, which has the same default.
        /// </summary>
        public TrendReplyDataItem(DateTime date_time, Dictionary<QuoteField, FieldValue> field_values, bool is_push =false )
        {
            this.date_time = date_time;
            this.field_values = field_values;
            this.is_push_item = is_push;
        }
        
    }

    public class UnusualEventReplyDataItem
    {
        public DateTime date_time {  get; private set; }

        // 当前字段类型的集合
        public Dictionary<QuoteField, FieldValue> field_values {  get; private set; }

        /// <summary>
        /// Both properties are set only here, but the dictionary stays mutable through its shared
        /// reference.
        /// </summary>
        public UnusualEventReplyDataItem(DateTime date_time, Dictionary<QuoteField, FieldValue> field_values)
        {
            this.date_time = date_time;
            this.field_values = field_values;
        }
    }
}
