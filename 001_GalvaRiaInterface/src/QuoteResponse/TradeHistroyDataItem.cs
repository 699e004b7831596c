/*
 * One trade-history point: a timestamp with its quote values keyed by field.
 */
using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse
{
  public class TradeHistroyDataItem
  {
    public DateTime date_time;
    public Dictionary<QuoteField, FieldValue> values;
  }
}
