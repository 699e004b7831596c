using System.Runtime.InteropServices;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Navigation-action decisions of the guard, and completion of WebKit's decision handler blocks.
/// </summary>
internal sealed partial class GalvaRiaMacNavigationGuard
{
    /// <summary>WKNavigationActionPolicy / WKNavigationResponsePolicy: Cancel = 0, Allow = 1.</summary>
    private const nint PolicyCancel = 0;
    private const nint PolicyAllow = 1;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ActionImplementation(nint self, nint selector, nint webView, nint action, nint decision);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void DecisionBlockInvoke(nint block, nint policy);

    /// <summary>
    /// Denied actions are cancelled here. An allowed main-frame action (or a subframe the policy
    /// does not control) is handed to the SDK's own callback, which then completes the decision;
    /// an allowed subframe the policy controls is allowed here.
    /// </summary>
    private static void OnAction(nint self, nint selector, nint webView, nint navigationAction, nint decision)
    {
        GalvaRiaMacNavigationGuard? guard = null;
        var allowed = false;
        var handleSubframe = false;
        try
        {
            guard = Find(self, webView);
            if (guard is not null)
            {
                allowed = guard.AllowsAction(navigationAction, out handleSubframe);
            }
        }
        catch (Exception ex)
        {
            LogFailure("action", ex);
            allowed = false;
        }

        if (allowed && !handleSubframe && guard is not null && guard._originalAction != nint.Zero)
        {
            try
            {
                Marshal.GetDelegateForFunctionPointer<ActionImplementation>(guard._originalAction)(self, selector, webView, navigationAction, decision);
                return;
            }
            catch (Exception ex)
            {
                LogFailure("action-forward", ex);
                allowed = false;
            }
        }

        Complete(decision, allowed);
    }

    /// <summary>
    /// Calls the decision handler block with Allow or Cancel. The block's invoke pointer follows
    /// its isa pointer and two 32-bit fields.
    /// </summary>
    private static void Complete(nint decisionHandler, bool allowed)
    {
        if (decisionHandler == nint.Zero)
        {
            return;
        }

        try
        {
            var invoke = Marshal.ReadIntPtr(decisionHandler, IntPtr.Size + sizeof(int) * 2);
            Marshal.GetDelegateForFunctionPointer<DecisionBlockInvoke>(invoke)(decisionHandler, allowed ? PolicyAllow : PolicyCancel);
        }
        catch (Exception ex)
        {
            LogFailure("complete", ex);
        }
    }
}
