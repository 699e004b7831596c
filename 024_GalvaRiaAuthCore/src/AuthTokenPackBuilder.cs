/*
 * Assembles the unencrypted login token packet as GBK bytes. It starts with a fixed area holding
 * the app label and a length-prefixed language name, followed by a two-byte length and then the
 * text lines built from the options. The static area is "A", then 9 and 0, then the 9 bytes of
 * "zh_CN.GBK".
 */
using AuthInternal;

namespace GalvaRia.AuthCore;

/// <summary>
/// 构建未加密的 token 二进制报文。
/// </summary>
public static class AuthTokenPackBuilder
{
    private const string AppLabel = "A";
    private const string Language = "zh_CN.GBK";

    public static byte[] Build(AuthTokenPackOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var appLabelBytes = CryptoUtils.GbkEncoding.GetBytes(AppLabel);
        var languageBytes = CryptoUtils.GbkEncoding.GetBytes(Language);
        // The language prefix is its byte length followed by a 0 byte, so the language name must
        // fit in one byte of length.
        var languagePrefix = new[]
        {
            (byte)languageBytes.Length,
            (byte)0
        };

        var staticArea = Helpers.AuthCoreHelpers.ConcatBytes(
            appLabelBytes,
            languagePrefix,
            languageBytes);

        // Mac64 本体是文本字段，再整体 Base64 一次。
        var mac64 = Convert.ToBase64String(CryptoUtils.GbkEncoding.GetBytes(options.MacAddress ?? string.Empty));
        // C-Version joins the product value and app version with no separator.
        var dynamicText = Helpers.AuthCoreHelpers.BuildLines(new Dictionary<string, string>
        {
            ["Ask"] = "login",
            ["C-Version"] = (options.ProductValue ?? string.Empty) + (options.AppVersion ?? string.Empty),
            ["UserName"] = options.UserId ?? string.Empty,
            ["C-Language"] = Language,
            ["Qsid"] = options.Qsid ?? string.Empty,
            ["Passport64"] = options.Passport64 ?? string.Empty,
            ["VerifyType"] = "1",
            ["Mac64"] = mac64
        }, "\n");

        // 动态部分末尾不能带换行。
        dynamicText = dynamicText.Remove(dynamicText.Length - 1);
        var dynamicBytes = CryptoUtils.GbkEncoding.GetBytes(dynamicText);

        // 长度按 [低字节, 高字节] 写入。
        var length = (ushort)dynamicBytes.Length;
        // Example: 300 dynamic bytes give 0x012C, written low byte first as 2C 01.
        var lengthHigh = (byte)(length >> 8);
        var lengthLow = (byte)(length & 0xff);
        var lengthPrefix = new[] { lengthLow, lengthHigh };

        return Helpers.AuthCoreHelpers.ConcatBytes(staticArea, lengthPrefix, dynamicBytes);
    }
}
