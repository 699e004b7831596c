using System.Net.Sockets;

namespace GalvaRia.QuoteCore.Protocols;

/// <summary>
/// Host services supplied explicitly to the quote protocol layer.
/// </summary>
public sealed class ProtocolHostServices
{
	/// <summary>
	/// Guards _isConfigured and the static slots written in TryConfigure, so a configure call never
	/// interleaves with another.
	/// </summary>
	private static readonly object SyncRoot = new();
	private static bool _isConfigured;

	/// <summary>
	/// Logger used by protocol clients. When omitted, the protocol layer keeps its internal no-op logger.
	/// </summary>
	public IProtocolLogger? Logger
	{
		get; init;
	}

	/// <summary>
	/// Authentication token factory used by server-specific protocol handshakes.
	/// </summary>
	public Func<byte[]>? GetAuthTokenPack
	{
		get; init;
	}

	/// <summary>
	/// Push-data callback used by the push dispatcher.
	/// </summary>
	public Action<DataResponse>? CachePushResponse
	{
		get; init;
	}

	/// <summary>
	/// TCP connector used by protocol clients.
	/// </summary>
	public Func<string, int, int, Task<TcpClient>>? TcpConnector
	{
		get; init;
	}

	/// <summary>
	/// Indicates whether the legacy static host slot has been configured explicitly.
	/// </summary>
	public static bool IsConfigured
	{
		get
		{
			lock(SyncRoot)
			{
				return _isConfigured;
			}
		}
	}

	/// <summary>
	/// Configure protocol runtime services.
	/// </summary>
	/// <param name="services">Service collection supplied by the host application.</param>
	/// <exception cref="InvalidOperationException">Thrown when services are already configured.</exception>
	public static void Configure(ProtocolHostServices services)
	{
		if(!TryConfigure(services))
		{
			// Configure is the strict form: a second call without replacement fails loudly instead
			// of silently keeping the first services.
			throw new InvalidOperationException("Protocol host services are already configured. Use TryConfigure(..., replaceExisting: true) when intentional replacement is required.");
		}
	}

	/// <summary>
	/// Configure protocol runtime services once unless explicit replacement is requested.
	/// </summary>
	/// <param name="services">Service collection supplied by the host application.</param>
	/// <param name="replaceExisting">Whether an existing service collection may be replaced.</param>
	/// <returns><see langword="true"/> when the services were applied; otherwise <see langword="false"/>.</returns>
	public static bool TryConfigure(ProtocolHostServices services, bool replaceExisting = false)
	{
		ArgumentNullException.ThrowIfNull(services);

		lock(SyncRoot)
		{
			// Once configured, later calls are ignored unless replaceExisting is set, so the first
			// host to configure keeps its services.
			if(_isConfigured && !replaceExisting)
			{
				return false;
			}

			// Null members are passed through as-is; for the logger, ProtocolLog turns null back
			// into its no-op logger, so omitting Logger clears any earlier one.
			ProtocolLog.Logger = services.Logger;
			ProtocolAuth.GetAuthTokenPack = services.GetAuthTokenPack;
			ProtocolPushDispatcher.CachePushResponse = services.CachePushResponse;
			BinaryPackClient.TcpConnector = services.TcpConnector;
			_isConfigured = true;
			return true;
		}
	}
}
