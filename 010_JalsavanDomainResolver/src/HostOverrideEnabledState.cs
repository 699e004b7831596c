namespace Jalsavan.DomainResolver;

/// <summary>
/// 域名解析组件启用状态枚举
/// </summary>
public enum HostOverrideEnabledState
{
	/// <summary>
	/// 禁用状态，不进行域名解析替换
	/// </summary>
	Disabled = 0,
	/// <summary>
	/// 手动启用状态，允许进行域名解析替换
	/// </summary>
	EnabledManual = 1,
}
