/*
 * Computes MD5 digests of strings or files and returns them as 32 uppercase hex characters.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace GalvaRia.Util
{
    public static class Md5Helper
    {
        private static Encoding TextEncoding { get; } = Encoding.ASCII;
        /// <summary>
        /// ASCII encoding turns non-ASCII characters into '?' before hashing, and null hashes as an
        /// empty string.
        /// </summary>
        public static string GetMD5String(string source) => Convert.ToHexString(MD5.HashData(TextEncoding.GetBytes(source ?? string.Empty)));
        public static string GetMD5HashFromFile(string fileName)
        {
            ArgumentNullException.ThrowIfNull(fileName);
            using FileStream file = File.OpenRead(fileName);
            using MD5 md5 = MD5.Create();
            return Convert.ToHexString(md5.ComputeHash(file));
        }
    }
}
