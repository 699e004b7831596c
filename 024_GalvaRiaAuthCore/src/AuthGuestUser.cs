/*
 * Holds the temporary account and password from password-free login; success requires code 0 plus
 * a non-blank account and password.
 */
namespace GalvaRia.AuthCore;

/// <summary>
/// 免密码认证（/verify）返回的临时账号密码结果。
/// </summary>
public sealed class AuthGuestUser
{
    public required int ErrorCode { get; init; }

    public required string ErrorMessage { get; init; } = string.Empty;

    public required string Account { get; init; } = string.Empty;

    public required string Password { get; init; } = string.Empty;

    public bool IsSuccess => ErrorCode == 0 && !string.IsNullOrWhiteSpace(Account) && !string.IsNullOrWhiteSpace(Password);
}
