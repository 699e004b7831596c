/*
 * Linkage parameter that adds account and trade-group identifiers, both defaulting to empty.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.DiyPage
{
  public class AccountLinkageParam : DiyGroupLinkageParam
  {
    public string AccountId { get; set; } = string.Empty;
    public string TradeGroupID { get; set; } = string.Empty;
  }
}
