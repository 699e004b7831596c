/*
 * Holds the authenticated session, public key, passport and Qsid for the quote side and turns them
 * into the byte pack sent for login. GetAuthPackBytes builds the pack once through
 * AuthTokenPackBuilder from the session's user ID, the passport's encoded header, Qsid, product
 * value, executable version and online MAC, then returns the cached bytes until ClearAuthBytes is
 * called. AuthSession and AuthPassport must be assigned before the first call, since the build and
 * the Account, UserID and IsGuest properties read them without null checks.
 */
using System;
using System.Runtime.InteropServices;

using GalvaRia.AuthCore;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.QuoteCenter.Auth
{
    /// <summary>
    /// Canonical quote-side authenticated session envelope V1.
    /// Quote code reads authenticated state from this types.
    /// </summary>
    public class AuthTokenV1
    {
        private const string WindowsProductValue = "melvovan_";
        private const string MacProductValue = "melvovan_mac_";

        private GalvaRia.AuthCore.AuthPublicKeyV1 m_authPublicKey;
        private GalvaRia.AuthCore.AuthSessionV1 m_authSesstion;
        private AuthPassportV1 m_Passport;

        public GalvaRia.AuthCore.AuthPublicKeyV1 AuthPublicKey
        {
            get => m_authPublicKey;
            set => m_authPublicKey = value;
        }

        public GalvaRia.AuthCore.AuthSessionV1 AuthSession
        {
            get => m_authSesstion;
            set => m_authSesstion = value;
        }

        /// <summary>
        /// 通讯时用来标示连接实例的ID
        /// 在服务器端验证连接的合法性
        /// </summary>
        public string Qsid
        {
            get => m_Qsid;
            set => m_Qsid = value;
        }

        public AuthPassportV1 AuthPassport
        {
            get => m_Passport;
            set => m_Passport = value;
        }

        /// <summary>
        /// The authenticated account name.
        /// </summary>
        public string Account => AuthSession.Account;

        /// <summary>
        /// The authenticated business user ID.
        /// </summary>
        public string UserID => AuthSession.UserID;

        /// <summary>
        /// 用户是不是访客
        /// </summary>
        public virtual bool IsGuest => AuthSession.Account.StartsWith("thsguest");


    
        /// <summary>
        /// Qsid starts from the process-wide ClientQsidConfig value read when the instance is
        /// created; the setter can replace it for this token.
        /// </summary>
        private string m_Qsid = GalvaRia.ServiceBase.Infrastructure.ClientQsidConfig.Qsid;
        /// <summary>
        /// 认证成功后的字节包
        /// </summary>
        private byte[]? m_authPackBytes;
        /// <summary>
        /// Chosen once per instance from the running OS; ProductValue can override it before the
        /// pack is built.
        /// </summary>
        private string m_productValue = AuthTokenV1.GetProductValue();
        /// <summary>
        /// 缓存的认证成功后的字节包
        /// </summary>
        private byte[]? AuthBytes
        {
            get => m_authPackBytes;
            set => m_authPackBytes = value;
        }

        /// <summary>
        /// 客户端产品/渠道等级常量
        /// </summary>
        public string ProductValue { private get => m_productValue; set => m_productValue = value; }
        /// <summary>
        /// 验证结束后，清理验证字节
        /// </summary>
        public void ClearAuthBytes()
        {
            // The next GetAuthPackBytes call rebuilds the pack from the current state.
            AuthBytes = null;
        }

        /// <summary>
        /// 获取交易传送用的字节
        /// </summary>
        /// <returns></returns>
        public byte[] GetAuthPackBytes()
        {
            // Later changes to the session, passport, Qsid or product value do not reach a pack
            // already built; call ClearAuthBytes to rebuild it.
            if (AuthBytes is null)
            {
                AuthBytes = MakeTokenBytes();
            }

            return AuthBytes;
        }

        private byte[] MakeTokenBytes()
        {
            return AuthTokenPackBuilder.Build(new AuthTokenPackOptions
            {
                UserId = this.AuthSession.UserID,
                Passport64 = this.AuthPassport.MakePassport64Value(),
                Qsid = this.Qsid,
                ProductValue = this.ProductValue,
                AppVersion = ApplicationHelper.GetExeVersion(),
                MacAddress = HardWareHelper.GetOnlineMacAddress()
            });
        }

        private static string GetProductValue()
        {
            // Every platform other than macOS gets the Windows value.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return WindowsProductValue;
            else
            {
                return MacProductValue;
            }
        }
    }
}
