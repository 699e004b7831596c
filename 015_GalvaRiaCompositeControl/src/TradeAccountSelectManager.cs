/*
 * Keeps a per-user history of trade login accounts, both in memory and as a JSON file. The config
 * is loaded lazily on the first read of HistroyLoginConfig, from a path derived from the
 * authenticated user's name. An empty account list is substituted when the file is absent or the
 * read yields null. Each mutator changes the shared static config and then calls
 * SaveHistroyLoginConfigFile, which writes the whole object and raises IsChangedEvent with true.
 * Only the lazy load takes the lock; the add and delete methods take none.
 */
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Auth;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// 登录成功账户管理器
    /// </summary>
    public class TradeAccountSelectManager
    {
        /// <summary>
        /// Cached config shared by all callers. Null means not loaded yet; assigning null through
        /// the setter makes the next read load it from disk again.
        /// </summary>
        private static HistroyLoginConfig _histroyLoginConfig;

        /// <summary>
        /// Computed on each access from the current user name, both for the lazy load and for every
        /// save.
        /// </summary>
        private static string _filePath => AppPaths.GetHistoryAccountConfigPath(ServiceLocator.GetService<IAuthenticationService>().UserName);

        public static HistroyLoginConfig HistroyLoginConfig
        {
            get
            {
                // Double-checked locking. The outer check skips the lock once the config is
                // loaded. The inner check stops a thread that waited on the lock from loading a
                // second time.
                if (_histroyLoginConfig == null)
                {
                    lock (LockObj)
                    {
                        if (_histroyLoginConfig == null)
                        {
                            if (File.Exists(_filePath))
                            {
                                // The out value is discarded. If the read returns null, an empty
                                // config replaces it below.
                                _histroyLoginConfig = JsonHelper.ReadJsonFileData<HistroyLoginConfig>(_filePath, out var _);

                                if (_histroyLoginConfig == null)
                                {
                                    _histroyLoginConfig = new HistroyLoginConfig
                                    {
                                        SettingAccounts = new List<SettingAccount>(),
                                    };
                                }
                            }
                            else
                            {
                                _histroyLoginConfig = new HistroyLoginConfig
                                {
                                    SettingAccounts = new List<SettingAccount>(),
                                };
                            }
                        }
                    }
                }

                return _histroyLoginConfig;
            }
            set { _histroyLoginConfig = value; }
        }
        /// <summary>
        /// 历史账号发生更改
        /// </summary>
        public static event Action<bool> IsChangedEvent;

        private TradeAccountSelectManager()
        {
        }

        /// <summary>
        /// 添加历史输入账户
        /// </summary>
        /// <param name="settingAccount">账户模型</param>
        public static void AddHistoryConfig(SettingAccount settingAccount)
        {
            // A loaded config may carry a null list; in that case the new account becomes the only
            // entry.
            if (HistroyLoginConfig.SettingAccounts == null)
            {
                HistroyLoginConfig.SettingAccounts = new List<SettingAccount>();
                HistroyLoginConfig.SettingAccounts.Add(settingAccount);
            }
            else
            {
                // An account is identified by counter, company and account together. Any match is
                // removed and the new object is inserted first, so the list runs most recent first
                // with no repeated key. Example: [A, B] plus B' matching B gives [B', A].
                var findConfig = HistroyLoginConfig.SettingAccounts?
                          .Find(o => o.CounterID == settingAccount.CounterID
                                && o.CompanyID == settingAccount.CompanyID
                                && o.Account == settingAccount.Account);

                if (findConfig != null)
                {
                    HistroyLoginConfig.SettingAccounts.Remove(findConfig);
                }

                HistroyLoginConfig.SettingAccounts.Insert(0, settingAccount);
            }

            SaveHistroyLoginConfigFile();
        }

        /// <summary>
        /// 添加上次保存的默认登录账户
        /// </summary>
        /// <param name="lastLoginModel">账户模型</param>
        public static void AddHistoryConfig(LastLoginModel lastLoginModel)
        {
            // Replaces the single stored default rather than appending to the list.
            HistroyLoginConfig.LastLoginModel = lastLoginModel;
            SaveHistroyLoginConfigFile();
        }

        /// <summary>
        /// 添加上次期权保存的默认登录账户
        /// </summary>
        /// <param name="lastLoginModel">账户模型</param>
        public static void AddStockOptionHistoryConfig(LastLoginModel lastLoginModel)
        {
            HistroyLoginConfig.StockOptionLastLoginModel = lastLoginModel;
            SaveHistroyLoginConfigFile();
        }

        /// <summary>
        /// 删除指定历史账户
        /// </summary>
        /// <param name="companyID">公司编号</param>
        /// <param name="counterID">柜台编号</param>
        /// <param name="account">用户账户</param>
        public static void DeleteHistoryConfig(string companyID, string counterID, string account)
        {
            // counterID arrives as a string and is converted with ToInt before it is compared with
            // the stored CounterID.
            var findConfig = HistroyLoginConfig.SettingAccounts?
                      .Find(o => o.CounterID == counterID.ToInt()
                            && o.CompanyID == companyID
                            && o.Account == account);

            if (findConfig != null)
            {
                HistroyLoginConfig.SettingAccounts?.Remove(findConfig);
                SaveHistroyLoginConfigFile();
            }
        }

        /// <summary>
        /// 删除某个交易通下的所有账户
        /// </summary>
        /// <param name="companyID"></param>
        /// <param name="counterID"></param>
        public static void DeleteHistoryConfigs(string companyID, int counterID)
        {
            if (HistroyLoginConfig.SettingAccounts == null || HistroyLoginConfig.SettingAccounts.Count == 0)
                return;

            // FindAll returns a separate list, so the loop below can remove items from
            // SettingAccounts while iterating over it.
            var findConfig = HistroyLoginConfig.SettingAccounts.FindAll(o => o.CounterID == counterID && o.CompanyID == companyID);

            // When nothing matches, no file is written and no event fires.
            if (findConfig.Count == 0)
                return;

            foreach (var config in findConfig)
            {
                HistroyLoginConfig.SettingAccounts.Remove(config);
            }

            SaveHistroyLoginConfigFile();
        }

        /// <summary>
        /// 保存账户配置信息
        /// </summary>
        public static void SaveHistroyLoginConfigFile()
        {
            // Uses the field directly, not the property, so saving never triggers a load. The
            // event argument is always true.
            JsonHelper.SaveJsonFile(_histroyLoginConfig, _filePath);
            IsChangedEvent?.Invoke(true);
        }

        /// <summary>
        /// Static lock used only by the lazy load in the property getter.
        /// </summary>
        private static object LockObj = new object();

    }
}
