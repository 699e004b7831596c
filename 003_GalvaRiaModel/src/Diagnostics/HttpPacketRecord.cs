namespace GalvaRia.Model.Diagnostics;

/// <summary>
/// Value equality covers every property. Two snapshots with the same Sequence but a different
/// Revision, Status or byte count compare unequal. A record created without initializers reads as
/// an in-flight request: Status is "请求中", StatusCode is null, and IsFailure is false. SdkRoute and
/// Dns default to fixed display text rather than empty. StatusCode and IsFailure are set
/// independently, so a failed request may still carry a code, and a null code does not by itself
/// mean failure. ResponseBytes can be non-zero while BodyComplete is still false, which means
/// partial data.
/// </summary>
public sealed record HttpPacketRecord
{
	/// <summary>
	/// 数据包的唯一序列号（自增 ID）。
	/// </summary>
	public long Sequence { get; init; }

	/// <summary>
	/// 数据包的修订版本号（如状态变更后自增）。
	/// </summary>
	public long Revision { get; init; }

	/// <summary>
	/// 数据包发送的时间戳（带偏移量）。
	/// </summary>
	public DateTimeOffset SentAt { get; init; }

	/// <summary>
	/// HTTP 请求方法（如 GET, POST, PUT 等）。
	/// </summary>
	public string Method { get; init; } = "";

	/// <summary>
	/// 完整的请求 URL 路径。
	/// </summary>
	public string Url { get; init; } = "";

	/// <summary>
	/// 请求的目标域名/主机名。
	/// </summary>
	public string Host { get; init; } = "";

	/// <summary>
	/// 发起请求的源标识（如页面、模块或类名）。
	/// </summary>
	public string Source { get; init; } = "";

	/// <summary>
	/// 使用的 SDK 路由标识。
	/// </summary>
	public string SdkRoute { get; init; } = "不走sdk";

	/// <summary>
	/// DNS/DoH 解析信息摘要。
	/// </summary>
	public string Dns { get; init; } = "未采集";

	/// <summary>
	/// 数据包当前状态（如 "请求中"）。
	/// </summary>
	public string Status { get; init; } = "请求中";

	/// <summary>
	/// HTTP 响应状态码（如 200, 404, 500），未收到响应时为 null。
	/// </summary>
	public int? StatusCode { get; init; }

	/// <summary>
	/// 请求是否失败。
	/// </summary>
	public bool IsFailure { get; init; }

	/// <summary>
	/// 请求耗时（毫秒）。
	/// </summary>
	public long ElapsedMilliseconds { get; init; }

	/// <summary>
	/// 接收到的响应总字节数。
	/// </summary>
	public long ResponseBytes { get; init; }

	/// <summary>
	/// 响应体是否已完整接收。
	/// </summary>
	public bool BodyComplete { get; init; }
}
