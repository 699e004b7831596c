/*
 * Login history as stored for the trading account selector: two last-login records and the saved
 * account list from which the account menu builds its rows.
 */
using System.Collections.Generic;

namespace GalvaRia.CompositeControl
{
    public class HistroyLoginConfig
    {
        /// <summary>
        /// 期权交易账号缓存
        /// </summary>
        public LastLoginModel StockOptionLastLoginModel { get; set; }
        /// <summary>
        /// 交易账户上次登录的账号
        /// </summary>
        public LastLoginModel LastLoginModel { get; set; }
        public List<SettingAccount> SettingAccounts { get; set; }
    }
}
