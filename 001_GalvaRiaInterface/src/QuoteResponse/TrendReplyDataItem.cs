/*
 * Trend reply point with a timestamp, field values and a flag that tells pushed items from
 * requested ones.
 */
using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse
{
  public class TrendReplyDataItem
  {
    public bool is_push_item = false;
    public DateTime date_time {
      get;
      set;
    }
    public Dictionary<QuoteField, FieldValue> field_values {
      get;
      set;
    }

    /// <summary>
    /// The parameterless form leaves is_push_item false and both properties at their defaults until
    /// assigned.
    /// </summary>
    public TrendReplyDataItem() { }
    public TrendReplyDataItem(DateTime date_time, Dictionary<QuoteField, FieldValue> field_values, bool is_push = false)
    {
      this.date_time = date_time;
      this.field_values = field_values;
      this.is_push_item = is_push;
    }
  }
}
