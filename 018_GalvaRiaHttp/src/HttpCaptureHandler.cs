using System.Net;
using System.Net.Http;

namespace GalvaRia.Http
{
	/// <summary>
	/// Reports each round trip of its client to <see cref="HttpCaptureDiagnostics"/>: the buffered
	/// request body, the response headers, every response byte as the caller reads it, and failures.
	/// A streamed request body is not read here, so it is still sent once.
	/// </summary>
	internal sealed class HttpCaptureHandler(HttpMessageHandler innerHandler, string source) : DelegatingHandler(innerHandler)
	{
		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			// Begin returns null when this request is not to be captured; the request then goes
			// through untouched and its response is not wrapped.
			var session = HttpCaptureDiagnostics.Begin(request, source);
			if (session is null)
			{
				return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
			}
			try
			{
				// ByteArrayContent, and types built on it such as StringContent, keep their bytes
				// in memory, so reading them here leaves the body whole for the send.
				if (request.Content is ByteArrayContent buffered)
				{
					session.Bytes(false, await buffered.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
				}
				var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
				// Headers are reported before the body is wrapped, so the observer always sees
				// them ahead of any response byte.
				session.Headers(response);
				// From here the caller reads the body only through the wrapper. Disposing the
				// response disposes the wrapper, and the wrapper disposes the original content.
				response.Content = new CapturedContent(response.Content, session);
				return response;
			}
			catch (Exception ex)
			{
				// Cancellation lands here too. The failure is reported and the exception rethrown
				// unchanged, with no response wrapped.
				session.Fail(ex);
				throw;
			}
		}

		/// <summary>The response body, passed through unchanged while its bytes are reported.</summary>
		private sealed class CapturedContent : HttpContent
		{
			private readonly HttpContent _inner;
			private readonly HttpCaptureSession _session;

			public CapturedContent(HttpContent inner, HttpCaptureSession session)
			{
				_inner = inner;
				_session = session;
				// Content-Type, Content-Length and the other content headers are copied, so the
				// caller sees the server's values on the wrapper.
				foreach (var header in inner.Headers)
				{
					Headers.TryAddWithoutValidation(header.Key, header.Value);
				}
			}

			protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
				=> SerializeToStreamAsync(stream, context, CancellationToken.None);

			/// <summary>
			/// Serialization also goes through the capturing stream, so bytes copied out by
			/// ReadAsStringAsync or CopyToAsync are reported like direct reads.
			/// </summary>
			protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
			{
				await using var body = await CreateContentReadStreamAsync(cancellationToken).ConfigureAwait(false);
				await body.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
			}

			protected override void SerializeToStream(Stream stream, TransportContext? context, CancellationToken cancellationToken)
			{
				using var body = CreateContentReadStream(cancellationToken);
				body.CopyTo(stream);
			}

			protected override Task<Stream> CreateContentReadStreamAsync()
				=> CreateContentReadStreamAsync(CancellationToken.None);

			protected override async Task<Stream> CreateContentReadStreamAsync(CancellationToken cancellationToken)
				=> new CapturedStream(await _inner.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), _session);

			protected override Stream CreateContentReadStream(CancellationToken cancellationToken)
				=> new CapturedStream(_inner.ReadAsStream(cancellationToken), _session);

			/// <summary>
			/// No length is claimed for the wrapper; the copied Content-Length header still carries
			/// the server's value.
			/// </summary>
			protected override bool TryComputeLength(out long length)
			{
				length = 0;
				return false;
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					_inner.Dispose();
					// A body disposed before its end counts as not fully read.
					_session.Complete(false);
				}
				base.Dispose(disposing);
			}
		}

		/// <summary>Read-only pass-through; a zero-byte read of a non-empty buffer is the end of the body.</summary>
		private sealed class CapturedStream(Stream inner, HttpCaptureSession session) : Stream
		{
			public override bool CanRead => true;
			public override bool CanSeek => false;
			public override bool CanWrite => false;
			public override long Length => throw new NotSupportedException();
			public override long Position
			{
				get => throw new NotSupportedException();
				set => throw new NotSupportedException();
			}

			public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

			public override int Read(Span<byte> buffer)
			{
				int read;
				try
				{
					read = inner.Read(buffer);
				}
				catch (Exception ex)
				{
					// A read failure is reported to the session and rethrown. It does not mark the
					// body complete.
					session.Fail(ex);
					throw;
				}
				// The requested size, not the bytes read, decides the end. A zero-byte read into
				// an empty buffer is not the end of the body.
				Report(buffer.Length, buffer[..read]);
				return read;
			}

			public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
				=> ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

			public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
			{
				int read;
				try
				{
					read = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					session.Fail(ex);
					throw;
				}
				Report(buffer.Length, buffer.Span[..read]);
				return read;
			}

			private void Report(int requested, ReadOnlySpan<byte> bytes)
			{
				if (bytes.Length > 0)
				{
					session.Bytes(true, bytes);
				}
				else if (requested > 0)
				{
					// A later Dispose still calls Complete(false), but the session reports only
					// the first end, so a fully read body stays fully read.
					session.Complete(true);
				}
			}

			/// <summary>
			/// Nothing is written, so flushing has nothing to do.
			/// </summary>
			public override void Flush()
			{
			}

			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

			public override void SetLength(long value) => throw new NotSupportedException();

			public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					inner.Dispose();
					// If this is disposed before a zero-byte read, the body ends as not fully
					// read; after one, the session ignores this call.
					session.Complete(false);
				}
				base.Dispose(disposing);
			}
		}
	}
}
