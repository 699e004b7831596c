namespace Jalsavan.DomainResolver;

/// <summary>
/// 获取配置的结果码
/// </summary>
public enum AcquireHostConfigurationResult
{
	/// <summary>
	/// 获取失败（网络不通、服务器错误、解析异常等）
	/// </summary>
	Error = 0,
	/// <summary>
	/// 获取成功但服务器无数据（空配置）
	/// </summary>
	NoContent = 1,
	/// <summary>
	/// 获取成功且数据无变化（与本地一致）
	/// </summary>
	NothingChanged = 2,
	/// <summary>
	/// 获取成功且数据已更新
	/// </summary>
	Updated = 3
}
