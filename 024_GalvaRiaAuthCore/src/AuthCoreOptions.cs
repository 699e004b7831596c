/*
 * Holds the runtime settings the authentication core needs: the server host, app credentials, a
 * flag selecting data-center authentication, product and version text, and device identity values.
 * It also carries a delegate from byte array to string used for Base64 encoding. Every property is
 * required and init-only, so the whole set is fixed once the object is built.
 */
namespace GalvaRia.AuthCore;

/// <summary>
/// 认证核心必须的运行时参数。
/// </summary>
public sealed class AuthCoreOptions
{
    /// <summary>
    /// 认证服务器域名。
    /// </summary>
    public required string AuthHost { get; init; } = string.Empty;

    /// <summary>
    /// AppID。
    /// </summary>
    public required string AppId { get; init; } = string.Empty;

    /// <summary>
    /// AppSecret。
    /// </summary>
    public required string AppSecret { get; init; } = string.Empty;

    /// <summary>
    /// 是否数据中心认证。
    /// </summary>
    public required bool IsDataCenterAuthTest { get; init; }

    public required string ProductName { get; init; } = string.Empty;

    public required string AppVersion { get; init; } = string.Empty;

    public required string Qsid { get; init; } = "800";

    public required string Crnd { get; init; } = string.Empty;

    public required string Imei { get; init; } = string.Empty;

    public required string DevicePass { get; init; } = string.Empty;

    public required string DeviceFingerprint { get; init; } = string.Empty;

    public required string DeviceUKey { get; init; } = string.Empty;

    public required Func<byte[], string> GarvitiaBase64Encode { get; init; } = Convert.ToBase64String;
}
