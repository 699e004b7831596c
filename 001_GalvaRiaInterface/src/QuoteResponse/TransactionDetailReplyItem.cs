/*
 * One transaction-detail reply entry holding a timestamp and a field-to-value map; both stay
 * settable after construction.
 */
using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse
{
  public class TransactionDetailReplyItem
  {
    public DateTime date_time {
      get;
      set;
    }
    public Dictionary<QuoteField, FieldValue> field_values {
      get;
      set;
    }
    /// <summary>
    /// Leaves date_time at DateTime.MinValue and field_values null until they are set.
    /// </summary>
    public TransactionDetailReplyItem()
    {}
    public TransactionDetailReplyItem(DateTime date_time, Dictionary<QuoteField, FieldValue> field_values, bool is_push = false)
    {
      this.date_time = date_time;
      this.field_values = field_values;
    }
  }
}
