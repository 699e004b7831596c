/*
 * Static helpers for Base64, lowercase MD5 hex digests, AES-128 ECB encryption with PKCS7 padding,
 * and RSA PKCS#1 v1.5 encryption from a hex modulus and exponent. RSA plaintext is encoded with
 * NativeText's legacy encoding. RSA failures are logged and reported through the return value
 * instead of being thrown.
 */
using System.Security.Cryptography;
using System.Text;
using DeviceInfo;

namespace DevicePlatform;

public static class DeviceCrypto
{
    public static string Base64Encode(byte[] data) => Convert.ToBase64String(data);

    public static byte[] Base64Decode(string value) => Convert.FromBase64String(value);

    public static string Md5Hex(string value) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    public static byte[] EncryptAes128EcbPkcs7(byte[] data, byte[] key)
    {
        // Any other key length throws before a cipher is created.
        if (key.Length != 16)
        {
            throw new ArgumentException("AES-128 requires a 16-byte key.", nameof(key));
        }

        using var aes = Aes.Create();
        aes.KeySize = 128;
        aes.BlockSize = 128;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = key;
        using var transform = aes.CreateEncryptor();
        // PKCS7 always adds padding, so 16 input bytes give 32 output bytes, and empty input gives
        // one 16-byte block.
        return transform.TransformFinalBlock(data, 0, data.Length);
    }

    public static bool TryRsaPkcs1EncryptToBase64(
        string content,
        string modulusHex,
        string exponentHex,
        out string encryptedBase64)
    {
        try
        {
            using var rsa = RSA.Create();
            var parameters = new RSAParameters
            {
                Modulus = HexStringToBytes(modulusHex),
                Exponent = HexStringToBytes(exponentHex),
            };
            rsa.ImportParameters(parameters);
            // Content longer than the key size minus 11 bytes makes Encrypt throw, which lands in
            // the catch below.
            var encrypted = rsa.Encrypt(NativeText.LegacyEncoding.GetBytes(content), RSAEncryptionPadding.Pkcs1);
            encryptedBase64 = Convert.ToBase64String(encrypted);
            return true;
        }
        catch
        {
            // Only the lengths of the hex strings are logged.
            DeviceFingerprintLog.WriteEntry("rsa_encrypt_internal_failed",
                $"modulusLen={modulusHex.Length};publicExponentLength={exponentHex.Length}");
            encryptedBase64 = string.Empty;
            return false;
        }
    }

    public static byte[] HexStringToBytes(string hex)
    {
        if (string.IsNullOrEmpty(hex))
        {
            return [];
        }

        // An odd-length string gets a leading zero, so "abc" becomes "0abc" and yields the bytes
        // 0x0A and 0xBC.
        var normalized = hex.Length % 2 == 0 ? hex : "0" + hex;
        var bytes = new byte[normalized.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            // Non-hex characters make Convert.ToByte throw a FormatException.
            bytes[i] = Convert.ToByte(normalized.Substring(i * 2, 2), 16);
        }

        return bytes;
    }
}
