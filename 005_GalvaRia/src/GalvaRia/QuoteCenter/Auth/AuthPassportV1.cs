/*
 * Turns an auth-center response into a passport object and answers permission, expiry and
 * server-config questions from it. LoadFromAuthCenterResponse decodes the response through
 * AuthPassportCodec, and LoadPassport copies the decoded error, signature, raw string, XML and
 * key/value fields into this instance; a decode failure produces an instance with error code -100
 * instead of an exception. The sid and MarketCode fields are parsed lazily into cached structures
 * that the permission and delay-market members read, and the encoded header string is cached the
 * same way. _ClearState drops all three caches so a reload never serves data from a previous
 * passport.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using GalvaRia.Interface.Auth;
using GalvaRia.AuthCore;

namespace GalvaRia.QuoteCenter.Auth
{
    /// <summary>
    /// Quote-side view of the auth-center passport payload.
    /// </summary>
    public class AuthPassportV1 : IUserPermission
    {
        private const string InvalidResponseFormatMessage = "认证中心返回格式错误";

        /// <summary>Hong Kong market level-2 permission (permission 1, function 1).</summary>
        public bool IsHongkongLevel2 => HasPermission(1, 1);

        /// <summary>US realtime VIP permission (permission 88).</summary>
        public bool IsUSARealtimeVip => HasPermission(88, 1);

        /// <summary>A-share level-2 permission (permission 51).</summary>
        public bool IsLevel2 => HasPermission(51, 1);

        /// <summary>Domestic future level-2 permission (permission 105, function 1).</summary>
        public bool IsDLFutureLevel2 => HasPermission(105, 1);

        /// <summary>Domestic future level-2 permission (permission 105, function 2).</summary>
        public bool IsZZFutureLevel2 => HasPermission(105, 2);

        /// <summary>Domestic future level-2 permission (permission 105, function 3).</summary>
        public bool IsIndexFutureLevel2 => HasPermission(105, 3);

        /// <summary>Future level-2 permission (permission 122, function 2).</summary>
        public bool IsGZFutureLevel2 => HasPermission(122, 2);

        /// <summary>CME realtime permission (permission 122, function 3).</summary>
        public bool IsCMERealtime => HasPermission(122, 3);

        /// <summary>CBOT realtime permission (permission 122, function 4).</summary>
        public bool IsCBOTRealtime => HasPermission(122, 4);

        /// <summary>COMEX realtime permission (permission 122, function 5).</summary>
        public bool IsCOMEXRealtime => HasPermission(122, 5);

        /// <summary>NYMEX realtime permission (permission 122, function 6).</summary>
        public bool IsNYMEXRealtime => HasPermission(122, 6);

        /// <summary>Whether the passport signature expires within the next 12 hours.</summary>
        public bool IsExpired
        {
            // Returns true when the signvalid field, read as yyyyMMddHH, is less than 12 hours
            // after the local clock, which includes times already in the past. Example: signvalid
            // 8 hours ahead gives a diff.TotalHours of 8, so true; 30 hours ahead gives false. A
            // missing field or one that fails to parse gives false.
            get
            {
                try
                {
                    string signValid;
                    if (PassportValueDictionary.TryGetValue("signvalid", out signValid))
                    {
                        var diff = DateTime.ParseExact(signValid, "yyyyMMddHH",
                            System.Globalization.CultureInfo.CurrentCulture) - DateTime.Now;
                        if (diff.TotalHours < 12d)
                        {
                            // Keep the historical 12-hour renewal buffer.
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Returns a new copy of the cached sid map, so callers cannot change what HasPermission
        /// reads.
        /// </summary>
        public Dictionary<string, string> SidDictionary => new Dictionary<string, string>(LoadSidDictionary());

        /// <summary>
        /// Delay markets come from MarketCode entries ending in '-1'; a copy is returned, and any
        /// parse error yields an empty list.
        /// </summary>
        public List<string> DelayMarketList
        {
            get
            {
                try
                {
                    return new List<string>(LoadDelayMarketList());
                }
                catch (Exception)
                {
                }
                return new List<string>();
            }
        }


        /// <summary>
        /// Negative codes mark failures; both the load failure path and BadValue use -100.
        /// </summary>
        public bool IsBad => ErrorCode < 0;

        /// <summary>
        /// 2.0服务器配置
        /// </summary>
        public string QuoteServerConfigV2 => GetValue("M_hqdns");
        /// <summary>
        /// 3.0服务器配置
        /// </summary>
        public string QuoteServerConfigV3 => GetValue("M_wg");
        /// <summary>
        /// Paired with PassportValueString when the encoded header is built.
        /// </summary>
        public string Signature = string.Empty;

        /// <summary>
        /// These are lazy caches filled by LoadSidDictionary, LoadDelayMarketList and
        /// MakePassport64Value; null means not built yet, and _ClearState resets all three.
        /// </summary>
        private Dictionary<string, string> m_SidDictionary;
        private List<string> m_delayMarketList;
        private string m_cachedPassport64Value;

        /// <summary>
        /// 错误码
        /// </summary>
        private int m_AuthErrorCode = 0;
        public int ErrorCode { get { return m_AuthErrorCode; } protected set { m_AuthErrorCode = value; } }

        /// <summary>
        /// 错误提示
        /// </summary>
        private string m_Message = string.Empty;
        public string ErrorMessage { get => m_Message; protected set => m_Message = value; }

        /// <summary>
        /// 认证信息字符串
        /// </summary>
        private string m_passportString = string.Empty;
        public string PassportValueString { get => m_passportString; protected set => m_passportString = value; }

        /// <summary>
        /// 认证字符串的字典形式
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> m_passportValueDictionary = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Filled only by LoadPassport; GetValue, IsExpired and the lazy parsers read from it.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> PassportValueDictionary => m_passportValueDictionary;

        /// <summary>
        /// 返回的认证中心数据包
        /// </summary>
        private XElement m_importedXElement;
        protected XElement imported_xe { get => m_importedXElement; set => m_importedXElement = value; }

        /// <summary>
        /// Protected, so instances come from LoadFromAuthCenterResponse, BadValue or a subclass.
        /// </summary>
        protected AuthPassportV1()
        {
        }

        /// <summary>
        /// 将认证中心的返回结果构建为这个类
        /// </summary>
        /// <param name="authCenterResponse">认证中心返回结果</param>
        /// <returns></returns>
        public static AuthPassportV1 LoadFromAuthCenterResponse(string authCenterResponse)
        {
            AuthPassportV1 auth = new AuthPassportV1();
            try
            {
                // Any exception from decoding or loading is caught below, so this method never
                // returns null.
                auth.LoadPassport(AuthPassportCodec.LoadFromAuthCenterResponse(authCenterResponse));
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Quote.LogError($"AuthPassportV1.LoadFromAuthCenterResponse failed: {ex}");
                // Marks the result with error code -100, which makes IsBad true.
                auth.LoadPassport(new AuthPassportData
                {
                    ErrorCode = -100,
                    ErrorMessage = "认证失败,获取通行证错误!",
                    ImportedElement = new XElement("AuthPassportV1")
                });
            }
            return auth;
        }

        public override string ToString()
        {
            return ExportConfig().ToString();
        }

        /// <summary>
        /// Shared failure instance in which only ErrorCode is set, so it has no passport fields and
        /// imported_xe is null.
        /// </summary>
        public static AuthPassportV1 BadValue = new AuthPassportV1()
        {
            ErrorCode = -100,
        };
        /// <summary>
        /// Return whether the passport satisfies the requested permission bit.
        /// </summary>
        /// <param name="PermissionID">Permission ID.</param>
        /// <param name="SubFunctionID">Sub-function ID.</param>
        /// <returns>True when the permission bit is present.</returns>
        public bool HasPermission(int PermissionID, int SubFunctionID)
        {
            // Looks up the bit string for PermissionID in the sid map and reads the character at
            // SubFunctionID - 1. Example: with sid '1,100;51,111', HasPermission(1, 1) sees '100'
            // and returns true, HasPermission(1, 2) reads '0' and returns false, and
            // HasPermission(1, 4) fails the length check. A SubFunctionID of 0 or below indexes
            // out of range, and the catch turns that into false.
            try
            {
                LoadSidDictionary().TryGetValue(PermissionID.ToString(), out var value);
                if (value != null && value.Length >= SubFunctionID)
                {
                    return value[SubFunctionID - 1] == '1';
                }
                return false;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Build the encoded passport header string.
        /// </summary>
        /// <returns>Encoded passport header string.</returns>
        public virtual string MakePassport64Value()
        {
            // The cached value stays until _ClearState runs at the start of the next LoadPassport.
            if (m_cachedPassport64Value != null)
            {
                return m_cachedPassport64Value;
            }
            m_cachedPassport64Value = AuthPassportCodec.MakePassport64Value(PassportValueString, Signature);
            return m_cachedPassport64Value;
        }

        /// <summary>
        /// Read one decoded passport value by key.
        /// </summary>
        /// <param name="key">Passport key.</param>
        /// <param name="defaultRet">Fallback value.</param>
        /// <returns>Resolved passport value.</returns>
        public string GetValue(string key, string defaultRet = "")
        {
            string value;
            if (PassportValueDictionary.TryGetValue(key, out value))
            {
                return value;
            }
            return defaultRet;
        }

        /// <summary>
        /// Wrap the imported passport XML in an AuthPassportV1 element.
        /// </summary>
        /// <returns>AuthPassportV1 element holding the imported passport XML.</returns>
        public XElement ExportConfig()
        {
            XElement xe = new XElement("AuthPassportV1");
            // When imported_xe is null, as on BadValue, XElement.Add ignores it and the wrapper is
            // empty.
            xe.Add(this.imported_xe);
            return xe;
        }

        private void LoadPassport(AuthPassportData passportData)
        {
            // Clearing first drops the caches built from any previous passport before the new
            // fields arrive.
            _ClearState();
            // A null payload still leaves a usable instance with error -100, the format error
            // message and an empty element.
            if (passportData == null)
            {
                ErrorCode = -100;
                ErrorMessage = InvalidResponseFormatMessage;
                imported_xe = new XElement("AuthPassportV1");
                return;
            }

            ErrorCode = passportData.ErrorCode;
            ErrorMessage = passportData.ErrorMessage;
            PassportValueString = passportData.PassportValueString;
            Signature = passportData.Signature;
            imported_xe = passportData.ImportedElement;

            m_passportValueDictionary.Clear();
            // A later duplicate of a key overwrites the earlier one.
            foreach (KeyValuePair<string, string> kvp in passportData.PassportFields)
            {
                m_passportValueDictionary[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// 解析sid字符串到字典
        /// </summary>
        /// <returns>sid字典，key为权限ID，value为权限位</returns>
        private Dictionary<string, string> LoadSidDictionary()
        {
            // The result is cached even when empty, so a passport with no sid is parsed only once.
            if (m_SidDictionary != null)
                return m_SidDictionary;
            m_SidDictionary = new Dictionary<string, string>();

            if (!PassportValueDictionary.TryGetValue("sid", out var sidString) || string.IsNullOrEmpty(sidString))
                return m_SidDictionary;

            // sid字符串格式: "1,100;51,111,111;105,111"
            // 每个权限项用分号分隔,权限ID和权限位用逗号分隔
            var pairs = sidString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Entries with fewer than two comma parts or an empty ID are skipped. Only the second
            // part is kept, so '51,111,111' maps 51 to '111', and a repeated ID keeps its last
            // bits.
            foreach (var pair in pairs)
            {
                var trimmedPair = pair.Trim();
                if (trimmedPair.Length == 0)
                    continue;

                var parts = trimmedPair.Split(',');
                if (parts.Length >= 2)
                {
                    var permissionId = parts[0].Trim();
                    var permissionBits = parts[1].Trim();
                    if (!string.IsNullOrEmpty(permissionId))
                    {
                        m_SidDictionary[permissionId] = permissionBits;
                    }
                }
            }

            return m_SidDictionary;
        }

        /// <summary>
        /// Parses MarketCode into the market codes flagged with '-1', caching the result the same
        /// way LoadSidDictionary does.
        /// </summary>
        private List<string> LoadDelayMarketList()
        {
            if (m_delayMarketList != null)
                return m_delayMarketList;
            m_delayMarketList = new List<string>();

            if (!PassportValueDictionary.TryGetValue("MarketCode", out var delayMarketString) || string.IsNullOrEmpty(delayMarketString))
                return m_delayMarketList;

            var pairs = delayMarketString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var pair in pairs)
            {
                var trimmedPair = pair.Trim();
                // Entries are matched by an ordinal '-1' suffix; Replace then removes every '-1'
                // in the entry, so 'XX-1' becomes 'XX'.
                if (trimmedPair.EndsWith("-1", StringComparison.Ordinal))
                {
                    m_delayMarketList.Add(trimmedPair.Replace("-1", ""));
                }
            }

            return m_delayMarketList;
        }

        /// <summary>
        /// Resets the three lazy caches and the field dictionary; it does not touch error code,
        /// message, signature or XML, which LoadPassport overwrites right after.
        /// </summary>
        private void _ClearState()
        {
            m_SidDictionary = null;
            m_delayMarketList = null;
            m_cachedPassport64Value = null;
            this.PassportValueDictionary.Clear();
        }
    }
}
