/*
 * Wraps three native certificate libraries that export the same functions, and picks one by the
 * first three characters of the configured address ("smk", "smi" or "sms"). Each library is
 * initialized once per prefix, and each broker account gets one native handle; both are recorded
 * in static dictionaries guarded by a single lock. Every public operation first runs Init, which
 * sets up the library and the account's handle if they are missing, then looks the handle up and
 * calls the matching library. Close frees the handle and, once no other account uses the same
 * prefix, cleans the library and clears its init flag so a later call starts over. Native status
 * codes become messages through a table built in the static constructor, and the file also holds a
 * cross-thread call throttle and the record layout read from the native query.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Globalization;
using GalvaRia.Model;

namespace GalvaRia.TradeAdapter.Helpers
{
    /// <summary>
    /// All members are static, so the init flags, handles and lock are shared across every
    /// configuration and thread in the process.
    /// </summary>
    internal class ImportSMCertSDK
    {
        /// <summary>
        /// Keyed by the three-character prefix; only true is ever stored, and Close removes the
        /// entry once no remaining account uses that prefix.
        /// </summary>
        private static Dictionary<string, bool> _inited;//同一个库，只初始化一次
        /// <summary>
        /// Keyed by broker account; entries are added only in CreateHandle and removed only in
        /// Close.
        /// </summary>
        private static Dictionary<string, IntPtr> _accountHandle;//每个用户分配一个句柄，登录前请求查询证书
        /// <summary>
        /// Records, for each account with a live handle, the prefix its handle came from; Close
        /// checks the remaining values to learn whether another account still uses the same
        /// library.
        /// </summary>
        private static readonly Dictionary<string, string> _accountHead = new Dictionary<string, string>();
        /// <summary>
        /// Guards all three dictionaries, and every native call in this class runs inside it, so
        /// those calls run one at a time across threads.
        /// </summary>
        private static readonly object _objLock;

        #region SMK
        /// <summary>
        /// Each nested class binds the same nine entry points to a different DLL, so a call site
        /// picks the library by naming the class; every prefix switch below must keep its three
        /// branches in step. Callers treat a returned 0 as success.
        /// </summary>
        private class SMKCertSDK
        {
            #region DllImport
            [DllImport("smk_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_Init(string logFile);

            [DllImport("smk_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_New(ref SMCertUserConfig config, out IntPtr hSDK);

            [DllImport("smk_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertEnroll(IntPtr hSDK);

            [DllImport("smk_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertDelay(IntPtr hSDK);

            /// <summary>
            /// Returns through pCert a buffer of total SMCertInfo_s records laid back to back,
            /// which CertQuery walks by struct size.
            /// </summary>
            [DllImport("smk_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertQuery(IntPtr hSDK, out IntPtr pCert, out int total);

            [DllImport("smk_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertRevoke(IntPtr hSDK, string CertID);

            [DllImport("smk_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_ResetPin(IntPtr hSDK, string newPIN);

            [DllImport("smk_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_Free(IntPtr hSDK);

            [DllImport("smk_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_Clean();
            #endregion
        }
        #endregion

        #region SMI
        /// <summary>
        /// Same nine entry points as SMKCertSDK, bound to smi_certsdk.dll; only the declaration
        /// order differs.
        /// </summary>
        private class SMICertSDK
        {
            #region DllImport
            [DllImport("smi_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_Init(string logFile);

            [DllImport("smi_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_New(ref SMCertUserConfig config, out IntPtr hSDK);

            [DllImport("smi_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertDelay(IntPtr hSDK);

            [DllImport("smi_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertEnroll(IntPtr hSDK);

            [DllImport("smi_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertRevoke(IntPtr hSDK, string CertID);

            [DllImport("smi_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertQuery(IntPtr hSDK, out IntPtr pCert, out int total);

            [DllImport("smi_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_Free(IntPtr hSDK);

            [DllImport("smi_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_Clean();

            [DllImport("smi_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_ResetPin(IntPtr hSDK, string newPIN);
            #endregion
        }
        #endregion

        #region SMS
        /// <summary>
        /// Same nine entry points again, bound to sms_certsdk.dll.
        /// </summary>
        private class SMSCertSDK
        {
            #region DllImport
            [DllImport("sms_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_New(ref SMCertUserConfig config, out IntPtr hSDK);

            [DllImport("sms_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_Init(string logFile);

            [DllImport("sms_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertQuery(IntPtr hSDK, out IntPtr pCert, out int total);

            [DllImport("sms_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertEnroll(IntPtr hSDK);

            [DllImport("sms_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_ResetPin(IntPtr hSDK, string newPIN);

            [DllImport("sms_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertRevoke(IntPtr hSDK, string CertID);

            [DllImport("sms_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_CertDelay(IntPtr hSDK);

            [DllImport("sms_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_Clean();

            [DllImport("sms_certsdk.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SMCertSDK_Free(IntPtr hSDK);
            #endregion
        }
        #endregion

        /// <summary>
        /// 这个用于启动生产化接口时初始化
        /// </summary>
        /// <param name="adapterCfg"></param>
        /// <returns></returns>
        public static ResultInfo Init(TradeAdapterCfg adapterCfg)
        {
            // A null configuration is refused before any library is touched. Every public
            // operation calls this first, so library init and handle creation happen lazily on an
            // account's first use, and both steps return early when already done.
            if (adapterCfg == null)
            {
                return new ResultInfo(-1, "商密SDK初始化失败:配置为空");
            }
            // A library init failure stops here, before any handle is created for the account.
            var result = ImportSMCertSDK.Init(adapterCfg.Address);
            if (result.IsError)
            {
                return result;
            }
            return ImportSMCertSDK.CreateHandle(adapterCfg);
        }

        /// <summary>
        /// 按地址前缀初始化对应的商密库，同一个库只初始化一次
        /// </summary>
        /// <param name="address"></param>
        /// <param name="logFile"></param>
        /// <returns></returns>
        private static ResultInfo Init(string address, string logFile = "")
        {
            // The lock makes the flag check and the native init one step, so two threads starting
            // the same prefix cannot both call SMCertSDK_Init.
            lock (_objLock)
            {
                // An address starting "smi..." gives "smi"; a null address or one under three
                // characters makes Substring throw.
                var head = address.Substring(0, 3);
                if (ImportSMCertSDK._inited.TryGetValue(head, out bool isInited) && isInited)
                {
                    return new ResultInfo();
                }

                int result = -1;
                // Any other prefix returns an error without recording a flag, so it is rejected
                // again on each call.
                switch (head)
                {
                    case "smk":
                        result = SMKCertSDK.SMCertSDK_Init(logFile);
                        break;
                    case "smi":
                        result = SMICertSDK.SMCertSDK_Init(logFile);
                        break;
                    case "sms":
                        result = SMSCertSDK.SMCertSDK_Init(logFile);
                        break;
                    default:
                        return new ResultInfo(-1, "不支持国密");
                }
                string sMsg = GetSDKErrorMsg(result);
                AdapterLogger.Info($"SMCertSDK_Init:{head} {result} {GetSDKErrorMsg(result)}");
                // A failed init records no flag, so the next call for this prefix tries
                // SMCertSDK_Init again.
                if (result != 0)
                {
                    return new ResultInfo(-1, sMsg);//初始化失败也没必要调用了，系统默认会调用以此库的其他调用，这样也可以提示一些明确的信息
                }

                ImportSMCertSDK._inited.Add(head, true);//只需要初始化一次，其他调用可以不用初始化
                return new ResultInfo();
            }
        }

        private static ResultInfo GetCertUserConfig(TradeAdapterCfg adapterCfg, out SMCertUserConfig certUserConfig)
        {
            // Assigned first so the out parameter holds a default struct on every error return.
            certUserConfig = new SMCertUserConfig();

            var configs = adapterCfg.Address.Split(':');

            if (configs.Length != 4)
            {
                return new ResultInfo(-1, "国密地址格式不正确");
            }
            try
            {
                var host = configs[1].Trim('/');
                var port = configs[2].Split('/')[0];

                // CertSocket is fixed at -1 and TimeoutMs at 10000 for every account;
                // Convert.ToInt32 throws on an empty or non-numeric port, which the catch turns
                // into a generic internal error.
                certUserConfig = new SMCertUserConfig()
                {
                    BrokerID = adapterCfg.BrokerID,
                    BrokerName = adapterCfg.CompanyID,
                    UserID = adapterCfg.BrokerAccount,
                    Password = adapterCfg.Password,
                    Pin = adapterCfg.PIN,
                    CertHost = host,
                    CertPort = Convert.ToInt32(port),
                    CertSocket = -1,
                    TimeoutMs = 10000
                };
            }
            catch (Exception)
            {

                return new ResultInfo(-1, "内部错误");
            }
            return new ResultInfo();
        }

        /// <summary>
        /// 创建句柄
        /// </summary>
        /// <param name="adapterCfg"></param>
        /// <returns></returns>
        public static ResultInfo CreateHandle(TradeAdapterCfg adapterCfg)
        {
            // An existing handle for the account is reused, so the repeated Init calls from each
            // operation never create a second handle.
            lock (_objLock)
            {
                // The lookup uses BrokerAccount while the store below uses certUserConfig.UserID;
                // they match because GetCertUserConfig copies BrokerAccount into UserID.
                if (ImportSMCertSDK._accountHandle.TryGetValue(adapterCfg.BrokerAccount, out IntPtr accountHandle))
                {
                    return new ResultInfo();
                }
                var getstate = GetCertUserConfig(adapterCfg, out SMCertUserConfig certUserConfig);
                if (getstate.IsError) return getstate;//地址错误，则会报错
                // result starts at 0 and hsdk at zero, so an address matching none of the prefixes
                // falls to the error path with -1 and the empty message GetSDKErrorMsg gives for
                // 0.
                var result = 0;
                var hsdk = IntPtr.Zero;
                if (adapterCfg.Address.StartsWith("smk"))
                {
                    result = SMKCertSDK.SMCertSDK_New(ref certUserConfig, out hsdk);
                }
                else if (adapterCfg.Address.StartsWith("smi"))
                {
                    result = SMICertSDK.SMCertSDK_New(ref certUserConfig, out hsdk);
                }
                else if (adapterCfg.Address.StartsWith("sms"))
                {
                    result = SMSCertSDK.SMCertSDK_New(ref certUserConfig, out hsdk);
                }

                // Success needs both a zero status and a non-zero handle; a zero status that
                // returns no handle is still treated as failure.
                if (result == 0 && hsdk != IntPtr.Zero)
                {
                    ImportSMCertSDK._accountHandle.Add(certUserConfig.UserID, hsdk);
                    // The prefix is saved alongside the handle so Close can tell whether this
                    // library is still in use.
                    ImportSMCertSDK._accountHead[certUserConfig.UserID] = adapterCfg.Address.Substring(0, 3);
                    return new ResultInfo();
                }
                var sMsg = GetSDKErrorMsg(result);
                AdapterLogger.Error($"SMCertSDK_New:{result} {sMsg}");
                return new ResultInfo(-1, sMsg);
            }
        }

        /// <summary>
        /// 申请证书，会弹pin码输入框提示
        /// </summary>
        /// <param name="adapterCfg"></param>
        /// <returns></returns>
        public static ResultInfo CertEnroll(TradeAdapterCfg adapterCfg)
        {
            // Init may create the handle here, so the lookup below normally finds one for a
            // non-empty account.
            var enrollPre = ImportSMCertSDK.Init(adapterCfg);
            if (enrollPre.IsError)
            {
                return enrollPre;
            }
            lock (_objLock)
            {
                // The empty-account test comes first, so no lookup is tried for an empty account.
                if (string.IsNullOrEmpty(adapterCfg.BrokerAccount) //前置申请证书可能会触发
                    || !ImportSMCertSDK._accountHandle.TryGetValue(adapterCfg.BrokerAccount, out IntPtr accountHandle))
                {
                    AdapterLogger.Error($"CertEnroll cannot find handle:{adapterCfg.BrokerAccount}");
                    return new ResultInfo(-1, "申请证书失败");
                }
                if (adapterCfg.Address.StartsWith("smk"))
                {
                    var result = SMKCertSDK.SMCertSDK_CertEnroll(accountHandle);
                    // The native status becomes the error number as is: 0 gives success with an
                    // empty message, and any other code carries its mapped text.
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else if (adapterCfg.Address.StartsWith("smi"))
                {
                    var result = SMICertSDK.SMCertSDK_CertEnroll(accountHandle);
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else if (adapterCfg.Address.StartsWith("sms"))
                {
                    var result = SMSCertSDK.SMCertSDK_CertEnroll(accountHandle);
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else
                {
                    return new ResultInfo(-1, "不支持的商密");
                }
            }
        }

        /// <summary>
        /// 查本地缓存的证书
        /// </summary>
        /// <param name="adapterCfg"></param>
        /// <returns></returns>
        public static ResultInfo<List<SMCertInfo>> CertQuery(TradeAdapterCfg adapterCfg)
        {
            // Init errors are copied into the typed result with a null list.
            var initState = ImportSMCertSDK.Init(adapterCfg);
            if (initState.IsError)
            {
                return new ResultInfo<List<SMCertInfo>>(initState.ErrorNo, initState.ErrorMsg, null);
            }
            lock (_objLock)
            {
                if (string.IsNullOrEmpty(adapterCfg.BrokerAccount)//前置查证书 要触发
                    || !ImportSMCertSDK._accountHandle.TryGetValue(adapterCfg.BrokerAccount, out IntPtr accountHandle))
                {
                    AdapterLogger.Error($"CertQuery cannot find handle:{adapterCfg.BrokerAccount}");
                    return new ResultInfo<List<SMCertInfo>>(-1, "查找证书失败", null);
                }

                // If the prefix matches none of the three, queryResult and total stay 0 and an
                // empty list comes back.
                int total = 0;
                var queryResult = 0;
                IntPtr pCert = IntPtr.Zero;
                if (adapterCfg.Address.StartsWith("smk"))
                {
                    queryResult = SMKCertSDK.SMCertSDK_CertQuery(accountHandle, out pCert, out total);
                }
                else if (adapterCfg.Address.StartsWith("smi"))
                {
                    queryResult = SMICertSDK.SMCertSDK_CertQuery(accountHandle, out pCert, out total);
                }
                else if (adapterCfg.Address.StartsWith("sms"))
                {
                    queryResult = SMSCertSDK.SMCertSDK_CertQuery(accountHandle, out pCert, out total);
                }
                if (queryResult != 0)
                {
                    return new ResultInfo<List<SMCertInfo>>(queryResult, GetSDKErrorMsg(queryResult), null);
                }

                var certs = new List<SMCertInfo>();
                // A zero or negative total gives success with an empty list, not null, and pCert
                // is never read.
                if (total <= 0) return new ResultInfo<List<SMCertInfo>>(0, "OK", certs);

                try
                {
                    for (int i = 0; i < total; i++)
                    {
                        // Record i starts at pCert plus i times the marshalled size. With ANSI
                        // characters the four text buffers take 50+30+100+1024 = 1204 bytes and
                        // IsCurrent takes 4 more, so the stride is 1208 and record 2 starts 2416
                        // bytes in.
                        IntPtr pCurrent = new IntPtr(pCert.ToInt64() + i * Marshal.SizeOf(typeof(SMCertInfo_s)));
                        var cs = (SMCertInfo_s)Marshal.PtrToStructure(pCurrent, typeof(SMCertInfo_s));
                        // IsCurrent is true only for the native value 1; any other value reads as
                        // false.
                        var cert = new SMCertInfo()
                        {
                            DeviceID = cs.DeviceID,
                            CertID = cs.CertID,
                            UserID = cs.UserID,
                            IsCurrent = cs.IsCurrent == 1,
                        };
                        try//解析证书失败，不影响读取
                        {
                            // The date fields sit at different '/'-separated positions per
                            // library: parts 2 and 3 for smk (Convert.ToDateTime under the current
                            // culture), parts 3 and 4 for smi, and parts 5 and 6 for sms. A
                            // missing part or a mismatched format throws and is logged, any time
                            // not yet set stays unset, and the certificate is still added.
                            var times = cs.CertInfo.Split('/');//各家格式不一致
                            if (adapterCfg.Address.StartsWith("smk"))
                            {
                                cert.CertStartTime = Convert.ToDateTime(times[2]);
                                cert.CertExpireTime = Convert.ToDateTime(times[3]);
                            }
                            else if (adapterCfg.Address.StartsWith("smi"))
                            {
                                // "CST" is not a format specifier, so ParseExact expects those
                                // letters literally and reads the time with no time-zone
                                // conversion.
                                cert.CertStartTime = DateTime.ParseExact(times[3], "yyyy-MM-dd HH:mm:ss CST", new CultureInfo("en-us"));
                                cert.CertExpireTime = DateTime.ParseExact(times[4], "yyyy-MM-dd HH:mm:ss CST", new CultureInfo("en-us"));
                            }
                            else if (adapterCfg.Address.StartsWith("sms"))
                            {
                                cert.CertStartTime = DateTime.ParseExact(times[5], "ddd MMM dd HH:mm:ss CST yyyy", new CultureInfo("en-us"));
                                cert.CertExpireTime = DateTime.ParseExact(times[6], "ddd MMM dd HH:mm:ss CST yyyy", new CultureInfo("en-us"));
                            }
                        }
                        catch (Exception ex)
                        {
                            AdapterLogger.Error("ImportSMCertSDK.CertQuery" + ex.ToString());
                        }
                        certs.Add(cert);
                    }
                }
                catch (Exception ex)
                {
                    // A failure outside per-record date parsing, such as in marshalling, drops the
                    // whole list and returns -1 with null data.
                    AdapterLogger.Error("ImportSMCertSDK.CertQuery" + ex.ToString());
                    return new ResultInfo<List<SMCertInfo>>(-1, "证书查询异常", null);
                }
                return new ResultInfo<List<SMCertInfo>>(0, "OK", certs);
            }
        }

        /// <summary>
        /// 废弃证书，指已经可以使用的证书，这里需要当前可用证书，强制更新本地缓存的证书
        /// </summary>
        /// <param name="adapterCfg"></param>
        /// <param name="certID">可以使用CertQuery获取当前证书ID，若已经过期不可用，则会出错</param>
        /// <returns></returns>
        public static ResultInfo CertRevoke(TradeAdapterCfg adapterCfg, string certID)
        {
            var state = ImportSMCertSDK.Init(adapterCfg);
            if (state.IsError)
            {
                return state;
            }
            lock (_objLock)
            {
                if (string.IsNullOrEmpty(adapterCfg.BrokerAccount) //登录后废弃证书
                    || !ImportSMCertSDK._accountHandle.TryGetValue(adapterCfg.BrokerAccount, out IntPtr accountHandle))
                {
                    AdapterLogger.Error($"CertRevoke cannot find handle:{adapterCfg.BrokerAccount}");
                    return new ResultInfo(-1, "废弃证书失败");
                }
                // certID goes to the library unchanged as an ANSI string; it is not checked for
                // empty or null here.
                if (adapterCfg.Address.StartsWith("smk"))
                {
                    var result = SMKCertSDK.SMCertSDK_CertRevoke(accountHandle, certID);
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else if (adapterCfg.Address.StartsWith("smi"))
                {
                    var result = SMICertSDK.SMCertSDK_CertRevoke(accountHandle, certID);
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else if (adapterCfg.Address.StartsWith("sms"))
                {
                    var result = SMSCertSDK.SMCertSDK_CertRevoke(accountHandle, certID);
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else
                {
                    return new ResultInfo(-1, "不支持的商密");
                }
            }
        }

        /// <summary>
        /// 延期本地证书
        /// </summary>
        /// <param name="adapterCfg"></param>
        /// <returns></returns>
        public static ResultInfo CertDelay(TradeAdapterCfg adapterCfg)
        {
            var state = ImportSMCertSDK.Init(adapterCfg);
            if (state.IsError)
            {
                return state;
            }
            lock (_objLock)
            {
                if (string.IsNullOrEmpty(adapterCfg.BrokerAccount)//前置延期证书
                    || !ImportSMCertSDK._accountHandle.TryGetValue(adapterCfg.BrokerAccount, out IntPtr accountHandle))
                {
                    AdapterLogger.Error($"CertDelay cannot find handle:{adapterCfg.BrokerAccount}");
                    return new ResultInfo(-1, "延期证书失败");
                }
                // Only the handle is passed, and the status is mapped the same way as in
                // CertEnroll.
                if (adapterCfg.Address.StartsWith("smk"))
                {
                    var result = SMKCertSDK.SMCertSDK_CertDelay(accountHandle);
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else if (adapterCfg.Address.StartsWith("smi"))
                {
                    var result = SMICertSDK.SMCertSDK_CertDelay(accountHandle);
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else if (adapterCfg.Address.StartsWith("sms"))
                {
                    var result = SMSCertSDK.SMCertSDK_CertDelay(accountHandle);
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else
                {
                    return new ResultInfo(-1, "不支持的商密");
                }
            }
        }

        /// <summary>
        /// 重置PIN码，弹窗需要输入原有PIN码
        /// </summary>
        /// <param name="adapterCfg"></param>
        /// <param name="newPIN"></param>
        /// <returns></returns>
        public static ResultInfo ResetPIN(TradeAdapterCfg adapterCfg, string newPIN)
        {
            var state = ImportSMCertSDK.Init(adapterCfg);
            if (state.IsError)
            {
                return state;
            }
            lock (_objLock)
            {
                if (string.IsNullOrEmpty(adapterCfg.BrokerAccount)//前置重置PIN
                    || !ImportSMCertSDK._accountHandle.TryGetValue(adapterCfg.BrokerAccount, out IntPtr accountHandle))
                {
                    AdapterLogger.Error($"ResetPIN cannot find handle:{adapterCfg.BrokerAccount}");
                    return new ResultInfo(-1, "重置PIN码失败");
                }
                // newPIN goes to the library as an ANSI string; any check on it is left to the
                // library, whose code is mapped like the others.
                if (adapterCfg.Address.StartsWith("smk"))
                {
                    var result = SMKCertSDK.SMCertSDK_ResetPin(accountHandle, newPIN);
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else if (adapterCfg.Address.StartsWith("smi"))
                {
                    var result = SMICertSDK.SMCertSDK_ResetPin(accountHandle, newPIN);
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else if (adapterCfg.Address.StartsWith("sms"))
                {
                    var result = SMSCertSDK.SMCertSDK_ResetPin(accountHandle, newPIN);
                    return new ResultInfo(result, GetSDKErrorMsg(result));
                }
                else
                {
                    return new ResultInfo(-1, "不支持的商密");
                }
            }
        }

        /// <summary>
        /// API关闭时终止句柄
        /// </summary>
        /// <param name="adapterCfg"></param>
        /// <returns></returns>
        public static int Close(TradeAdapterCfg adapterCfg)
        {
            // A null configuration, or an account with no handle, returns 0, so Close can be
            // called more than once for the same account.
            if (adapterCfg == null)
            {
                return 0;
            }
            lock (_objLock)
            {
                if (string.IsNullOrEmpty(adapterCfg.BrokerAccount)//登录后关闭
                  || !ImportSMCertSDK._accountHandle.TryGetValue(adapterCfg.BrokerAccount, out IntPtr hSDK))
                {
                    return 0;
                }

                // Both entries are removed before shared is computed, so shared is true only when
                // another account still holds a handle from this prefix. With two smk accounts,
                // closing the first frees only its handle, and closing the second also calls
                // Clean.
                ImportSMCertSDK._accountHandle.Remove(adapterCfg.BrokerAccount);
                var head = adapterCfg.Address.Substring(0, 3);
                ImportSMCertSDK._accountHead.Remove(adapterCfg.BrokerAccount);
                var shared = ImportSMCertSDK._accountHead.ContainsValue(head);
                try
                {
                    if (adapterCfg.Address.StartsWith("smk"))
                    {
                        // Free's status is ignored; the value returned is Clean's status, or 0
                        // when Clean is skipped.
                        SMKCertSDK.SMCertSDK_Free(hSDK);
                        // Clean runs on the whole library only when no other account still holds
                        // a handle from the same library.
                        return shared ? 0 : SMKCertSDK.SMCertSDK_Clean();
                    }
                    else if (adapterCfg.Address.StartsWith("smi"))
                    {
                        SMICertSDK.SMCertSDK_Free(hSDK);
                        return shared ? 0 : SMICertSDK.SMCertSDK_Clean();
                    }
                    else if (adapterCfg.Address.StartsWith("sms"))
                    {
                        SMSCertSDK.SMCertSDK_Free(hSDK);
                        return shared ? 0 : SMSCertSDK.SMCertSDK_Clean();
                    }
                }
                finally
                {
                    // When no other account shares the library, the finally block clears the init
                    // flag even when Free or Clean throws, so the next call for this prefix runs
                    // SMCertSDK_Init again.
                    if (!shared && ImportSMCertSDK._inited.ContainsKey(head))
                    {
                        ImportSMCertSDK._inited.Remove(head);//确保cleaned，因为Free一定会再次init
                    }
                }

                // Reached only for an address with none of the three prefixes.
                return 0;
            }
        }



        /// <summary>
        /// Maps full native status codes to messages; it is filled once in the static constructor
        /// and only read afterward.
        /// </summary>
        private static Dictionary<int, string> _errorMsgs;
        /// <summary>
        /// Codes are offsets from this base: 0x0A000000 is 167772160, so 167773185 (base + 1025)
        /// maps to the PIN-incorrect entry.
        /// </summary>
        private const long SDK_ERROR_COMMON_BASE = 0x0A000000;
        /// <summary>
        /// 0 means success and yields an empty string, which callers use as the message of a
        /// successful result. Known codes get a common prefix, and unknown ones get a generic text.
        /// </summary>
        internal static string GetSDKErrorMsg(int errorCode)
        {
            if (errorCode == 0)
            {
                return "";
            }
            if (_errorMsgs.TryGetValue((int)errorCode, out string msg))
            {
                return "国密:" + msg;
            }
            return "国密:未定义错误";
        }

        /// <summary>
        /// 初始化错误码
        /// </summary>
        private static void InitSDKErrorMsg()
        {
            // The offsets fall in blocks of 0x100 (1–2, 256–261, 512–514, 768–770, 1024–1033).
            // Each long sum is cast to int, and all fit, the largest being 167773193. Add throws
            // on a repeated key, so each offset must appear once.
            _errorMsgs = new Dictionary<int, string>();
            long baseValue = SDK_ERROR_COMMON_BASE;

            _errorMsgs.Add((int)(baseValue + 1), "失败");
            _errorMsgs.Add((int)(baseValue + 2), "本地主动调用异步接口重试");
            _errorMsgs.Add((int)(baseValue + 256), "内部未知错误");
            _errorMsgs.Add((int)(baseValue + 257), "产生密钥对失败");
            _errorMsgs.Add((int)(baseValue + 258), "摘要失败");
            _errorMsgs.Add((int)(baseValue + 259), "base64编码失败");
            _errorMsgs.Add((int)(baseValue + 260), "产生随机数失败");
            _errorMsgs.Add((int)(baseValue + 261), "协同签名失败");
            _errorMsgs.Add((int)(baseValue + 512), "空参数");
            _errorMsgs.Add((int)(baseValue + 514), "缓冲区太小");
            _errorMsgs.Add((int)(baseValue + 768), "连接出错");
            _errorMsgs.Add((int)(baseValue + 769), "请求错误");
            _errorMsgs.Add((int)(baseValue + 770), "响应错误");
            _errorMsgs.Add((int)(baseValue + 1024), "存储未知错误");
            _errorMsgs.Add((int)(baseValue + 1025), "PIN码不正确，请检查密码和PIN码");
            _errorMsgs.Add((int)(baseValue + 1026), "PIN码已锁定，请重置PIN码或联系期商");
            _errorMsgs.Add((int)(baseValue + 1027), "本地证书不存在");
            _errorMsgs.Add((int)(baseValue + 1028), "证书过期");
            _errorMsgs.Add((int)(baseValue + 1029), "证书个数超限");
            _errorMsgs.Add((int)(baseValue + 1030), "证书无效，以及其他未定义错误");
            _errorMsgs.Add((int)(baseValue + 1031), "错误的用户账号或密码");
            _errorMsgs.Add((int)(baseValue + 1032), "PIN码格式不正确");
            _errorMsgs.Add((int)(baseValue + 1033), "用户登录错误次数过多，账户已锁定");
        }
        /// <summary>
        /// Runs once before the class is first used, after the inline initializer for _accountHead.
        /// The _errorMsgs assigned here is then replaced by the new dictionary InitSDKErrorMsg
        /// builds.
        /// </summary>
        static ImportSMCertSDK()
        {
            _inited = new Dictionary<string, bool>();
            _accountHandle = new Dictionary<string, IntPtr>();//每个用户分配一个句柄，登录前请求查询证书
            _objLock = new object();

            _errorMsgs = new Dictionary<int, string>();


            InitSDKErrorMsg();
        }
    }

    /// <summary>
    /// Spaces calls to Wait so successive callers start at least one interval apart, reading the
    /// interval from the provider on every call. ReserveDelay books each caller's slot under the
    /// lock, and Wait sleeps outside it, so other callers can book later slots meanwhile.
    /// </summary>
    internal sealed class QueryThrottle
    {
        private readonly Func<int> _intervalProvider;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Start of the most recently booked slot, which may lie in the future; MinValue makes the
        /// first call wait 0.
        /// </summary>
        private DateTime _lastQueryTime = DateTime.MinValue;

        public QueryThrottle(Func<int> intervalProvider)
        {
            // A null provider is rejected here, so ReserveDelay never has to check it.
            _intervalProvider = intervalProvider ?? throw new ArgumentNullException(nameof(intervalProvider));
        }

        public void Wait()
        {
            var waitMilliseconds = ReserveDelay();
            if (waitMilliseconds > 0)
            {
                System.Threading.Thread.Sleep(waitMilliseconds);
            }
        }

        private int ReserveDelay()
        {
            lock (_syncRoot)
            {
                var now = DateTime.Now;
                // Intervals under 1 ms, including zero and negative values, are raised to 1.
                var interval = Math.Max(_intervalProvider(), 1);
                var elapsedMilliseconds = (now - _lastQueryTime).TotalMilliseconds;
                // With a 500 ms interval and the last slot at t=0, a call at t=200 waits 300 and
                // books t=500. A second call at t=250 sees elapsed -250, waits 750 and books
                // t=1000. The floor of 1 keeps a caller just short of the interval from waiting 0
                // after the int truncation.
                var waitMilliseconds = elapsedMilliseconds >= interval
                    ? 0
                    : Math.Max(interval - (int)elapsedMilliseconds, 1);

                // Booking now plus the wait, rather than now, is what queues later callers behind
                // this one.
                _lastQueryTime = waitMilliseconds == 0 ? now : now.AddMilliseconds(waitMilliseconds);
                return waitMilliseconds;
            }
        }
    }

    /// <summary>
    /// Managed view of one native certificate record. Field order and the fixed ANSI buffer sizes
    /// set its layout, so they must match the native side, and CertQuery uses its marshalled size
    /// as the array stride.
    /// </summary>
    struct SMCertInfo_s
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
        public string CertID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
        public string UserID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string DeviceID;
        /// <summary>
        /// Slash-separated text whose date fields CertQuery parses by library-specific position.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string CertInfo;
        public int IsCurrent;
    }
}
