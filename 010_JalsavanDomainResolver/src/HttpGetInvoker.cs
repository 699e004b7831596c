namespace Jalsavan.DomainResolver;

/// <summary>
/// HTTP 请求委托，用于外部注入 HTTP 调用逻辑
/// </summary>
/// <param name="url">请求 URL</param>
/// <param name="urlLength">URL 长度</param>
/// <param name="response">响应数据缓冲区指针</param>
/// <param name="responseLength">响应缓冲区大小</param>
/// <returns>请求是否成功</returns>
public delegate bool HttpGetInvoker(IntPtr url, int urlLength, IntPtr response, int responseLength);
