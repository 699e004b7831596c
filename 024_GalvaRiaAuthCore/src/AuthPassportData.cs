/*
 * Result of loading an authentication-center reply: code, message, raw passport text, signature,
 * parsed fields and the root XML element. A negative code marks failure, and every member defaults
 * to an empty value rather than null.
 */
using System.Xml.Linq;

namespace GalvaRia.AuthCore;

/// <summary>
/// 认证中心返回的通行证数据。
/// </summary>
public sealed class AuthPassportData
{
    public int ErrorCode { get; init; }

    public string ErrorMessage { get; init; } = string.Empty;

    public string PassportValueString { get; init; } = string.Empty;

    public string Signature { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string> PassportFields { get; init; } =
        new Dictionary<string, string>();

    public XElement ImportedElement { get; init; } = new XElement("AuthPassportV1");

    /// <summary>
    /// 接口失败或内部异常后的标记。
    /// </summary>
    public bool IsBad => ErrorCode < 0;
}
