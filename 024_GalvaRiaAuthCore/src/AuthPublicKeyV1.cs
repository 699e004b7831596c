/*
 * Reads the RSA public-key reply from the authentication center and converts its hex modulus and
 * exponent into RSAParameters. FromXml is the only way to create an instance because the
 * constructor is private. It records the ret code and message, then the item's version, key,
 * modulus and exponent, and downgrades the result to -100 if any key field is blank.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using GalvaRia.AuthCore.Helpers;

namespace GalvaRia.AuthCore;

public class AuthPublicKeyV1
{
    public bool IsBad => ErrorCode < 0;

    public int ErrorCode { get; private set; }

    public string ErrorMessage { get; private set; } = string.Empty;

    public string RsaVersion { get; private set; } = string.Empty;

    internal string PublicKey { get; private set; } = string.Empty;

    internal string Modulus { get; private set; } = string.Empty;

    internal string PublicExponent { get; private set; } = string.Empty;

    internal XElement ImportedElement { get; set; } = new XElement("AuthPublicKeyV1");

    private AuthPublicKeyV1()
    {
    }

    internal RSAParameters ToRsaParameters()
    {
        return new RSAParameters
        {
            Modulus = HexToBytes(Modulus),
            Exponent = HexToBytes(PublicExponent)
        };
    }

    /// <summary>
    /// Hex digits are read two at a time, most significant first, matching the big-endian order
    /// RSAParameters expects. An odd length gets a leading 0, so "10001" becomes "010001" and
    /// yields 01 00 01.
    /// </summary>
    internal static byte[] HexToBytes(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return [];
        }

        var normalized = hex;

        if (normalized.Length % 2 != 0)
        {
            normalized = "0" + normalized;
        }

        // Any non-hex pair makes the whole conversion return an empty array instead of throwing.
        try
        {
            var bytes = new byte[normalized.Length / 2];

            for (var i = 0; i < normalized.Length / 2; i++)
            {
                bytes[i] = Convert.ToByte(normalized.Substring(i * 2, 2), 16);
            }

            return bytes;
        }
        catch
        {
            return [];
        }
    }

    internal static AuthPublicKeyV1 FromXml(string response)
    {
        var publicKey = new AuthPublicKeyV1();

        try
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                publicKey.ErrorCode = -100;
                publicKey.ErrorMessage = "认证失败,获取PublicKey错误!";
                return publicKey;
            }

            // The parsed root is stored before the checks, so replies missing ret or item keep
            // their XML in ImportedElement.
            var root = publicKey.ImportedElement = XElement.Parse(response);

            var retElement = AuthCoreHelpers.GetChildElement(root, "ret");

            var itemElement = AuthCoreHelpers.GetChildElement(root, "item");

            if (retElement is null || itemElement is null)
            {
                publicKey.ErrorCode = -100;
                publicKey.ErrorMessage = "认证中心返回格式错误";
                return publicKey;
            }

            publicKey.ErrorMessage = AuthCoreHelpers.GetAttributeValue(retElement, "msg", "");

            if (AuthCoreHelpers.TryGetAttributeInt(retElement, "code", out var retCode))
            {
                publicKey.ErrorCode = retCode;
            }
            else
            {
                // A missing or non-numeric code counts as failure here, unlike the passport
                // loader, but the message read above is kept.
                publicKey.ErrorCode = -100;
            }

            publicKey.RsaVersion = AuthCoreHelpers.GetAttributeValue(itemElement, "rsa_version", "");
            publicKey.PublicKey = AuthCoreHelpers.GetAttributeValue(itemElement, "pubkey", "");
            publicKey.Modulus = AuthCoreHelpers.GetAttributeValue(itemElement, "modulus", "");
            publicKey.PublicExponent = AuthCoreHelpers.GetAttributeValue(itemElement, "publicExponent", "");

            // This check runs after the code is read, so even a code-0 reply becomes -100 when
            // pubkey, modulus or publicExponent is blank.
            if (string.IsNullOrWhiteSpace(publicKey.PublicKey)
                || string.IsNullOrWhiteSpace(publicKey.Modulus)
                || string.IsNullOrWhiteSpace(publicKey.PublicExponent))
            {
                publicKey.ErrorCode = -100;
                publicKey.ErrorMessage = "认证中心返回的公钥字段不完整";
            }

            return publicKey;
        }
        catch
        {
            publicKey.ErrorCode = -100;
            publicKey.ErrorMessage = "认证失败,获取PublicKey错误!";
            // On an exception the partly parsed element is replaced by an empty one.
            publicKey.ImportedElement = new XElement("AuthPublicKeyV1");
            return publicKey;
        }
    }
}
