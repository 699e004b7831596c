/*
 * Pushed trend point whose timestamp is fixed at construction, while any caller can still replace
 * its field-value map.
 */
using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse
{
  public class TrendPushDataItemV2
  {
    public DateTime date_time {
      get;
      private set;
    }
    public Dictionary<QuoteField, FieldValue> field_values {
      get;
      set;
    }
    public TrendPushDataItemV2(DateTime date_time, Dictionary<QuoteField, FieldValue> field_values)
    {
      this.date_time = date_time;
      this.field_values = field_values;
    }
  }
}
