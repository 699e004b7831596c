/*
 * Packages the security picked in a search popup with the name and code text shown for it, as one
 * immutable result.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection
{
    /// <summary>
    /// 搜索弹框向输入框宿主返回的合约选择结果。
    /// </summary>
    public sealed class SecuritySearchSelection
    {
        public SecuritySearchSelection(Security security, string displayName, string codeText)
        {
            Security = security;
            // Null text becomes an empty string, so DisplayName and CodeText are never null.
            // Security is stored without any check.
            DisplayName = displayName ?? string.Empty;
            CodeText = codeText ?? string.Empty;
        }

        /// <summary>
        /// 合约定义。
        /// </summary>
        public Security Security { get; }

        /// <summary>
        /// 搜索结果中展示的合约名称。
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// 搜索结果中展示的合约代码。
        /// </summary>
        public string CodeText { get; }
    }
}
