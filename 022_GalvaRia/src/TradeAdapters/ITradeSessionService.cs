/*
 * Declares the per-account trade session contract: fetching an account's signing context, the
 * current user ID, and asynchronous query, update and close of a session, each reporting through
 * ResultInfo.
 */
using System.Threading.Tasks;
using App.ConditionalOrder;
using GalvaRia.Model;

namespace TradeAdapters;

internal interface ITradeSessionService
{
    SigningContext GetTradeSession(BrokerAccount account);

    /// <summary>
    /// 当前登录用户ID
    /// </summary>
    string CurrentUserId { get; }

    Task<ResultInfo<SignStatus>> QuerySessionAsync(SigningContext context);

    Task<ResultInfo> UpdateSessionAsync(SigningContext context, string frontAddress, int brokerId);

    Task<ResultInfo> CloseSessionAsync(SigningContext context);
}
