/*
 * Turns authentication-center XML replies into AuthPassportData and repacks a signed passport into
 * base64 Passport64 text. The loader parses the XML, reads the ret code and message, and splits
 * the item's passport attribute into fields. MakePassport64Value takes that passport and its hex
 * signature, cuts off the sign tail and prefixes a five-byte header. Loading never throws;
 * failures come back with a negative code.
 */
using System.Buffers.Binary;
using System.Xml.Linq;
using AuthInternal;
using GalvaRia.AuthCore.Helpers;

namespace GalvaRia.AuthCore;

/// <summary>
/// 认证返回中的 passport 项解析与编排。
/// </summary>
public static class AuthPassportCodec
{
    /// <summary>
    /// Marker from which StripSignTail cuts the passport; the marker and everything after it are
    /// removed.
    /// </summary>
    private const string Signtail = "|signlength";
    private const string BadPassportMessage = "认证中心返回格式错误";
    private const int Version = 5;
    private const byte AuthType = 6;

    /// <summary>
    /// 解析认证中心返回的通行证，失败时返回非通过态 AuthPassportData。
    /// </summary>
    public static AuthPassportData LoadFromAuthCenterResponse(string authCenterResponse)
    {
        // Catches any exception, including malformed XML from XElement.Parse, and turns it into a
        // -100 result instead of throwing.
        try
        {
            if (string.IsNullOrWhiteSpace(authCenterResponse))
            {
                return BadPassport(BadPassportMessage);
            }

            return ParseAuthCenterElement(XElement.Parse(authCenterResponse));
        }
        catch
        {
            return BadPassport("认证失败,获取通行证错误!");
        }
    }

    internal static AuthPassportData ParseAuthCenterElement(XElement? root)
    {
        if (root is null)
        {
            return BadPassport(BadPassportMessage);
        }

        var ret = root.Element("ret");
        if (ret is null)
        {
            return BadPassport(BadPassportMessage, root);
        }

        var retMessage = ret.Attribute("msg")?.Value ?? string.Empty;
        var retCode = 0;
        // A missing or non-numeric code leaves retCode at 0, so the reply is treated as success
        // and parsing goes on to the item.
        if (int.TryParse(ret.Attribute("code")?.Value, out var parsedCode))
        {
            retCode = parsedCode;
            // Negative codes return at once with only the code, message and root; passport,
            // signature and fields stay empty.
            if (retCode < 0)
            {
                return new AuthPassportData
                {
                    ErrorCode = retCode,
                    ErrorMessage = retMessage,
                    ImportedElement = root
                };
            }
        }

        var item = root.Element("item");
        if (item is null)
        {
            return BadPassport(BadPassportMessage, root);
        }

        var passport = item.Attribute("passport")?.Value ?? string.Empty;
        var signature = item.Attribute("signature")?.Value ?? string.Empty;
        var fields = ParsePassportFields(passport);

        return new AuthPassportData
        {
            ErrorCode = retCode,
            ErrorMessage = retMessage,
            PassportValueString = passport,
            Signature = signature,
            PassportFields = fields,
            ImportedElement = root
        };
    }

    /// <summary>
    /// 把 passport 文本按 '|' 拆成键值对（键不区分大小写）。
    /// </summary>
    public static Dictionary<string, string> ParsePassportFields(string passport)
    {
        // Keys are case-insensitive and a later duplicate overwrites an earlier one, so
        // "Uid=1|uid=2" yields a single entry uid=2.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(passport))
        {
            return fields;
        }

        foreach (var segment in passport.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var entry = segment.Trim();
            if (entry.Length == 0)
            {
                continue;
            }

            // Only the first '=' splits, so "k=a=b" gives value "a=b"; a segment with no '=' such
            // as "flag" becomes a key with an empty value, and "=v" has an empty key and is
            // dropped.
            var separatorIndex = entry.IndexOf('=');
            string key;
            string value;
            if (separatorIndex < 0)
            {
                key = entry;
                value = string.Empty;
            }
            else
            {
                key = entry.Substring(0, separatorIndex).Trim();
                value = separatorIndex == entry.Length - 1 ? string.Empty : entry.Substring(separatorIndex + 1);
            }

            if (key.Length > 0)
            {
                fields[key] = value;
            }
        }

        return fields;
    }

    /// <summary>
    /// 把已签名的 PassportValueString 导出为 'Passport64' 字段内容。
    /// </summary>
    public static string MakePassport64Value(string passport, string signature)
    {
        // Example: "a=1|b=2|signlength=128" becomes "a=1" CRLF "b=2" CRLF, with each field on its
        // own CRLF-ended line.
        string cleanedPassport = StripSignTail(passport).Replace("|", "\r\n", StringComparison.Ordinal) + "\r\n";
        byte[] passportBytes = CryptoUtils.GbkEncoding.GetBytes(cleanedPassport);
        byte[] signatureBytes = AuthCoreHelpers.HexToBytes(CryptoUtils.GbkEncoding.GetBytes(signature ?? string.Empty));

        // The first header value counts the 5 header bytes, the signature, the passport and the
        // single trailing zero byte. A 10-byte passport and 2-byte signature give 5+10+2+1 = 18,
        // and the parts follow in the order header, signature, passport, 0.
        byte[] header = BuildPassport64Header(5 + passportBytes.Length + signatureBytes.Length + 1, signatureBytes.Length);
        return Convert.ToBase64String(AuthCoreHelpers.ConcatBytes(
            header,
            signatureBytes,
            passportBytes,
            [0]));
    }

    /// <summary>
    /// 把 token 二进制报文按 GBK 解码为文本。
    /// </summary>
    /// <param name="authTokenPack">token 二进制报文。</param>
    /// <returns>解码后的文本，空输入返回空串。</returns>
    public static string DecodeAuthTokenText(byte[]? authTokenPack)
    {
        if (authTokenPack is null || authTokenPack.Length == 0)
        {
            return string.Empty;
        }

        return CryptoUtils.GbkEncoding.GetString(authTokenPack);
    }

    private static string StripSignTail(string passport)
    {
        if (string.IsNullOrEmpty(passport))
        {
            return string.Empty;
        }

        var index = passport.IndexOf(Signtail, StringComparison.Ordinal);
        return index < 0 ? passport : passport.Remove(index);
    }
    
    private static AuthPassportData BadPassport(string message, XElement? importedElement = null)
    {
        return new AuthPassportData
        {
            ErrorCode = -100,
            ErrorMessage = message,
            ImportedElement = importedElement ?? new XElement("AuthPassportV1")
        };
    }
    
    private static byte[] BuildPassport64Header(int messageLength, int signatureLength)
    {
        var header = new byte[5];
        // Both lengths are written as little-endian 16-bit values, and the checked casts throw
        // OverflowException above 32767. For lengths 18 and 2 the header is 12 00 06 02 00.
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(0, 2), checked((short)messageLength));
        header[2] = AuthType;
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(3, 2), checked((short)signatureLength));
        return header;
    }
}
