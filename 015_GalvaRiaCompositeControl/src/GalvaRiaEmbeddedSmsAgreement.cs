/*
 * Carries the agreement and privacy links plus delegates that read, store or confirm acceptance
 * and open either document.
 */
namespace GalvaRia.CompositeControl;

public sealed record GalvaRiaEmbeddedSmsAgreement(
    Uri UserAgreementUri,
    Uri PrivacyPolicyUri,
    Func<bool> GetAccepted,
    Action<bool> SetAccepted,
    Func<Task<bool>> ConfirmAsync,
    Func<Uri, Task> OpenDocumentAsync)
{
    /// <summary>
    /// Optional chaining makes this script do nothing when the page defines no refresh function.
    /// </summary>
    public const string RefreshScript = "window.__galvariaRefreshSmsAgreement?.();";
}
