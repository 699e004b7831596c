using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRia.ServiceBase.Gms;

/// <summary>
/// 提供 GMS native interop 统一的 GB2312/UTF8 转换辅助方法。
/// </summary>
internal static class GmsInteropEncoding
{
    /// <summary>
    /// 延迟加载 GB2312 编码器，首次使用时才注册编码提供程序。
    /// </summary>
    private static readonly Lazy<Encoding> GbkEncoding = new(() =>
    {
        // Code page encodings such as gb2312 are not available in .NET without this provider;
        // registering it inside Lazy means it happens once, on the first use.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding("gb2312");
    });

    /// <summary>
    /// 按 SDK 要求把托管字符串编码为 GB2312 字节，保证日志目录、服务地址和请求体格式兼容。
    /// </summary>
    public static byte[] GetGb2312Bytes(string? value)
    {
        // Null becomes an empty array, so callers then allocate a zero-length buffer and pass a
        // length of 0.
        return GbkEncoding.Value.GetBytes(value ?? string.Empty);
    }

    /// <summary>
    /// 从 native UTF-8 缓冲区回读文本内容。
    /// </summary>
    public static string ReadUtf8String(nint buffer, int length)
    {
        // A zero pointer or a non-positive length gives an empty string rather than an exception
        // from Marshal.Copy.
        if (buffer == nint.Zero || length <= 0)
        {
            return string.Empty;
        }

        var bytes = new byte[length];
        Marshal.Copy(buffer, bytes, 0, length);
        return Encoding.UTF8.GetString(bytes);
    }
}
