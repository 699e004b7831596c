/*
 * Declares the login service contract: read-only identity and session properties, guest
 * registration, credential-based login, risk verification steps and futures-cloud credentials. The
 * Try methods return a bool and deliver their result through out parameters. Three members have
 * default bodies, so an implementation that skips them reports no GMS snapshot and returns empty
 * quote server configuration.
 */
using System;
using System.Threading.Tasks;
using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Auth
{
    public interface IAuthenticationService
    {
        string UserId { get; }                        // 用户ID
        string UserName { get; }                      // 用户名
        string Qsid { get; }                          // 市场行情的qsid
        string Account { get; }                       // 登录账号
        bool isTokenExpired { get; }                  // token是否过期
        bool isGuestUser { get; }                     // 是否未登录访客
        string SessionID { get; }                    // 会话ID
        string Signvalid { get; }                    // 账户有效性签名
        bool isInnerUser { get; }                    // 内部用户查询
        bool CanAccessInnerFeatureByLoginInput(string loginInput);
        IUserPermission UserPermission { get; }      // 用户权限
        bool HasPendingRiskVerification { get; }     // 是否存在待完成的风控验证地址

        /// <summary>
        /// 申请一个guest账号，用于展示访客登录或行情订阅应用的访客账号
        /// (会话ID不会变更)
        /// </summary>
        /// <returns>登录结果</returns>
        Task<GuestRegistrationResult> RegisterNewGuestUserAsync();

        bool TryGetCurrentCredential(out AuthenticationCredential credential);
        /// <summary>
        /// The result pairs an integer code with a message, and the implementation sets the meaning
        /// of the code.
        /// </summary>
        Task<Tuple<int, string>> AuthAsync(string account, string pword, LoginType loginType);
        bool TryGetRiskVerificationUrl(out string url);
        bool TryApplyRiskVerificationResult(
            int errorCode, string errorMessage,
            string userId, string account, string sessionId,
            string expires, string thirdSign);
        Task<Tuple<int, string>> CompleteRiskVerificationAsync();
        bool TryGetFuturesCloudAuthCredential(out FuturesCloudAuthCredential credential, out string errorMessage);
        Task CheckPassPort(bool ForceUpate = false);

        /// <summary>
        /// The default body fills snapshot with a new empty instance and returns false with a fixed
        /// error message, so callers must check the return value before using snapshot.
        /// </summary>
        bool TryGetCurrentGmsAuthSnapshot(out GmsAuthSnapshot snapshot, out string errorMessage)
        {
            snapshot = new GmsAuthSnapshot();
            errorMessage = "当前认证实现尚未提供 GMS 鉴权快照";
            return false;
        }

        string GetQuoteServerConfigV2() => string.Empty;
        string GetQuoteServerConfigV3() => string.Empty;
    }
}
