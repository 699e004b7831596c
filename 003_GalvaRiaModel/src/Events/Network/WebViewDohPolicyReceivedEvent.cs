namespace GalvaRia.Model.Events.Network;

/// <summary>
/// WebView2 DoH 策略接收事件。
/// </summary>
public sealed class WebViewDohPolicyReceivedEvent
{
	/// <summary>
	/// 命令幂等 Id。
	/// </summary>
	public string CommandId { get; init; } = string.Empty;

	/// <summary>
	/// 绑定 DoH 域名列表。
	/// </summary>
	public IReadOnlyList<string> Hosts { get; init; } = Array.Empty<string>();

	/// <summary>
	/// 策略生效时间。
	/// </summary>
	public DateTimeOffset StartTime { get; init; }

	/// <summary>
	/// 策略失效时间。
	/// </summary>
	public DateTimeOffset EndTime { get; init; }

	/// <summary>
	/// HDP 命中后的域名 SDK 作用域。
	/// </summary>
	public string HdpRouteScope { get; init; } = string.Empty;
}
