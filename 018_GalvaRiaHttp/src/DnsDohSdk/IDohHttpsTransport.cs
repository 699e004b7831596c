using System;

namespace DnsDohSdk;

/// <summary>
/// Single-shot DoH POST; connection management is per implementation (not guaranteed pooled).
/// </summary>
public interface IDohHttpsTransport : IDisposable
{
	/// <summary>
	/// POST <paramref name="request"/> and return DoH response bytes.
	/// </summary>
	DohHttpsResponse Post(DohHttpsRequest request);

	/// <summary>
	/// Notify transport that local network state changed (Wi-Fi, proxy, VPN, adapter).
	/// Implementations may drop pooled connections or clear system-resolution cache.
	/// </summary>
	void NetworkChanged();
}
