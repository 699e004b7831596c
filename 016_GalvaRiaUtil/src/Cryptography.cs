/*
 * Wraps .NET symmetric, hash, HMAC and RSA primitives behind static helpers. The AES and DES
 * methods all run CBC with PKCS7 padding through one configure step that checks key and IV
 * lengths, followed by a single TransformFinalBlock call. The string overloads turn key and IV
 * into UTF-8 bytes, validate them, and carry ciphertext as Base64. DecryptWpfIndicatorSource
 * stands apart: it derives a DES key from an MD5 of the user id and uses zero padding.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace GalvaRia.Util
{
    public class Cryptography
    {
        /// <summary>
        /// Allowed AES key lengths in bytes, which select AES-128, AES-192 or AES-256.
        /// </summary>
        private static readonly int[] AesKeySizesInBytes = [16, 24, 32];
        private const string WpfIndicatorDesIv = "!#jqka#!";
        private const int AesIvSizeInBytes = 16;
        private const int DesKeySizeInBytes = 8;
        private const int DesIvSizeInBytes = 8;

        public static byte[] EncryptAesCbc(byte[] plainBytes, byte[] keyBytes, byte[] ivBytes)
        {
            using Aes algorithm = Aes.Create();
            ConfigureSymmetricAlgorithm(algorithm, keyBytes, ivBytes, AesKeySizesInBytes, AesIvSizeInBytes);
            return EncryptSymmetric(plainBytes, algorithm);
        }

        public static byte[] DecryptAesCbc(byte[] cipherBytes, byte[] keyBytes, byte[] ivBytes)
        {
            using Aes algorithm = Aes.Create();
            ConfigureSymmetricAlgorithm(algorithm, keyBytes, ivBytes, AesKeySizesInBytes, AesIvSizeInBytes);
            return DecryptSymmetric(cipherBytes, algorithm);
        }

        /// <summary>
        /// The key must be 16, 24 or 32 bytes after UTF-8 encoding, and non-ASCII characters take
        /// several bytes each; sixteen Chinese characters encode to 48 bytes and are rejected.
        /// </summary>
        public static string EncryptAesCbcToBase64(string plainText, string key, string iv)
        {
            ArgumentNullException.ThrowIfNull(plainText);
            // Key and IV are checked in GetUtf8Bytes before EncryptAesCbc checks them again, so a
            // wrong length is reported under the name key or iv rather than keyBytes or ivBytes.
            return Convert.ToBase64String(EncryptAesCbc(
                Encoding.UTF8.GetBytes(plainText),
                GetUtf8Bytes(key, AesKeySizesInBytes, nameof(key)),
                GetUtf8Bytes(iv, [AesIvSizeInBytes], nameof(iv))));
        }

        /// <summary>
        /// Decryption throws CryptographicException when the key, IV or padding does not match, and
        /// FormatException when the input is not valid Base64.
        /// </summary>
        public static string DecryptAesCbcFromBase64(string cipherTextBase64, string key, string iv)
        {
            ArgumentNullException.ThrowIfNull(cipherTextBase64);
            byte[] plainBytes = DecryptAesCbc(
                Convert.FromBase64String(cipherTextBase64),
                GetUtf8Bytes(key, AesKeySizesInBytes, nameof(key)),
                GetUtf8Bytes(iv, [AesIvSizeInBytes], nameof(iv)));
            return Encoding.UTF8.GetString(plainBytes);
        }

        /// <summary>
        /// DES accepts only an 8-byte key and an 8-byte IV.
        /// </summary>
        public static byte[] EncryptDesCbc(byte[] plainBytes, byte[] keyBytes, byte[] ivBytes)
        {
            using DES algorithm = DES.Create();
            ConfigureSymmetricAlgorithm(algorithm, keyBytes, ivBytes, [DesKeySizeInBytes], DesIvSizeInBytes);
            return EncryptSymmetric(plainBytes, algorithm);
        }

        public static byte[] DecryptDesCbc(byte[] cipherBytes, byte[] keyBytes, byte[] ivBytes)
        {
            using DES algorithm = DES.Create();
            ConfigureSymmetricAlgorithm(algorithm, keyBytes, ivBytes, [DesKeySizeInBytes], DesIvSizeInBytes);
            return DecryptSymmetric(cipherBytes, algorithm);
        }

        public static string EncryptDesCbcToBase64(string plainText, string key, string iv)
        {
            ArgumentNullException.ThrowIfNull(plainText);
            return Convert.ToBase64String(EncryptDesCbc(
                Encoding.UTF8.GetBytes(plainText),
                GetUtf8Bytes(key, [DesKeySizeInBytes], nameof(key)),
                GetUtf8Bytes(iv, [DesIvSizeInBytes], nameof(iv))));
        }

        public static string DecryptDesCbcFromBase64(string cipherTextBase64, string key, string iv)
        {
            ArgumentNullException.ThrowIfNull(cipherTextBase64);
            byte[] plainBytes = DecryptDesCbc(
                Convert.FromBase64String(cipherTextBase64),
                GetUtf8Bytes(key, [DesKeySizeInBytes], nameof(key)),
                GetUtf8Bytes(iv, [DesIvSizeInBytes], nameof(iv)));
            return Encoding.UTF8.GetString(plainBytes);
        }

        /// <summary>
        /// An empty or null userId returns base64Data unchanged, without decoding it.
        /// </summary>
        public static string DecryptWpfIndicatorSource(string userId, string base64Data)
        {
            ArgumentNullException.ThrowIfNull(base64Data);

            if (string.IsNullOrEmpty(userId))
            {
                return base64Data;
            }

            try
            {
                // The MD5 hex of userId is 32 uppercase characters. Substring(8, 16) keeps
                // characters 8 to 23, and the key below takes the first eight of those, characters
                // 8 to 15, as ASCII bytes, giving the 8-byte DES key.
                string md5Value = Md5Helper.GetMD5String(userId).Substring(8, AesIvSizeInBytes);
                byte[] keyBytes = Encoding.ASCII.GetBytes(md5Value[..DesKeySizeInBytes]);
                byte[] ivBytes = Encoding.UTF8.GetBytes(WpfIndicatorDesIv);
                byte[] cipherBytes = Convert.FromBase64String(base64Data);

                using DES algorithm = DES.Create();
                algorithm.Key = keyBytes;
                algorithm.IV = ivBytes;
                algorithm.Mode = CipherMode.CBC;
                // Zero padding carries no length marker, so trailing zero bytes are stripped after
                // decryption below; a plaintext that itself ended in zero bytes loses them.
                algorithm.Padding = PaddingMode.Zeros;

                using ICryptoTransform decryptor = algorithm.CreateDecryptor();
                byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                int trimmedLength = plainBytes.Length;
                while (trimmedLength > 0 && plainBytes[trimmedLength - 1] == 0)
                {
                    trimmedLength--;
                }

                return Encoding.UTF8.GetString(plainBytes, 0, trimmedLength);
            }
            catch (Exception exception) when (
                exception is FormatException
                || exception is CryptographicException
                || exception is ArgumentException)
            {
                // Only format, crypto and argument failures reach here. They are rewrapped with
                // the original as the inner exception, while other exception types pass through
                // unchanged.
                throw new InvalidOperationException("WPF 指标云端源码解密失败。", exception);
            }
        }

        /// <summary>
        /// A null input hashes like an empty string, and the result is 64 lowercase hex characters.
        /// </summary>
        public static string SHA256Encrypt(string input)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(input ?? string.Empty);
            byte[] hashBytes = SHA256.HashData(inputBytes);
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        /// <summary>
        /// 使用 HMAC-SHA256 计算消息摘要。
        /// </summary>
        public static string HmacSHA256(string message, string secret)
        {
            // A null secret or message is treated as empty, and the 32-byte digest comes back as
            // 64 lowercase hex characters.
            byte[] keyBytes = Encoding.UTF8.GetBytes(secret ?? string.Empty);
            byte[] msgBytes = Encoding.UTF8.GetBytes(message ?? string.Empty);
            using HMACSHA256 hmac = new HMACSHA256(keyBytes);
            byte[] hashBytes = hmac.ComputeHash(msgBytes);
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        /// <summary>
        /// Decryption needs the private parameters in rsa_parameters. True selects OAEP with SHA-1
        /// and false selects PKCS#1 v1.5, and the choice must match the one used to encrypt.
        /// </summary>
        public static byte[] Decrypt(byte[] encrypted_data, RSAParameters rsa_parameters, bool is_do_oaep_padding)
        {
            using RSA rsa = RSA.Create();
            rsa.ImportParameters(rsa_parameters);
            RSAEncryptionPadding padding = is_do_oaep_padding ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.Pkcs1;
            return rsa.Decrypt(encrypted_data, padding);
        }

        /// <summary>
        /// Only the public modulus and exponent are needed to encrypt. The input must be shorter
        /// than the key size minus the padding overhead, or RSA.Encrypt throws.
        /// </summary>
        public static byte[] Encrypt(byte[] original_data, RSAParameters rsa_parameters, bool is_do_oaep_padding)
        {
            using RSA rsa = RSA.Create();
            rsa.ImportParameters(rsa_parameters);
            RSAEncryptionPadding padding = is_do_oaep_padding ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.Pkcs1;
            return rsa.Encrypt(original_data, padding);
        }

        /// <summary>
        /// Mode and padding are set here for every AES and DES call, so all of them use CBC with
        /// PKCS7 regardless of the algorithm's defaults.
        /// </summary>
        private static void ConfigureSymmetricAlgorithm(
            SymmetricAlgorithm algorithm,
            byte[] keyBytes,
            byte[] ivBytes,
            int[] validKeySizesInBytes,
            int ivSizeInBytes)
        {
            algorithm.Mode = CipherMode.CBC;
            algorithm.Padding = PaddingMode.PKCS7;
            algorithm.Key = ValidateBytes(keyBytes, validKeySizesInBytes, nameof(keyBytes));
            algorithm.IV = ValidateBytes(ivBytes, [ivSizeInBytes], nameof(ivBytes));
        }

        private static byte[] EncryptSymmetric(byte[] plainBytes, SymmetricAlgorithm algorithm)
        {
            ArgumentNullException.ThrowIfNull(plainBytes);
            using ICryptoTransform transform = algorithm.CreateEncryptor();
            return transform.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        }

        private static byte[] DecryptSymmetric(byte[] cipherBytes, SymmetricAlgorithm algorithm)
        {
            ArgumentNullException.ThrowIfNull(cipherBytes);
            using ICryptoTransform transform = algorithm.CreateDecryptor();
            return transform.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        }

        private static byte[] GetUtf8Bytes(string value, int[] validSizesInBytes, string paramName)
        {
            ArgumentNullException.ThrowIfNull(value);
            return ValidateBytes(Encoding.UTF8.GetBytes(value), validSizesInBytes, paramName);
        }

        /// <summary>
        /// Returns the same array, not a copy, when its length is one of the allowed sizes.
        /// Otherwise it throws an ArgumentException that names paramName and lists the sizes, for
        /// example "16/24/32".
        /// </summary>
        private static byte[] ValidateBytes(byte[] bytes, int[] validSizesInBytes, string paramName)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            if (Array.IndexOf(validSizesInBytes, bytes.Length) >= 0)
            {
                return bytes;
            }

            throw new ArgumentException(
                $"参数的字节长度必须是以下值之一：{string.Join('/', validSizesInBytes)}。",
                paramName);
        }
    }
}
