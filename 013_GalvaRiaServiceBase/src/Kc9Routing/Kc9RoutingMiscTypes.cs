// ==================================================
// 用途：GalvaRia 接入框架共享类型，承载授权、路由与登录通道常量。
// 维度：Framework / Kc9Routing
// ==================================================
namespace GalvaRia.ServiceBase.Kc9Routing;

/// <summary>
/// 平台执行口径（常量默认 / OS 自动）
/// </summary>
public enum Kc9AuthPlatform
{
    /// <summary>常量默认路径</summary>
    Default = 0,
    /// <summary>OS 自动路径（例如 macOS）</summary>
    MacOs   = 1,
}
/// <summary>
/// 授权材料类别标识（Host / AppId / AppSecret / DeviceUKey）
/// </summary>
internal enum Kc9AuthMaterialKind
{
    /// <summary>连接地址（Host）</summary>
    Host      = 1,
    /// <summary>应用标识（AppId）</summary>
    AppId     = 2,
    /// <summary>应用密钥（AppSecret）</summary>
    AppSecret = 3,
    /// <summary>设备码（DeviceUKey）</summary>
    DeviceUKey = 4,
}
/// <summary>
/// 路由材料类别标识（KC9 新闻资讯令牌）
/// </summary>
internal enum Kc9RouteMaterialKind
{
    /// <summary>KC9 新闻资讯令牌</summary>
    NewsInfoToken = 1,
}
/// <summary>
/// 交易账号登录材料类别标识（模拟交易与条件交易 SDK 授权文件）
/// </summary>
public enum Kc9TradeLoginMaterialKind
{
    /// <summary>模拟交易 SDK 授权文件</summary>
    SimulationWindowsLicense = 1,
    /// <summary>条件交易 SDK 授权文件</summary>
    ConditionSdkLicense      = 2,
}
/// <summary>
/// 登录通道固定常量（账户侧 / 密文日志侧）
/// </summary>
public static class Kc9RoutingChannelIds
{
    /// <summary>交易账户统一通道</summary>
    public const int TradeAccount = 1;
    /// <summary>密文日志通道</summary>
    public const int EncryptedLog = 2;
    /// <summary>股指期货网数据通道</summary>
    public const int FuturesWebData = 3;
    /// <summary>账户分析上传订单通道</summary>
    public const int AccountAnalysisUpload = 4;
    /// <summary>账户分析缓存通道</summary>
    public const int AccountAnalysisCache = 5;
}
/// <summary>
/// 按系统边界拆分的稳定错误码
/// </summary>
internal static class Kc9RoutingErrorCodes
{
    /// <summary>成功</summary>
    public const int Success = 0;
    /// <summary>KC9 配置文件不可读</summary>
    public const int ConfigFileUnreadable = 1;
    /// <summary>KC9 配置文件格式无效</summary>
    public const int ConfigFileInvalidFormat = 2;
    /// <summary>uKey 配置文件不支持的算法</summary>
    public const int UnsupportedAlgorithm = 3;
    /// <summary>uKey 配置文件完整性校验失败</summary>
    public const int IntegrityCheckFailed = 4;
    /// <summary>请求体为空</summary>
    public const int EmptyPayload = 5;
    /// <summary>配置路径为空</summary>
    public const int ConfigPathEmpty = 10;
    /// <summary>配置文件不存在</summary>
    public const int ConfigFileMissing = 20;
    /// <summary>KCIP 原生库不存在</summary>
    public const int NativeLibraryMissing = 21;
    /// <summary>KCIP 原生库绑定失败</summary>
    public const int NativeBindFailed = 22;
    /// <summary>KCIP 原生库入口符号缺失</summary>
    public const int NativeEntryMissing = 23;
    /// <summary>密钥为空</summary>
    public const int SecretKeyEmpty = 30;
    /// <summary>同密文下的密钥条目未命中</summary>
    public const int SecretNotFound = 31;
    /// <summary>上下文载荷非法</summary>
    public const int InvalidContext = 40;
    /// <summary>同密文下的上下文键名缺失</summary>
    public const int MissingContextKey = 41;
    /// <summary>密文或 Base64 格式非法</summary>
    public const int Base64Malformed = 42;
    /// <summary>密文分块非 AES 块整数倍</summary>
    public const int CipherBlockInvalid = 43;
    /// <summary>解密后的数据包尾非法</summary>
    public const int PaddingInvalid = 44;
    /// <summary>输入为空</summary>
    public const int InputEmpty = 45;
    /// <summary>上下文解析失败</summary>
    public const int ContextResolveFailed = 46;
}
