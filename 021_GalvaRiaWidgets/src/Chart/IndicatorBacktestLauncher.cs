/*
 * Decides whether the backtest action is shown or can run for an indicator and security, and opens
 * the backtest page through IIndicatorWorkspaceService. Open checks CanOpen, then the model's
 * cloud sync flag, then that the service can be resolved, and shows a warning at each failing
 * step. It then starts OpenAsync without awaiting it; OpenAsync logs any failure and shows its own
 * warning.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using Avalonia.Controls;

namespace GalvaRia.Widgets.Chart;

internal static class IndicatorBacktestLauncher
{
    private const string LocalIndicatorBacktestMessage =
        "本地指标不支持回测";

    private const string WorkspaceUnavailableMessage =
        "回测页面暂不可用。";

    private const string OpenFailedMessage =
        "回测窗口暂时无法打开，请稍后重试。";

    internal static bool ShouldShow(
        IndicatorModel model, Security? security)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The action is shown when the security is missing or not good, and hidden only for a good
        // security that is not limited to China futures.
        return model.IsBacktesting && (security == null ||
            !Security.IsGood(security) ||
            security.Market.IsOnlyChinaFutures());
    }

    internal static bool CanOpen(
        IndicatorModel model, Security? security)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Opening needs a good security whose market is limited to China futures.
        return model.IsBacktesting && security != null &&
            Security.IsGood(security) &&
            security.Market.IsOnlyChinaFutures();
    }

    internal static void Open(
        Window? owner,
        Security? security,
        string indicatorId,
        IndicatorModel model,
        bool isSquare,
        string from)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!CanOpen(model, security) || string.IsNullOrWhiteSpace(indicatorId))
        {
            return;
        }

        // Only IsCloudSync equal to 1 may be backtested; any other value gets the local-indicator
        // warning.
        if (model.IsCloudSync != 1)
        {
            GalvaRiaGlobalPromptService.ShowWarning(
                "无法回测", LocalIndicatorBacktestMessage, anchorWindow: owner);
            return;
        }

        IIndicatorWorkspaceService? workspaceService =
            ServiceLocator.TryGetService<IIndicatorWorkspaceService>();
        if (workspaceService == null)
        {
            GalvaRiaGlobalPromptService.ShowWarning(
                "回测",
                WorkspaceUnavailableMessage,
                anchorWindow: owner);
            return;
        }
        // The task is discarded because OpenAsync catches and reports its own exceptions.
        _ = OpenAsync(
            workspaceService, owner,
            security, indicatorId, model, isSquare, from);
    }

    private static async Task OpenAsync(
        IIndicatorWorkspaceService workspaceService,
        Window? owner,
        Security? security,
        string indicatorId,
        IndicatorModel model,
        bool isSquare,
        string from)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the warning in the catch is
            // raised from the caller's context.
            await workspaceService.OpenBacktestAsync(
                new IndicatorBacktestOpenRequest(
                    owner, security, indicatorId,
                    model.Version, model.IndicatorType, isSquare, from))
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                $"[IndicatorBacktestLauncher] 打开回测页失败: " +
                $"indicator={indicatorId}, error={ex.Message}");
            GalvaRiaGlobalPromptService.ShowWarning(
                "回测", OpenFailedMessage, anchorWindow: owner);
        }
    }
}
