/*
 * Plain settable property bags for login history: the last login for two kinds of login plus a
 * list of account settings, each carrying CompanyID, CounterID and ApiID.
 */
using System.Collections.Generic;

namespace GalvaRia.CompositeControl;
public class HistroyLoginConfig
{
    public LastLoginModel? StockOptionLastLoginModel { get; set; }

    public LastLoginModel? LastLoginModel { get; set; }

    public List<SettingAccount>? SettingAccounts { get; set; }
}

public class LastLoginModel
{
    public string? Name { get; set; }

    public string? CompanyID { get; set; }

    public int CounterID { get; set; }

    public int ApiID { get; set; }
}

public class SettingAccount
{
    public string? Account { get; set; }

    public string? CompanyID { get; set; }

    public int CounterID { get; set; }

    public int ApiID { get; set; }
}
