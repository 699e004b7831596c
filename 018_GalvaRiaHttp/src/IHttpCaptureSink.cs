using System.Net.Http;

namespace GalvaRia.Http
{
	/// <summary>
	/// Observer seam for HTTP traffic produced downstream.
	/// Implementers decide whether and how to record each round trip.
	/// </summary>
	public interface IHttpCaptureSink
	{
		/// <summary>
		/// Begin recording an outbound round trip. Returning null disables observation for
		/// that request only (e.g. the implementer's in-memory ring is saturated).
		/// </summary>
		/// <param name="request">The outbound request message.</param>
		/// <param name="source">Downstream consumer label.</param>
		/// <param name="originalUrl">Caller-supplied URL before host override/slash normalization.</param>
		HttpCaptureSession? Begin(HttpRequestMessage request, string source, string originalUrl);
	}
}
