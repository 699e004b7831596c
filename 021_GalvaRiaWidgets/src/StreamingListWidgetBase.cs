/*
 * Sequences a streaming list's load life cycle through callbacks supplied by the subclass, keeping
 * only session flags and a UI dispatch helper of its own. On a security switch, a visible widget
 * activates at once, while a hidden one marks the session changed and deferred. Activation resets
 * the viewport when asked and applies the layout. It then checks coverage when flags or zero
 * subscriptions require it, and finally clears the flags. Reply handlers wrap UI updates in a
 * generation check, so results of superseded requests are dropped.
 */
using System.Threading.Tasks;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets;

public abstract class StreamingListWidgetBase : Widget
{
    /// <summary>
    /// Shared by activation queueing and UI scheduling. Because its activation queue coalesces, an
    /// action queued while another is pending is dropped.
    /// </summary>
    private readonly StreamingListUiController _uiController = new();

    protected StreamingListSessionState SessionState { get; } = new();

    protected void MarkDeferredInitialLoad()
    {
        SessionState.MarkDeferredInitialLoad();
    }

    protected void ClearDeferredInitialLoad()
    {
        SessionState.ClearDeferredInitialLoad();
    }

    protected void MarkSessionChanged()
    {
        SessionState.MarkSecurityChanged();
    }

    protected void ClearSessionChanged()
    {
        SessionState.ClearSecurityChanged();
    }

    protected bool ShouldQueueActivation(bool hasVisibleData)
    {
        return SessionState.ShouldQueueActivation(hasVisibleData);
    }

    protected bool ShouldEnsureDataCoverage(int activeSubscriptionCount)
    {
        return SessionState.ShouldEnsureDataCoverage(activeSubscriptionCount);
    }

    protected void CompleteSessionActivation()
    {
        SessionState.CompleteActivation();
    }

    protected void QueueDeferredActivation(Action activationAction)
    {
        // The flag is set before queueing, so the deferred state is recorded even if the queue
        // drops this action.
        MarkDeferredInitialLoad();
        QueueActivation(activationAction);
    }

    protected void MarkPendingSessionSwitch()
    {
        MarkSessionChanged();
        MarkDeferredInitialLoad();
    }

    protected void ActivateVisibleSession(Action activateAction)
    {
        // Clears only the security flag; a deferred-load flag stays set until activation
        // completes.
        ClearSessionChanged();
        activateAction();
    }

    protected void ExecuteSessionSwitchFlow(
        bool isVisible,
        Action activateVisibleAction)
    {
        if (isVisible)
        {
            ActivateVisibleSession(activateVisibleAction);
            return;
        }

        // When hidden, both flags are set so the next activation ensures data coverage.
        MarkPendingSessionSwitch();
    }

    protected void ExecuteActivationFlow(
        bool resetToLatest,
        Action resetViewportToLatest,
        Action applyLayout,
        Func<bool> canActivate,
        Action onDeferred,
        int activeSubscriptionCount,
        Action ensureDataCoverage)
    {
        if (resetToLatest)
        {
            resetViewportToLatest();
        }

        // The layout is applied even when activation is then deferred.
        applyLayout();
        if (!canActivate())
        {
            // When deferred, CompleteSessionActivation is skipped, so the flags stay set for the
            // next attempt.
            onDeferred();
            return;
        }

        if (ShouldEnsureDataCoverage(activeSubscriptionCount))
        {
            ensureDataCoverage();
        }

        // Runs whether or not coverage work was needed, clearing both flags.
        CompleteSessionActivation();
    }

    protected void ExecuteCoverageFlow(
        bool hasVisibleRows,
        Action onDeferred,
        Func<bool> tryReuseCoverage,
        Action ensureInitialLoad)
    {
        if (!hasVisibleRows)
        {
            onDeferred();
            return;
        }

        if (!tryReuseCoverage())
        {
            ensureInitialLoad();
        }
    }

    protected void ExecuteInitialLoadFlow(
        bool canActivate,
        bool isRequestingFullData,
        Func<bool> shouldDeferInitialLoad,
        Action deferInitialLoad,
        Func<bool> tryReuseExistingSession,
        Action reloadSession)
    {
        // While activation is blocked or a full request is in flight, nothing reloads; at most a
        // deferral is recorded.
        if (!canActivate || isRequestingFullData)
        {
            if (shouldDeferInitialLoad())
            {
                deferInitialLoad();
            }

            return;
        }

        if (!tryReuseExistingSession())
        {
            reloadSession();
        }
    }

    protected void ExecuteReloadFlow(
        bool canReload,
        Action onDeferred,
        Func<int> prepareReload,
        Action<int> startReload)
    {
        if (!canReload)
        {
            onDeferred();
            return;
        }

        // prepareReload yields the generation that stamps the new request, and startReload
        // receives it.
        var requestGeneration = prepareReload();
        startReload(requestGeneration);
    }

    protected void ScheduleReplyUiFlow(
        int requestGeneration,
        Func<int, bool> isRequestGenerationActive,
        Action<Action> scheduleUiOperation,
        Action<int> uiStateAction)
    {
        // The generation is checked when the action runs on the UI thread, not when it is
        // scheduled. A request invalidated in between therefore skips its update.
        scheduleUiOperation(() =>
        {
            if (isRequestGenerationActive(requestGeneration))
            {
                uiStateAction(requestGeneration);
            }
        });
    }

    protected Task RunReplyUiFlowAsync(
        int requestGeneration,
        Func<int, bool> isRequestGenerationActive,
        Func<Action, Task> runUiOperationAsync,
        Action<int> uiStateAction)
    {
        return runUiOperationAsync(() =>
        {
            if (isRequestGenerationActive(requestGeneration))
            {
                uiStateAction(requestGeneration);
            }
        });
    }

    /// <summary>
    /// Returns true only with an active context and a valid anchor. With no context, neither
    /// callback runs. If the anchor is invalid, completeNavigation runs after beginNavigation, so
    /// the two stay paired.
    /// </summary>
    protected bool PrepareNavigationFlow(
        bool hasActiveContext,
        Action beginNavigation,
        Func<bool> hasValidAnchor,
        Action completeNavigation)
    {
        if (!hasActiveContext)
        {
            return false;
        }

        beginNavigation();
        if (hasValidAnchor())
        {
            return true;
        }

        completeNavigation();
        return false;
    }

    protected void QueueActivation(Action action)
    {
        _uiController.QueueActivation(action);
    }

    protected void CancelUiOperation()
    {
        _uiController.CancelOperation();
    }

    protected void ScheduleUiOperation(Action action)
    {
        _uiController.ScheduleOperation(action);
    }

    protected Task RunUiOperationAsync(Action action)
    {
        return _uiController.RunOperationAsync(action);
    }
}
