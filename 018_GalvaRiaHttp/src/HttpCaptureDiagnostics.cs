using System.Net.Http;

namespace GalvaRia.Http
{
	/// <summary>
	/// Entry point of HTTP capture. A request is observed by the current <see cref="Sink"/> from its
	/// first <see cref="Begin"/>; the session rides on the request, so the transport, the connect
	/// callbacks and <see cref="HttpCaptureHandler"/> all report into the same one. A request marked
	/// by <see cref="Suppress"/> is never observed.
	/// </summary>
	public static class HttpCaptureDiagnostics
	{
		private static readonly HttpRequestOptionsKey<HttpCaptureSession> SessionKey = new("GalvaRia.HttpCapture.Session");
		private static readonly HttpRequestOptionsKey<bool> SuppressedKey = new("GalvaRia.HttpCapture.Suppressed");
		private static IHttpCaptureSink? _sink;

		/// <summary>The observer of new round trips; null records nothing.</summary>
		public static IHttpCaptureSink? Sink
		{
			get => Volatile.Read(ref _sink);
			set => Volatile.Write(ref _sink, value);
		}

		/// <summary>
		/// A client whose round trips are observed under <paramref name="source"/>; without a timeout
		/// the HttpClient default applies.
		/// </summary>
		public static HttpClient CreateClient(string source, TimeSpan? timeout = null)
		{
			var client = new HttpClient(new HttpCaptureHandler(new SocketsHttpHandler(), source));
			if (timeout is { } value)
			{
				client.Timeout = value;
			}
			return client;
		}

		/// <summary>
		/// Returns the session already riding on the request, or asks the sink for a new one.
		/// </summary>
		internal static HttpCaptureSession? Begin(HttpRequestMessage request, string source, string? originalUrl = null)
		{
			if (request.Options.TryGetValue(SessionKey, out var existing))
			{
				return existing;
			}
			if (request.Options.TryGetValue(SuppressedKey, out var suppressed) && suppressed)
			{
				return null;
			}
			var session = Sink?.Begin(request, source, originalUrl!);
			if (session is not null)
			{
				request.Options.Set(SessionKey, session);
			}
			return session;
		}

		/// <summary>Keeps the request (e.g. one carrying credentials) out of every capture.</summary>
		internal static void Suppress(HttpRequestMessage request) => request.Options.Set(SuppressedKey, true);

		/// <summary>Records the route of an observed request; does nothing for others.</summary>
		internal static void Route(HttpRequestMessage request, string sdk, string dns)
		{
			if (request.Options.TryGetValue(SessionKey, out var session))
			{
				session.Route(sdk, dns);
			}
		}
	}
}
