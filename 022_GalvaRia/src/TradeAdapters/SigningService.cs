/*
 * Maps a broker account to the parameters the signing endpoints need and runs the signing calls
 * with them. GetTradeSession looks up the account's company and counter in CompanyCollection and
 * takes their external company and counter ids. It adds the user id and name from the
 * authentication service, returning null when any of these is missing. Callers pass that context
 * to QuerySessionAsync, UpdateSessionAsync or CloseSessionAsync, which run the status query, the
 * signing request and the trade-account binding. Each call builds a new SigningClient with the MAC
 * address read at that moment.
 */
using App.ConditionalOrder;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Util;
using System.Threading.Tasks;

namespace TradeAdapters
{
    /// <summary>
    /// 条件单签约服务
    /// </summary>
    /// <remarks>
    /// 每个操作独立调用，不复用已创建的客户端实例
    /// </remarks>
    internal sealed class SigningService : ITradeSessionService
    {
        #region 字段
        /// <summary>
        /// Every read goes through ?., so a null service yields an empty user id and user name
        /// rather than an exception.
        /// </summary>
        private readonly IAuthenticationService _authService;
        #endregion

        #region 构造函数
        /// <summary>
        /// 初始化签约服务
        /// </summary>
        /// <param name="service">认证服务实例</param>
        public SigningService(IAuthenticationService service)
            : base()
        {
            _authService = service;
        }
        #endregion

        #region 公共属性
        /// <summary>
        /// 当前登录用户编号
        /// </summary>
        public string CurrentUserId => _authService?.UserId ?? string.Empty;
        #endregion

        #region 公共方法
        /// <summary>
        /// 从交易账户得到签约所需信息
        /// </summary>
        /// <param name="brokerAccount">交易账户</param>
        /// <returns>签约所需信息</returns>
        public SigningContext? GetTradeSession(BrokerAccount brokerAccount)
        {
            if (brokerAccount == null)
            {
                // No account means there is no company or counter to look up.
                return null;
            }

            // 从公司集合中按券商编号查找
            var company = CompanyCollection.Companies?.Find(c => c.CompanyID == brokerAccount.CompanyID);

            // 从公司的柜台列表中找交易账户对应的柜台
            var counter = company?.CounterList?.Find(c => c.CounterID == brokerAccount.CounterID);

            // 外部券商编号或外部柜台编号为空则返回 null
            if (counter == null || string.IsNullOrEmpty(counter.OutCompanyID) || string.IsNullOrEmpty(counter.OutCounterID))
            {
                // Reached when the company or counter is not found, since Find then yields null,
                // or when the counter lacks either external id.
                return null;
            }

            // Company and counter come from the counter's external ids, not from the account's own
            // CompanyID and CounterID, while TradeAccount is the account's AccountID.
            return new SigningContext
            {
                CompanyId = counter.OutCompanyID!,
                CounterId = counter.OutCounterID!,
                UserId = _authService?.UserId ?? string.Empty,
                UserAccount = _authService?.UserName ?? string.Empty,
                TradeAccount = brokerAccount.AccountID,
            };
        }

        /// <summary>
        /// 查询用户签约状态
        /// </summary>
        /// <returns>签约状态结果</returns>
        public Task<ResultInfo<SignStatus?>> QuerySessionAsync(SigningContext context)
        {
            SigningClient client = CreateClient(context);

            // The client's task is returned without awaiting, so failures arrive as a ResultInfo
            // with code -1 rather than as exceptions.
            return client.GetStatusAsync();
        }

        /// <summary>
        /// 用户签约
        /// </summary>
        /// <param name="mail">邮箱（可为空）</param>
        /// <param name="authType">认证类型</param>
        /// <returns>签约结果</returns>
        public Task<ResultInfo> UpdateSessionAsync(SigningContext context, string? mail, int authType)
        {
            SigningClient client = CreateClient(context);

            return client.SignAsync(mail, authType);
        }

        /// <summary>
        /// 用户绑定交易账户
        /// </summary>
        /// <returns>绑定结果</returns>
        public Task<ResultInfo> CloseSessionAsync(SigningContext context)
        {
            SigningClient client = CreateClient(context);

            // Despite the method name, this performs the trade-account binding request.
            return client.BindAsync();
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 创建签约接口客户端
        /// </summary>
        /// <returns>客户端实例</returns>
        private static SigningClient CreateClient(SigningContext context)
        {
            // 取本机 MAC 地址
            string mac = HardwareHelper.GetOnlineMacAddress();

            // The MAC is read each time a client is created, so every request carries the address
            // current at that call.
            return new SigningClient(context, mac);
        }
        #endregion

    }
}
