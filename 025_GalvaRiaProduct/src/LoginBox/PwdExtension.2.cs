/*
 * Converts a typed password into a lowercase MD5 string. Input that already begins with 32 or more
 * hex digits is treated as a hash and returned unchanged.
 */
using System.Text.RegularExpressions;

using GalvaRia.Util;

namespace GalvaRia.Product.LoginBox;
public static class PwdExtension
{
    /// <summary>
    /// The pattern is anchored only at the start. For example, 32 hex digits followed by "x" still
    /// matches and is not hashed.
    /// </summary>
    private const string Md5RegexPattern = "^[0-9a-fA-F]{32,}";
    public static string ConvertInPutPasswordToMd5Encry(this string inPutPwd)
    {
        if (string.IsNullOrEmpty(inPutPwd)) {
            return string.Empty;
        }
        string result;
        if (IsUserPwd(inPutPwd))
        {
            try
            {
                result = Md5Helper.GetMD5String(inPutPwd).ToLower();
            }
            catch (System.Exception)
            {
                result = inPutPwd;
            }
        }
        else
        {
            return inPutPwd;
        }
        return result;
    }

    public static bool IsUserPwd(this string password)
    {
        if (Regex.IsMatch(password, Md5RegexPattern))
        {
            return false;
        }
        return true;
    }
}
