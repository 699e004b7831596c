namespace GalvaRia.Http;

/// <summary>
/// Normalized HTTP failure kind.
/// </summary>
public enum HttpRequestErrorKind
{
	/// <summary>Request failed before network I/O (invalid URI / bad option value).</summary>
	InvalidRequest,

	/// <summary>Attempt-level timeout was reached before the request could complete.</summary>
	Timeout,

	/// <summary>  Network or transport failure (DNS, connect, TLS, reset, cancellation-at-transport, etc). </summary>
	Transport,

	/// <summary>Server responded with non-success HTTP status code.</summary>
	HttpStatus,

	/// <summary>Unexpected internal exception outside the above categories.</summary>
	Unexpected,

	/// <summary>Response body exceeded the caller's byte limit.</summary>
	ResponseTooLarge,

	/// <summary>Response arrived but its body could not be decoded.</summary>
	InvalidResponse
}
