namespace DnsDohSdk;

/// <summary>
/// One sealed HTTPS POST that the native SDK hands to <see cref="IDohHttpsTransport.Post" />:
/// the TLS host, an optional address to dial instead of resolving it, the path and body, the only
/// CA to trust, and the time (ms) and size (bytes) budgets for the whole exchange.
/// </summary>
public sealed record DohHttpsRequest(string Host, string? ConnectIp, ushort Port, string Path, string ContentType,
	byte[] Body, byte[] CaPem, ulong TimeoutMs, bool RequireHttp2, int MaxResponseBytes);
