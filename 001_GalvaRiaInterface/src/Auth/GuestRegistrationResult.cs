/*
 * Holds the outcome of guest registration. IsSuccess needs error code zero and a non-blank account
 * and password, so code zero alone is not success.
 */
namespace GalvaRia.Interface.Auth;

/// <summary>
/// Temporary guest account handed out by registration.
/// </summary>
public sealed class GuestRegistrationResult
{
    public int ErrorCode { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    public string Account { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public bool IsSuccess => ErrorCode == 0 && !string.IsNullOrWhiteSpace(Account) && !string.IsNullOrWhiteSpace(Password);
}
