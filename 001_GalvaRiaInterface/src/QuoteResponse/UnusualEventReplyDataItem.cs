/*
 * Unusual-event reply entry whose timestamp and field-value map can only be set by its
 * constructor; the map is stored as passed, so its contents stay mutable.
 */
using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse
{
  public class UnusualEventReplyDataItem
  {
    public DateTime date_time {
      get;
      private set;
    }
    public Dictionary<QuoteField, FieldValue> field_values {
      get;
      private set;
    }
    public UnusualEventReplyDataItem(DateTime date_time, Dictionary<QuoteField, FieldValue> field_values)
    {
      this.date_time = date_time;
      this.field_values = field_values;
    }
  }
}
