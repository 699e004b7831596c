/*
 * Logs a broker account into its trading counter and prepares it for trading. Login finds the
 * company and counter, picks an API address with backups, builds the adapter config, creates a
 * TradeCaller and connects it. Contract loading then ends in AdapterOnInited, which is called
 * directly or through the caller's HasInited event. On success AdapterOnInited registers the
 * caller and starts the conditional-order setup. A static dictionary of accounts being logged in
 * blocks duplicate logins across all instances. The _adapter, _curCompany and _curCounter fields
 * are set by Login and read by the later steps, so those steps act on this instance's most recent
 * login.
 */
using App.ConditionalOrder;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeAdapters;

namespace GalvaRia.TradeCenter
{
	public class LoginTrader : ILoginTrader
	{
		/// <summary>
		/// Static, so it is shared by every LoginTrader. A key being present means that account's
		/// login is in progress; the stored value is always an empty string and is never read.
		/// </summary>
		private static ConcurrentDictionary<BrokerAccount, string> _requestingLoginAccount = new ConcurrentDictionary<BrokerAccount, string>();

		private static readonly ITradeAdapterConfigurator _tradeAdapterConfigurator = new TradeLoginMaterialHandler();

		/// <summary>
		/// Holds the caller from this instance's latest Login. AdapterOnInited and
		/// InitConditionRequestAsync work on this field rather than on a per-account caller.
		/// </summary>
		public TradeCaller _adapter;

		private ICompany _curCompany;

		private Counter _curCounter;

		private IAuthenticationService _authenticationService = ServiceLocator.GetService<IAuthenticationService>();

		public event Action<ResultInfo<ITradeCaller>>? Inited;

		public event Action<ITradeCaller>? LoginSucceed;

		/// <summary>
		/// Returns true from AddRequestLogin until a failure path or AdapterOnInited removes the
		/// account.
		/// </summary>
		public bool IsAccoutLogging(BrokerAccount account)
		{
			if (_requestingLoginAccount.ContainsKey(account))
			{
				return true;
			}
			return false;
		}

		private void RemoveRequestLogin(BrokerAccount account)
		{
			if (_requestingLoginAccount.ContainsKey(account))
			{
				string value;
				_requestingLoginAccount.TryRemove(account, out value);
			}
		}

		private void AddRequestLogin(BrokerAccount account)
		{
			if (!_requestingLoginAccount.ContainsKey(account))
			{
				_requestingLoginAccount.TryAdd(account, "");
			}
		}

		/// <summary>
		/// Retries only when the first attempt returns -100 and isReTry is set; with isReTry false,
		/// a -100 result is returned unchanged. The retry writes the speed-test winner into
		/// account.ApiID, so the caller's account object is changed for later logins too.
		/// </summary>
		public async Task<ResultInfo<ITradeCaller>> BeginLoginWithRetry(BrokerAccount account, bool checkAccess = true, bool isReTry = false)
		{
			ResultInfo<ITradeCaller> resultInfo = await Login(account, checkAccess);
			if (resultInfo.ErrorNo == -100 && isReTry)
			{
				LogHelper.Trade.LogError($"{account} trade login timeout and begin retry");
				ICompany company = CompanyCollection.GetCompany(account);
				Counter counter = CompanyCollection.GetCounter(account);
				ApiTestSpeed apiTestSpeed = new ApiTestSpeed(counter);
				ApiInfo retryApi = await Task.Run((Func<ApiInfo>)apiTestSpeed.StartAsync);
				LogHelper.Trade.LogError($"{account} retry api:{retryApi.TradeIP} id:{retryApi.ApiID}");
				account.ApiID = retryApi.ApiID;
				resultInfo = await Login(account, checkAccess);
				if (resultInfo.IsError)
				{
					LogHelper.Trade.LogError($"{account} retry failed:{resultInfo.ErrorMsg}");
				}
				APMTradeLogin.TradeLoginRetry(_authenticationService.UserId, resultInfo.ErrorNo.ToString(), resultInfo.ErrorMsg, company.CompanyID, company.CompanyName, counter.CounterType.GetEnumDescription(), counter.CounterName, retryApi.TradeIP);
			}
			return resultInfo;
		}

