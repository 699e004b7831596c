namespace GalvaRia.Model;

/// <summary>
/// An account in the trade account list, with its group and order settings.
/// </summary>
public class TradeAccount
{
    public BrokerAccount BrokerAccount { get; set; }
    public string GroupID { get; set; }
    public string UserName { get; set; }
    public bool IsAvailable { get; set; }
    public decimal OrderMultiple { get; set; }
    public int OrderShare { get; set; }
    public int Sequence { get; set; }
    public DateTime AddTime { get; set; }

    public TradeAccount DeepCopy()
    {
        var copy = (TradeAccount)MemberwiseClone();
        // A null BrokerAccount stays null, because MemberwiseClone already copied the null.
        if (BrokerAccount is not null)
        {
            // A new BrokerAccount instance, so edits to the copy's account do not reach the
            // original.
            copy.BrokerAccount = new BrokerAccount(BrokerAccount.CompanyID, BrokerAccount.CounterID, BrokerAccount.AccountID)
            {
                ApiID = BrokerAccount.ApiID,
                Password = BrokerAccount.Password,
                PIN = BrokerAccount.PIN,
            };
        }

        return copy;
    }
}
