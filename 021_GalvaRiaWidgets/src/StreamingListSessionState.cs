/*
 * Holds two flags, security changed and initial load deferred; either one forces both activation
 * queueing and a coverage check, and CompleteActivation clears both.
 */
namespace GalvaRia.Widgets;

public sealed class StreamingListSessionState
{
    public bool SecurityChanged { get; private set; }

    public bool HasDeferredInitialLoad { get; private set; }

    public void MarkSecurityChanged()
    {
        SecurityChanged = true;
    }

    public void ClearSecurityChanged()
    {
        SecurityChanged = false;
    }

    public void MarkDeferredInitialLoad()
    {
        HasDeferredInitialLoad = true;
    }

    public void ClearDeferredInitialLoad()
    {
        HasDeferredInitialLoad = false;
    }

    public bool ShouldQueueActivation(bool hasVisibleData)
    {
        // Visible data alone also queues activation.
        return SecurityChanged || HasDeferredInitialLoad || hasVisibleData;
    }

    public bool ShouldEnsureDataCoverage(int activeSubscriptionCount)
    {
        // With no active subscriptions, coverage is ensured even when both flags are clear.
        return SecurityChanged || HasDeferredInitialLoad || activeSubscriptionCount == 0;
    }

    public void CompleteActivation()
    {
        HasDeferredInitialLoad = false;
        SecurityChanged = false;
    }
}
