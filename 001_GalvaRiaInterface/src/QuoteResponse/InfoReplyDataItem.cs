/*
 * Mutable item for one info reply entry: the related security, three timestamps, title, url,
 * identifier, summary and extra text fields, all settable with no validation.
 */
using GalvaRia.Model;
using System;

namespace GalvaRia.Interface.QuoteResponse
{
  public class InfoReplyDataItem
  {
    public Security security { get; set; }
    public DateTime time { get; set; }
    public DateTime ctime { get; set; }
    public DateTime sctime { get; set; }
    public string title { get; set; }
    public string url { get; set; }
    public string id { get; set; }
    public string summary { get; set; }
    public string properties { get; set; }
    public string extra_name {
      get;
      set;
    }
    public bool show_date {
      get;
      set;
    }
  }
}
