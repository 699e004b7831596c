using System.Net.Http;
using GalvaRia.Logging;

namespace GalvaRia.Http
{
	/// <summary>
	/// One observed round trip, handed out by <see cref="IHttpCaptureSink.Begin"/>. The HTTP layer
	/// reports route, headers, body bytes and the end of the body into it; the implementer records
	/// what it gets. A failing observer is logged and never breaks the request it watches.
	/// </summary>
	public abstract class HttpCaptureSession
	{
		private int _completed;

		/// <summary>Which route the request took (SDK or not) and how its address was found.</summary>
		protected abstract void OnRoute(string sdk, string dns);

		/// <summary>The response headers arrived.</summary>
		protected abstract void OnHeaders(HttpResponseMessage response);

		/// <summary>Body bytes went out (<paramref name="response"/> false) or came in (true).</summary>
		protected abstract void OnBytes(bool response, ReadOnlySpan<byte> bytes);

		/// <summary>The response body ended: read to its end, or closed before that.</summary>
		protected abstract void OnComplete(bool fullyRead);

		/// <summary>The round trip failed; <paramref name="status"/> names the failure when the caller knows it.</summary>
		protected abstract void OnFailure(Exception error, string? status);

		internal void Route(string sdk, string dns) => Shield(() => OnRoute(sdk, dns));

		internal void Headers(HttpResponseMessage response) => Shield(() => OnHeaders(response));

		internal void Bytes(bool response, ReadOnlySpan<byte> bytes)
		{
			try
			{
				OnBytes(response, bytes);
			}
			catch (Exception ex)
			{
				LogObserverFailure(ex);
			}
		}

		/// <summary>Only the first end of the body is reported.</summary>
		internal void Complete(bool fullyRead)
		{
			if (Interlocked.Exchange(ref _completed, 1) == 0)
			{
				Shield(() => OnComplete(fullyRead));
			}
		}

		/// <summary>A later call with a more precise status replaces what an earlier one reported.</summary>
		internal void Fail(Exception error, string? status = null) => Shield(() => OnFailure(error, status));

		private static void Shield(Action report)
		{
			try
			{
				report();
			}
			catch (Exception ex)
			{
				LogObserverFailure(ex);
			}
		}

		private static void LogObserverFailure(Exception ex)
			=> LogHelper.Quote.LogWarn($"[HttpCapture] event=observer.failed error={ex.GetType().Name}");
	}
}
