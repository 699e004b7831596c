/*
 * Contract for a sorted page of securities plus its total count, where IsBad defaults to false.
 */
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse
{
  public interface ISortedCollectionData
  {
    public bool IsBad => false;
    public List<Security> securities { get; set; }
    public int total { get; set; }
  }
}
