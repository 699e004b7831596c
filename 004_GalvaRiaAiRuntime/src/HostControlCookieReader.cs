/*
 * Reads the host's cookie for the signed-in account and accepts it only when it belongs to that
 * account and carries a user status of "0". It returns either a payload or an error code with a
 * reason. GetAsync checks the identity from currentIdentity, awaits getCookie, checks the identity
 * again, and then parses the semicolon-separated name=value pairs. Every rejection goes through
 * Auth, which also sends a short reason code to the optional diagnostics callback.
 */
namespace GalvaRia.Ai.Runtime;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public sealed record HostControlCookieIdentity(string AccountKey, string UserId);
public sealed record HostControlCookieResult(HostControlCookiePayload? Payload, HostControlErrorCode? Error = null, HostControlCookieReason? Reason = null);
public sealed class HostControlCookiePayload
{
    public string Cookie { get; }
    public string UserId { get; }
    public HostControlCookiePayload(string cookie, string userId) => (Cookie, UserId) = (cookie, userId);
    /// <summary>
    /// Keeps the cookie and user id out of any string formatting, such as log output.
    /// </summary>
    public override string ToString() => "Host control cookie payload (redacted)";
}
public sealed class HostControlCookieReader(
    Func<HostControlCookieIdentity?> currentIdentity,
    Func<CancellationToken, Task<string?>> getCookie,
    Action<string>? diagnostics = null) : IHostControlCookie
{
    public async Task<HostControlCookieResult> GetAsync(string accountKey, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var identity = currentIdentity();
            // A missing identity, a blank user id, or the ids "0" and "default" all count as
            // signed out.
            if (identity is null || string.IsNullOrWhiteSpace(identity.UserId) || identity.UserId is "0" or "default")
                return Auth(HostControlCookieReason.SignedOut);
            if (identity.AccountKey != accountKey) return Auth(HostControlCookieReason.UserIdMismatch);

            // WaitAsync lets the token end the wait even when the task from getCookie does not
            // observe it.
            var cookie = await getCookie(cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The identity is read again after the await. Records compare by value, so a sign-out
            // or account switch during the fetch gives a mismatch instead of a cookie for the
            // earlier user.
            if (currentIdentity() != identity) return Auth(HostControlCookieReason.UserIdMismatch);
            if (string.IsNullOrWhiteSpace(cookie)) return Auth(HostControlCookieReason.CookieMissing);
            // Cookies longer than 32768 chars, or containing any control char, are rejected before
            // they are parsed.
            if (cookie.Length > 32768 || cookie.Any(char.IsControl))
                return Auth(HostControlCookieReason.CookieInvalid);

            string? uid = null, status = null;
            foreach (var raw in cookie.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separator = raw.IndexOf('=');
                // An entry with no '=' or with '=' first makes the whole cookie invalid. Names
                // other than userid and user_status are ignored.
                if (separator <= 0) return Auth(HostControlCookieReason.CookieInvalid);
                var name = raw[..separator].Trim();
                var value = raw[(separator + 1)..].Trim();
                if (name == "userid")
                {
                    // A repeated userid or user_status entry is treated as invalid rather than
                    // letting the later value win.
                    if (uid is not null) return Auth(HostControlCookieReason.CookieInvalid);
                    uid = value;
                }
                else if (name == "user_status")
                {
                    if (status is not null) return Auth(HostControlCookieReason.CookieInvalid);
                    status = value;
                }
            }
            // Example: identity UserId "42" and cookie "userid=42; user_status=0; theme=dark"
            // yield a payload. A cookie with no userid leaves uid null and fails here, and one
            // with no user_status fails on the next check.
            if (uid != identity.UserId) return Auth(HostControlCookieReason.UserIdMismatch);
            if (status != "0") return Auth(HostControlCookieReason.UserStatusInvalid);
            return new HostControlCookieResult(new HostControlCookiePayload(cookie, identity.UserId));
        }
        catch (OperationCanceledException) { return new HostControlCookieResult(null, HostControlErrorCode.Cancelled); }
        catch { return Auth(HostControlCookieReason.CookieUnavailable); }
    }
    private HostControlCookieResult Auth(HostControlCookieReason reason)
    {
        diagnostics?.Invoke("auth_unavailable:" + ReasonCode(reason));
        return new HostControlCookieResult(null, HostControlErrorCode.AuthUnavailable, reason);
    }
    /// <summary>
    /// Maps each reason to its diagnostic code and throws for any value outside the enum's named
    /// members.
    /// </summary>
    internal static string ReasonCode(HostControlCookieReason reason) => reason switch
    {
        HostControlCookieReason.SignedOut => "signed_out",
        HostControlCookieReason.CookieMissing => "cookie_missing",
        HostControlCookieReason.UserIdMismatch => "user_id_mismatch",
        HostControlCookieReason.UserStatusInvalid => "user_status_invalid",
        HostControlCookieReason.CookieInvalid => "cookie_invalid",
        HostControlCookieReason.CookieUnavailable => "cookie_unavailable",
        _ => throw new ArgumentOutOfRangeException(nameof(reason))
    };
}
