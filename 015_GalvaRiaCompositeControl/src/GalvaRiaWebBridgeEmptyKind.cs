namespace GalvaRia.CompositeControl;

/// <summary>
/// 表示 Web Bridge 响应中的空值语义。
/// Web Sandbox 的 WebView2 bridge 会把页面传入的 null、空字符串、空数组和空对象当成空参数处理，
/// 直接返回这类值会让页面收到 undefined；为了让页面收到明确的 null 或空集合，
/// bridge 在真正跨进程返回前使用该信封包装空值，由接收端恢复为原始空语义。
/// 该种类仅用于兼容浏览器侧当前不完整的空值保留能力，正常的业务错误语义必须继续走结构化异常。
/// </summary>
public enum GalvaRiaWebBridgeEmptyKind
{
    /// <summary>
    /// None is 0, so a default-initialised envelope carries no empty marker.
    /// </summary>
    None = 0,
    Null = 1,
    EmptyString = 2,
    EmptyArray = 3,
    EmptyObject = 4
}