		/// <summary>
		/// Validates company, counter and addresses, then reuses an already registered caller or
		/// refuses a concurrent login. Otherwise it builds the config and connects. Error codes 2,
		/// 3 and 4 still return the new caller alongside the error.
		/// </summary>
		private async Task<ResultInfo<ITradeCaller>> Login(BrokerAccount account, bool checkAccess = true)
		{
			ICompany company = CompanyCollection.Companies.Find((ICompany f) => f.CompanyID == account.CompanyID);
			Counter counter = company?.CounterList.Find((Counter f) => f.CounterID == account.CounterID);
			if (company == null)
			{
				return new ResultInfo<ITradeCaller>(-1, "获取期商信息失败");
			}
			if (counter == null)
			{
				return new ResultInfo<ITradeCaller>(-1, "获取柜台信息失败");
			}
			if (counter.ApiInfos == null || counter.ApiInfos.Count == 0)
			{
				return new ResultInfo<ITradeCaller>(-1, "获取柜台地址信息失败");
			}
			if (TradeHelper.Instance.IsXJYXone(company.CompanyID, counter.CounterID))
			{
				// Changes the account itself before the manager lookup and the in-progress check;
				// for example "1234" becomes "000000001234".
				account.AccountID = account.AccountID.PadLeft(12, '0');
			}
			TradeCaller tradeCaller = TradeCallerManager.Instance.Get(account) as TradeCaller;
			// An existing caller short-circuits the login and raises LoginSucceed again.
			if (tradeCaller != null)
			{
				LoginSucceed?.Invoke(tradeCaller);
				return new ResultInfo<ITradeCaller>(0, "OK", tradeCaller);
			}
			// Because the dictionary is static, a login started by any instance for the same
			// account makes this return -1.
			if (_requestingLoginAccount.ContainsKey(account))
			{
				return new ResultInfo<ITradeCaller>(-1, "该账户正在登录,请勿重复登录");
			}
			_curCompany = company;
			_curCounter = counter;
			ApiInfo apiInfo = counter.ApiInfos.Find((ApiInfo f) => f.ApiID == account.ApiID);
			// Falls back to the first address when ApiID matches none. The earlier non-empty check
			// makes sure tempApiInfo is not null.
			apiInfo = apiInfo ?? counter.ApiInfos.FirstOrDefault();
			ApiInfo tempApiInfo = apiInfo;
			TradeAdapterCfg tradeAdapterCfg = new TradeAdapterCfg
			{
				CompanyID = company.CompanyID,
				Address = tempApiInfo.TradeIP,
				QryAddress = tempApiInfo.QueryIp,
				BrokerAccount = account.AccountID?.Trim(),
				Password = account.Password?.Trim(),
				BrokerID = counter.BrokerID,
				BrokerName = counter.CounterName,
				Mac = HardwareHelper.GetOnlineMacAddress(),
				AppID = (string.IsNullOrEmpty(company.AppID) ? "YOUR_APP_ID" : company.AppID),
				AuthCode = counter.AuthCode,
				AuthFile = counter.AuthFile,
				EntrustWay = counter.EntrustWay,
				PIN = account.PIN?.Trim()
			};
			TradeAdapterCfg adapterCfg = tradeAdapterCfg;
			// Backups are the other addresses of the same IsFens kind. For example, with A and B
			// marked Fens and C not, choosing A gives [B]; at most 50 are kept, in list order.
			List<ApiInfo> backupApis = counter.ApiInfos.FindAll((ApiInfo f) => f.ApiID != tempApiInfo.ApiID && f.IsFens == tempApiInfo.IsFens);
			if (backupApis != null && backupApis.Count > 0)
			{
				adapterCfg.BackupAddresses = backupApis.Select((ApiInfo x) => x.TradeIP).Take(50).ToList();
			}
			_tradeAdapterConfigurator.Configure(adapterCfg, counter.CounterType);
			TradeCaller caller = new TradeCaller();
			_adapter = caller;
			caller.Load(counter.CounterType, account);
			// ReleaseTradeCaller removes this subscription, so every teardown path must go through
			// it.
			caller.HasInited += AdapterOnInited;
			caller.AdapterCfg = adapterCfg;
			caller.AdapterCfg.IsInnerUser = _authenticationService.isInnerUser;
			caller.AdapterCfg.TradeAdapterCfgEx = new TradeAdapterCfgEx();
			if (counter.Extension != null)
			{
				caller.AdapterCfg.TradeAdapterCfgEx.SafeMode = counter.Extension.SafeMode;
				caller.AdapterCfg.TradeAdapterCfgEx.CommunicatePwd = counter.Extension.Password;
			}
			if (tempApiInfo.IsFens)
			{
				caller.AdapterCfg.TradeAdapterCfgEx.IsFens = true;
			}
			// The certificate is loaded only when CertFile is non-blank. Its failure happens
			// before the account is marked, so releasing the caller is enough here.
			if (!string.IsNullOrWhiteSpace(counter.CertFile) && !(await QuerySupport.LoadCertFile(counter.CertFile, company.CompanyID, tempApiInfo.TradeIP)))
			{
				ReleaseTradeCaller(caller);
				return new ResultInfo<ITradeCaller>(-1, "加载国密根证书失败");
			}
			// From here, every exit must clear the mark: the catch, the non-break errors, the
			// break errors, or AdapterOnInited.
			AddRequestLogin(account);
			ResultInfo resultInfo;
			try
			{
				resultInfo = await Connect(caller, adapterCfg).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch
			{
				RemoveTradeCaller(account, caller);
				throw;
			}
			// On success the mark stays set until AdapterOnInited clears it after contract
			// loading.
			if (resultInfo.ErrorNo == 0)
			{
				APMTradeLogin.TradeLoginSuccess(_authenticationService.UserId, company.CompanyName, counter.CounterType.GetEnumDescription(), counter.CounterName);
			}
			else
			{
				APMTradeLogin.TradeLoginFailed(_authenticationService.UserId, "ReqLogin", resultInfo.ErrorNo.ToString(), resultInfo.ErrorMsg, company.CompanyID, company.CompanyName, counter.CounterType.GetEnumDescription(), counter.CounterName, adapterCfg.Address);
				// For codes other than 2, 3 and 4 the caller is stopped and disposed. For those
				// three, only the mark is cleared and the caller is returned with the error code.
				if (!NeedBreakLoginRetryWhenError(resultInfo.ErrorNo))
				{
					RemoveTradeCaller(account, caller);
					return new ResultInfo<ITradeCaller>(resultInfo.ErrorNo, resultInfo.ErrorMsg);
				}
				RemoveRequestLogin(account);
			}
			return new ResultInfo<ITradeCaller>(resultInfo.ErrorNo, resultInfo.ErrorMsg, caller);
		}

		private static bool NeedBreakLoginRetryWhenError(int errorNo)
		{
			// Returns true only for codes 2, 3 and 4.
			if (errorNo != 2 && errorNo != 3)
			{
				return errorNo == 4;
			}
			return true;
		}

		private void RemoveTradeCaller(BrokerAccount account, TradeCaller? tradeCaller)
		{
			try
			{
				ReleaseTradeCaller(tradeCaller);
			}
			finally
			{
				RemoveRequestLogin(account);
			}
		}

		private void ReleaseTradeCaller(TradeCaller? tradeCaller)
		{
			if (tradeCaller == null)
			{
				return;
			}
			tradeCaller.HasInited -= new Action<BrokerAccount, bool>(AdapterOnInited);
			tradeCaller.Stop();
			tradeCaller.Dispose();
			// Clears the field only when it still points at this caller, so releasing an older
			// caller leaves a newer one in place.
			if ((object)_adapter == tradeCaller)
			{
				_adapter = null;
			}
		}

		/// <summary>
		/// Runs as a discarded task from AdapterOnInited. Every exception is caught and reported
		/// through APMException, so nothing reaches the login flow.
		/// </summary>
		private async Task InitConditionSwitchAsync(BrokerAccount account)
		{
			try
			{
				ICompany company = CompanyCollection.Companies?.Find((ICompany f) => f.CompanyID == account.CompanyID);
				Counter counter = ((company != null) ? company.CounterList?.Find((Counter f) => f.CounterID == account.CounterID) : null);
				if (company == null || counter == null)
				{
					LogHelper.Trade.LogInfo("条件单能力判定跳过：未取到期商或柜台信息");
					return;
				}
				IConditionSwitchService service = ServiceLocator.TryGetService<IConditionSwitchService>();
				if (service == null)
				{
					return;
				}
				// On success, Data holds the gateway addresses passed on to
				// InitConditionRequestAsync.
				ResultInfo<List<string>> resultInfo = await service.SupportCondition(company.CompanyID, counter, account).ConfigureAwait(continueOnCapturedContext: false);
				if (resultInfo == null || resultInfo.IsError)
				{
					LogHelper.Trade.LogInfo("条件单不可用：" + (resultInfo?.ErrorMsg ?? "未知原因"));
					return;
				}
				LogHelper.Trade.LogInfo($"条件单可用，网关地址 {resultInfo.Data?.Count ?? 0} 个");
				await InitConditionRequestAsync(account, counter, resultInfo.Data).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (Exception ex)
			{
				APMException.AddTradeExceptionAndLocal(ex, "LoginTrader.InitConditionSwitchAsync", "");
			}
		}

		private async Task InitConditionRequestAsync(BrokerAccount account, Counter counter, List<string>? gatewayAddresses)
		{
			IConditionRequestService service = ServiceLocator.TryGetService<IConditionRequestService>();
			if (service == null)
			{
				return;
			}
			// YWOptCounter accounts skip the gateway initialisation, so they continue without
			// addresses or collected system info; all other types need at least one address.
			bool needInit = counter.CounterType != CounterType.YWOptCounter;
			if (needInit && (gatewayAddresses == null || gatewayAddresses.Count == 0))
			{
				LogHelper.Trade.LogError("条件网关地址为空，跳过条件链路初始化");
				return;
			}
			// Takes the config of the current _adapter, which belongs to this instance's latest
			// login.
			TradeAdapterCfg cfg = _adapter?.AdapterCfg;
			if (cfg == null)
			{
				return;
			}
			string collectInfo = cfg.TradeAdapterCfgEx?.SystemInfo ?? string.Empty;
			// Empty system info is only logged; initialisation still goes ahead.
			if (needInit && collectInfo.Length == 0)
			{
				LogHelper.Trade.LogError($"{account} CollectInfo falied");
			}
			ConditionRequestInitArg arg = new ConditionRequestInitArg
			{
				Session = new ConditionGatewaySessionCfg
				{
					ApiId = GetSessionApiId(account, counter),
					NeedInit = needInit,
					GatewayAddresses = (gatewayAddresses ?? new List<string>()),
					WriteBusinessLog = cfg.IsInnerUser
				},
				GatewayLogin = new ConditionGatewayLoginArg
				{
					ClientId = _authenticationService?.UserId ?? string.Empty
				},
				AccountLogin = new ConditionAccountLoginArg
				{
					QsId = (counter.OutCompanyID ?? string.Empty),
					WtId = (counter.OutCounterID ?? string.Empty),
					ClientId = (_authenticationService?.UserId ?? string.Empty),
					InvestorId = (account.AccountID ?? string.Empty),
					Password = (cfg.Password ?? string.Empty),
					InterfaceType = GetConditionInterfaceType(counter.CounterType),
					CollectInfo = collectInfo,
					ClientInfo = $"mac={cfg.Mac}|clientver=GalvaRia{ApplicationHelper.GetExeVersion()}|osv={ApplicationHelper.GetOperatingSystemVersionLabel()}",
					UserProductInfo = (OperatingSystem.IsWindows() ? "YOUR_WINDOWS_PRODUCT_INFO" : "YOUR_MAC_PRODUCT_INFO")
				}
			};
			// A failure is logged and published to the user's trade log asking for a fresh login;
			// no exception is raised.
			ResultInfo resultInfo = await service.InitAsync(account, arg, default(CancellationToken)).ConfigureAwait(continueOnCapturedContext: false);
			if (resultInfo == null || resultInfo.IsError)
			{
				string text = resultInfo?.ErrorMsg ?? "未知原因";
				LogHelper.Trade.LogError("条件单初始化失败：" + text);
				ServiceLocator.TryGetService<IUserTradeLogService>()?.Publish("条件单初始化失败：" + text + "，使用条件单需重新登录", account);
			}
		}

		/// <summary>
		/// If the auth file fails to load, Init is never called. After a successful Init, contract
		/// loading is started without being awaited, so Connect returns before it finishes.
		/// </summary>
		private async Task<ResultInfo> Connect(TradeCaller adapter, TradeAdapterCfg adapterCfg)
		{
			if (!(await QuerySupport.LoadAuthFile(adapterCfg.AuthFile)))
			{
				return new ResultInfo(-1, "认证文件加载失败！");
			}
			ResultInfo resultInfo = await adapter.Init().ConfigureAwait(continueOnCapturedContext: false);
			if (resultInfo.ErrorNo == 0)
			{
				APMTradeLogin.MarkLoginStep(TradeLoginStep.TradeConnect, _curCompany.CompanyID, _curCompany.CompanyName, _curCounter.CounterType.GetEnumDescription(), _curCounter.CounterName, adapterCfg.Address);
				InitVarietyAndContract(adapter).ConfigureAwait(continueOnCapturedContext: false);
			}
			return resultInfo;
		}

		/// <summary>
		/// With no caller, arbitrage support comes from counterTypes, only the quote-based contract
		/// load runs and AdapterOnInited is not called. With a caller and a current counter,
		/// arbitrage and stock-option support are worked out for that counter alone.
		/// SupportCombinOpt is always true.
		/// </summary>
		public async Task InitVarietyAndContract(ITradeCaller? trade, List<CounterType>? counterTypes = null)
		{
			bool SupportArbitrage = true;
			bool SupportCombinOpt = true;
			bool SupportStockOption = true;
			TradeCaller tradeCaller = trade as TradeCaller;
			if (trade == null)
			{
				SupportArbitrage = TradeHelper.Instance.SupportArbitrage(counterTypes);
			}
			else if (_curCounter != null)
			{
				List<CounterType> currentCounterTypes = new List<CounterType> { _curCounter.CounterType };
				SupportArbitrage = TradeHelper.Instance.SupportArbitrage(currentCounterTypes);
				SupportStockOption = TradeHelper.Instance.SupportStockOption(tradeCaller, currentCounterTypes);
			}
			Task task = VarietyManager.InitVariety();
			// When trade is null, tradeCaller is also null, and the short-circuit avoids calling
			// it. In the other branch the variety task is neither awaited nor followed by a call
			// to AdapterOnInited.
			if (trade == null || tradeCaller.IsGetContractInfosFromPrivotec())
			{
				await task;
				bool success = await QuerySupport.InitTradeContractInfosByQuotesAsync(SupportCombinOpt, SupportArbitrage, SupportStockOption).ConfigureAwait(continueOnCapturedContext: false);
				if (trade != null)
				{
					APMTradeLogin.MarkLoginStep(TradeLoginStep.ContractInit, _curCompany.CompanyID, _curCompany.CompanyName, _curCounter.CounterType.GetEnumDescription(), _curCounter.CounterName);
					AdapterOnInited(trade.BrokerAccount, success);
				}
			}
		}

		/// <summary>
		/// On success the order matters: contract infos are loaded under QuerySupport.LockObjDic
		/// when the caller takes them from quotes, then commissions. After that Inited is raised,
		/// the mark cleared and the caller registered so the next Login reuses it. Finally
		/// LoginSucceed is raised and conditional setup starts. On failure _adapter is disposed but
		/// kept in the field and handed to Inited with -1.
		/// </summary>
		private void AdapterOnInited(BrokerAccount account, bool success)
		{
			if (success)
			{
				if (_adapter.IsGetContractInfosFromPrivotec())
				{
					lock (QuerySupport.LockObjDic)
					{
						_adapter.InitAdapterContractInfos(QuerySupport.ContractInfosFromQuotes);
					}
				}
				_adapter.InitAdapterCommisionDict();
				Inited?.Invoke(new ResultInfo<ITradeCaller>(0, "合约初始化完成", _adapter));
				RemoveRequestLogin(account);
				TradeCallerManager.Instance.AddTradeCaller(_adapter);
				LoginSucceed?.Invoke(_adapter);
				_ = InitConditionSwitchAsync(account);
			}
			else
			{
				_adapter?.Dispose();
				Inited?.Invoke(new ResultInfo<ITradeCaller>(-1, "初始化合约失败!请检查网络后重试", _adapter));
				RemoveRequestLogin(account);
			}
		}

		private static string GetSessionApiId(BrokerAccount account, Counter counter)
		{
			// For example, AccountID "8001" with CounterID "12" gives "800112"; a YWOptCounter
			// account gives just "8001".
			if (counter.CounterType != CounterType.YWOptCounter)
			{
				return account.AccountID + counter.CounterID;
			}
			return account.AccountID;
		}

		private static ConditionInterfaceType GetConditionInterfaceType(CounterType counterType)
		{
			// Maps four counter types; any other type falls back to PtFuture.
			return counterType switch
			{
				CounterType.PtFutureCounter => ConditionInterfaceType.PtFuture, 
				CounterType.LevelFutureCounter => ConditionInterfaceType.XnFuture, 
				CounterType.JbFutureCounter => ConditionInterfaceType.XhFuture, 
				CounterType.YWOptCounter => ConditionInterfaceType.YwOpt, 
				_ => ConditionInterfaceType.PtFuture, 
			};
		}
	}
}
