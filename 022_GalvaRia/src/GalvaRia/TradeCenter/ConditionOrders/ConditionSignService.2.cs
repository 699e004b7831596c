/*
 * Decides whether the current account may use conditional orders in a given scene, returning an
 * empty ResultInfo on success or an error code and message otherwise. Two volatile flags cache the
 * server's sign states for the current session user, and SyncAccountKey clears them when that user
 * changes. A lock-free cache check is repeated under a one-slot semaphore, so only one caller at a
 * time queries the server, shows the risk-assessment prompt and writes the persistent mark.
 * Exceptions are logged and reported as a generic -1 failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.ConditionalOrder;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;
using TradeAdapters;

namespace GalvaRia.TradeCenter.ConditionOrders
{
    /// <summary>
    /// 条件单签约确认编排器：
    /// 本地已标记签约 → 直接通过；否则查询签约状态，满足当前场景即通过；
    /// 不满足 → 走风险测评异步弹窗；问卷完成后提交答案，必要时再补签约；
    /// 全流程就绪后写入本地签约标记。
    /// </summary>
    public sealed class ConditionSignService : IConditionSignService
    {
        /// <summary>
        /// Single slot, so concurrent callers wait here instead of each opening its own prompt,
        /// then re-read the cache.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly IConditionSignStateStore stateStore;
        private readonly IConditionSignPrompt prompt;
        private readonly ITradeSessionService queryService;

        /// <summary>
        /// cachedSign governs every scene except OperatePosition, which reads cachedSignCondition;
        /// volatile so the lock-free check sees writes made under the lock.
        /// </summary>
        private volatile bool cachedSign;
        private volatile bool cachedSignCondition;
        /// <summary>
        /// User id the cached flags belong to.
        /// </summary>
        private string currentUserId = string.Empty;

        public ConditionSignService(
            IAuthenticationService authenticationService,
            IConditionSignStateStore stateStore,
            IConditionSignPrompt prompt)
            : this(new SigningService(authenticationService), stateStore, prompt)
        {
        }

        /// <summary>
        /// Lets a session service be injected directly; the public constructor wraps the
        /// authentication service in a SigningService.
        /// </summary>
        internal ConditionSignService(
            ITradeSessionService queryService,
            IConditionSignStateStore stateStore,
            IConditionSignPrompt prompt)
        {
            this.queryService = queryService;
            this.stateStore = stateStore;
            this.prompt = prompt;
        }

        public async Task<ResultInfo> EnsureSignedAsync(ConditionSignScene scene, BrokerAccount account)
        {
            if (account == null) {
                return new ResultInfo(-1, "账户信息缺失，无法确认签约状态");
            }

            // Must run before any cache read so that flags left over from a previous user are
            // never trusted.
            SyncAccountKey();

            // 内存缓存已确认当前场景已签约：直接通过
            if (IsScenePermitted(scene)) {
                return new ResultInfo();
            }

            await gate.WaitAsync().ConfigureAwait(false);
            try {
                // Another caller may have filled the cache while this one waited on the gate.
                if (IsScenePermitted(scene)) {
                    return new ResultInfo();
                }
                return await PerformChecksAsync(scene, account).ConfigureAwait(false);
            } catch (Exception ex) {
                APMException.AddTradeExceptionAndLocal(ex, "ConditionSignService.EnsureSignedAsync", "");
                return new ResultInfo(-1, "签约流程异常，请稍后重试");
            } finally {
                gate.Release();
            }
        }

        public void ResetCache()
        {
            cachedSign = false;
            cachedSignCondition = false;
            currentUserId = string.Empty;
        }

        private void SyncAccountKey()
        {
            // A null query service yields an empty id.
            var uid = queryService?.CurrentUserId ?? string.Empty;
            if (string.Equals(currentUserId, uid, StringComparison.Ordinal)) {
                return;
            }
            cachedSign = false;
            cachedSignCondition = false;
            currentUserId = uid;
        }

        private async Task<ResultInfo> PerformChecksAsync(ConditionSignScene scene, BrokerAccount account)
        {
            // The persisted mark passes every scene without a server query.
            if (stateStore?.IsCondiOrderSigned ?? false) {
                return new ResultInfo();
            }

            var identity = queryService.GetTradeSession(account);
            // Without a session identity the check is skipped and reported as success, not
            // failure.
            if (identity == null) {
                LogHelper.Trade.LogInfo("条件单签约跳过：未取到柜台对外编号");
                return new ResultInfo();
            }

            var signResult = await queryService.QuerySessionAsync(identity).ConfigureAwait(false);
            if (signResult == null || signResult.IsError || signResult.Data == null) {
                // A null result or an ErrorNo of 0 becomes -1, and an empty message falls back to
                // a generic text.
                return new ResultInfo(
                    signResult == null || signResult.ErrorNo == 0 ? -1 : signResult.ErrorNo,
                    string.IsNullOrEmpty(signResult?.ErrorMsg) ? "查询签约状态失败" : signResult.ErrorMsg);
            }

            // Both flags are cached even when this scene fails, so a later call for the other
            // scene can pass from memory.
            cachedSign = signResult.Data.Sign;
            cachedSignCondition = signResult.Data.SignCondition;

            if (IsScenePermitted(scene)) {
                return new ResultInfo();
            }

            var bindResult = await EnsureBindAsync(identity, signResult.Data).ConfigureAwait(false);
            if (bindResult.IsError) {
                return bindResult;
            }

            // Written only after the prompt and any bind step succeed.
            stateStore?.MarkCondiOrderSigned();
            return new ResultInfo();
        }

        private bool IsScenePermitted(ConditionSignScene scene)
        {
            // Example: cachedSign true but cachedSignCondition false lets other scenes pass while
            // OperatePosition still goes to the prompt.
            if (scene == ConditionSignScene.OperatePosition) {
                return cachedSignCondition;
            }
            return cachedSign;
        }

        private async Task<ResultInfo> EnsureBindAsync(SigningContext identity, SignStatus queryData)
        {
            if (prompt == null) {
                LogHelper.Trade.LogInfo("条件单签约失败：未注册风险测评弹窗");
                return new ResultInfo(-1, "问卷测评异常，请联系客服！");
            }

            var queryUrl = HttpEndpoints.Resolve(UrlType.URLJSON_1096, ApplicationHelper.GetExeVersion());
            var (promptResult, promptData) = await prompt.RequestAsync(queryUrl).ConfigureAwait(false);

            switch (promptResult)
            {
                case ConditionSignPromptResult.CloseByApp:
                    // -10 lets callers tell a user-closed dialog apart from the -1 failures.
                    return new ResultInfo(-10, "关闭签约弹窗");

                case ConditionSignPromptResult.Error:
                    return new ResultInfo(-1, "问卷测评异常，请联系客服！");

                // Any other prompt result, including success, submits the answer and interval
                // time.
                default:
                    var bind = await queryService.UpdateSessionAsync(
                        identity,
                        promptData.Answer,
                        promptData.IntervalTime).ConfigureAwait(false);

                    if (bind == null || bind.IsError) {
                        // A failed response is passed through unchanged; a null one becomes -1.
                        return bind ?? new ResultInfo(-1, "请求用户签约接口失败");
                    }

                    // The extra call runs when the queried status is unbound or bound to a
                    // different user id than the session's.
                    if (!queryData.Bind || !string.Equals(queryData.UserId, identity.UserId, StringComparison.Ordinal)) {
                        var signContract = await queryService.CloseSessionAsync(identity).ConfigureAwait(false);
                        if (signContract == null || signContract.IsError) {
                            return signContract ?? new ResultInfo(-1, "请求用户绑定接口失败");
                        }
                    }
                    // Both flags are set, so later calls in any scene pass from memory.
                    cachedSign = true;
                    cachedSignCondition = true;

                    return new ResultInfo();
            }
        }
    }
}
