/*
 * Turns a typed password into MD5 hex. Empty or null input gives an empty string. Input that
 * already starts with 32 or more hex characters is returned unchanged, and anything else is hashed
 * and lowercased. IsUserPwd makes the choice between passing through and hashing.
 */
using System;
using System.Text.RegularExpressions;
using GalvaRia.Util;

namespace GalvaRia.Product.LoginBox;

/// <summary>
///     登录密码扩展方法
///     <para>负责将界面输入密码按业务规则转换成后续认证流程所需的内部格式。</para>
/// </summary>
public static partial class PwdExtension
{
    /// <summary>
    ///     识别输入值是否已经是 MD5 密码。
    /// </summary>
    [GeneratedRegex("^[0-9a-fA-F]{32,}")]
    private static partial System.Text.RegularExpressions.Regex Md5Regex();

    /// <summary>
    ///     根据输入内容自动转换为 MD5 密码
    ///     <para>如果输入内容为空，则返回空字符串。</para>
    ///     <para>如果输入内容为MD5密码，则直接返回。</para>
    ///     <para>否则，将输入内容转换为MD5密码。</para>
    /// </summary>
    /// <param name="inPutPwd">输入的密码字符串</param>
    /// <returns>根据输入内容自动转换的MD5密码</returns>
    public static string ConvertInPutPasswordToMd5Encry(this string inPutPwd)
    {
        if (string.IsNullOrEmpty(inPutPwd)) return string.Empty;

        string md5Pwd;
        if (inPutPwd.IsUserPwd())
            try
            {
                // Only hashed output is lowercased; passed-through hex keeps its original case.
                md5Pwd = Md5Helper.GetMD5String(inPutPwd).ToLower();
            }
            catch (Exception)
            {
                // If hashing throws, the raw input is returned as it was typed.
                md5Pwd = inPutPwd;
            }
        else
            md5Pwd = inPutPwd;

        return md5Pwd;
    }

    /// <summary>
    ///     判断密码是否可转换，如果是则判断为可转换，否则判断为不可转换
    /// </summary>
    /// <param name="password">待判断密码</param>
    public static bool IsUserPwd(this string password)
    {
        // The pattern is anchored only at the start. For example, a 40-character hex string, or 32
        // hex characters followed by other text, counts as already hashed and is not converted.
        if (Md5Regex().IsMatch(password))
            return false;
        return true;
    }
}
