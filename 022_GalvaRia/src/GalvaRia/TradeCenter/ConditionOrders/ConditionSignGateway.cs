/*
 * Maps a broker account and the current login session into the identity the sign-up HTTP calls
 * need, and forwards the status, sign and bind requests to a newly built ConditionSignApi. The
 * account's company and counter are looked up in the in-memory CompanyCollection to obtain their
 * external codes. User id and login name come from the authentication service and are empty
 * strings when there is none.
 */
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter.ConditionOrders
{
    /// <list type="number">
    /// <item>
    /// 条件单签约的唯一外部通信点：把内存里的账户/柜台定位成签约用户身份，并把三个签约接口的发送下沉到 ConditionSignApi。
    /// </item>
    /// </list>
    internal sealed class ConditionSignGateway : IConditionSignGateway
    {
        // 用户号与登录名取自客户端当前登录会话。
        private readonly IAuthenticationService? _authenticationService;

        public ConditionSignGateway(IAuthenticationService? authenticationService)
        {
            _authenticationService = authenticationService;
        }

        /// <summary>
        /// 当前登录会话的用户号；取不到时为空串。
        /// </summary>
        public string CurrentUserId => _authenticationService?.UserId ?? string.Empty;

        /// <summary>
        /// 把账户定位为签约用户身份：账户->委托柜台->对外公司/对外柜台，公司代码与柜台代码字段均取自对应对外编码。
        /// </summary>
        public ConditionSignUser? ResolveUser(BrokerAccount account)
        {
            if (account == null)
                return null;

            // Takes the first company whose CompanyID matches; a null company list or no match
            // leaves company null, and the method returns null below.
            var company = CompanyCollection.Companies?.Find(x => x.CompanyID == account.CompanyID);
            var counter = company?.CounterList?.Find(x => x.CounterID == account.CounterID);
            // A null user makes the sign service skip signing and let the order through, so a
            // counter that is not found, or that lacks either external code, never brings up the
            // sign-up dialog.
            if (counter == null || string.IsNullOrEmpty(counter.OutCompanyID) || string.IsNullOrEmpty(counter.OutCounterID))
                return null;
            return new ConditionSignUser
            {
                CompanyId = counter.OutCompanyID,
                CounterId = counter.OutCounterID,
                UserId = _authenticationService?.UserId ?? string.Empty,
                UserAccount = _authenticationService?.UserName ?? string.Empty,
                TradeAccount = account.AccountID
            };
        }

        /// <summary>
        /// Each forwarder builds a new ConditionSignApi, so nothing is kept between requests and
        /// the device id is read again for each one.
        /// </summary>
        public Task<ResultInfo<ConditionSignStatus>> GetStatusAsync(ConditionSignUser user)
            => CreateApi(user).GetStatusAsync();

        public Task<ResultInfo> SignAsync(ConditionSignUser user, string answer, int intervalTime)
            => CreateApi(user).SignAsync(answer, intervalTime);

        public Task<ResultInfo> BindAsync(ConditionSignUser user)
            => CreateApi(user).BindAsync();

        /// <summary>
        /// 设备号取本机 MAC，每次调用都按当前网卡重新取，不复用启动瞬间的静态快照。
        /// </summary>
        private static ConditionSignApi CreateApi(ConditionSignUser user)
            => new ConditionSignApi(user, HardwareHelper.GetOnlineMacAddress());
    }
}
