namespace GalvaRia.Model;

/// <summary>
/// A trade account at a counter of a company. Two instances are equal when company, counter and
/// account id match; ApiID, Password and PIN are login data and take no part in equality.
/// </summary>
public class BrokerAccount : IEquatable<BrokerAccount>
{
    public BrokerAccount()
    {
    }

    public BrokerAccount(string companyID, int counterID, string accountID)
    {
        CompanyID = companyID;
        CounterID = counterID;
        AccountID = accountID;
    }

    public string CompanyID { get; set; } = string.Empty;

    public int CounterID { get; set; }

    public string AccountID { get; set; } = string.Empty;

    public int ApiID { get; set; }

    public string Password { get; set; } = string.Empty;

    public string PIN { get; set; } = string.Empty;

    /// <summary>
    /// Key that tells accounts of different companies and counters apart.
    /// </summary>
    public string GetUniqueAccountID() => $"{CompanyID}_{CounterID}_{AccountID}";

    public bool Equals(BrokerAccount? other)
    {
        if (other is null)
        {
            return false;
        }

        return ReferenceEquals(this, other)
            || (string.Equals(CompanyID, other.CompanyID, StringComparison.Ordinal)
                && CounterID == other.CounterID
                && string.Equals(AccountID, other.AccountID, StringComparison.Ordinal));
    }

    public override bool Equals(object? obj) => Equals(obj as BrokerAccount);

    public override int GetHashCode() => HashCode.Combine(CompanyID, CounterID, AccountID);

    public static bool operator ==(BrokerAccount? left, BrokerAccount? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(BrokerAccount? left, BrokerAccount? right) => !(left == right);

    public override string ToString() => AccountID;
}
