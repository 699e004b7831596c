/*
 * Records HTTP exchanges reported through a global capture hook into a bounded, redacted in-memory
 * log, and builds a detail view for one request when asked. Start installs the instance as
 * HttpCaptureDiagnostics.Sink. Begin then creates a State keyed by a rising sequence number and
 * returns a Session, whose route, header, body, completion and failure callbacks feed Update and
 * Append under one lock. A generation counter, raised by Pause and Clear, makes sessions from an
 * earlier capture period drop their callbacks. A revision counter changes on mutations so snapshot
 * readers can detect new data, and Trim evicts the oldest entries to stay within the count and
 * memory limits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Model.Diagnostics;
using GalvaRia.ServiceBase.Kc9Routing;
using GalvaRia.Util;

namespace GalvaRia.Business.Diagnostics;

/// <summary>按请求记录固定字节预算的脱敏诊断数据。</summary>
public sealed class HttpPacketCaptureService : IHttpPacketCaptureService, IHttpCaptureSink, IDisposable
{
    /// <summary>
    /// BodyLimit caps the stored body bytes per direction of one request; MemoryBudget caps the
    /// estimated total of all states, enforced by Trim.
    /// </summary>
    private const int BodyLimit = 64 * 1024, MemoryBudget = 32 * 1024 * 1024;
    private readonly object _gate = new();
    /// <summary>
    /// _states and _order must hold the same ids; _order keeps Begin order so Trim can drop the
    /// oldest entry first.
    /// </summary>
    private readonly Dictionary<long, State> _states = new();
    private readonly LinkedList<long> _order = new();
    /// <summary>
    /// _generation is captured by a session at Begin, and any later change makes it inert.
    /// _retainedBytes is the running sum of State.MemorySize, kept by adding before/after deltas.
    /// </summary>
    private long _sequence, _revision, _generation, _retainedBytes;
    private bool _capturing, _disposed;

    public int Capacity => 5000;
    /// <summary>
    /// Read without the lock so hot paths can bail out cheaply; every mutating path rechecks
    /// _capturing under _gate.
    /// </summary>
    public bool IsCapturing => Volatile.Read(ref _capturing);
    public long Revision => Volatile.Read(ref _revision);

    /// <summary>
    /// Start leaves _generation unchanged, so sessions cut off by an earlier Pause stay inert after
    /// capture resumes.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Volatile.Write(ref _capturing, true);
            Interlocked.Increment(ref _revision);
            HttpCaptureDiagnostics.Sink = this;
        }
    }

    /// <summary>
    /// Freezes still-open records with a stopped status, and bumps the generation so their sessions
    /// cannot overwrite that status later.
    /// </summary>
    public void Pause()
    {
        lock (_gate)
        {
            Volatile.Write(ref _capturing, false);
            Interlocked.Increment(ref _revision);
            Interlocked.Increment(ref _generation);
            if (ReferenceEquals(HttpCaptureDiagnostics.Sink, this))
                HttpCaptureDiagnostics.Sink = null;
            foreach (var state in _states.Values)
                if (!state.Ended)
                {
                    state.Ended = true;
                    // All records closed by one Pause share the revision value just incremented
                    // above.
                    state.Record = state.Record with
                    {
                        Status = "采集已停止 · 未完整读取", BodyComplete = false,
                        ResponseBytes = state.ResponseBytes, ElapsedMilliseconds = Elapsed(state), Revision = _revision
                    };
                }
        }
    }

    /// <summary>
    /// _sequence is not reset, so ids handed out after a Clear never collide with ids held by stale
    /// sessions.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            Interlocked.Increment(ref _generation);
            foreach (var state in _states.Values) state.Dispose();
            _states.Clear();
            _order.Clear();
            _retainedBytes = 0;
            Interlocked.Increment(ref _revision);
        }
    }

    /// <summary>
    /// Monitor locks are reentrant, so Pause and Clear can take _gate again here; after this, Start
    /// throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            Pause();
            Clear();
            _disposed = true;
        }
    }

    public IReadOnlyList<HttpPacketRecord> Snapshot()
    {
        // Materialised under the lock so the caller gets an independent array; records are
        // immutable values replaced with `with`, never edited in place.
        lock (_gate) return _order.Select(id => _states[id].Record).ToArray();
    }

    /// <summary>
    /// Non-blocking variant for callers that must not wait: if the lock is busy it returns false
    /// with revision 0 and an empty list.
    /// </summary>
    public bool TrySnapshot(out long revision, out IReadOnlyList<HttpPacketRecord> records)
    {
        revision = 0L;
        records = Array.Empty<HttpPacketRecord>();
        if (!Monitor.TryEnter(_gate)) return false;
        try
        {
            records = _order.Select(id => _states[id].Record).ToArray();
            revision = _revision;
            return true;
        }
        finally { Monitor.Exit(_gate); }
    }

    public HttpCaptureSession? Begin(HttpRequestMessage request, string source, string? originalUrl)
    {
        // The generation is read before the unlocked redaction work, so a Pause or Clear during
        // that work is caught by the locked check below.
        var generation = Volatile.Read(ref _generation);
        if (!IsCapturing) return null;
        var started = Stopwatch.GetTimestamp();
        var sentAt = DateTimeOffset.Now;
        // Redaction and header formatting run outside the lock to keep the critical section short.
        var actual = HttpCaptureRedactor.Url(request.RequestUri?.AbsoluteUri);
        var original = originalUrl is null ? actual : HttpCaptureRedactor.Url(originalUrl);
        var headers = HttpCaptureRedactor.Headers(request.Headers, request.Content?.Headers);
        lock (_gate)
        {
            if (!_capturing || _disposed || generation != _generation) return null;
            // Sequences start at 1 and serve as both dictionary key and display number.
            var sequence = ++_sequence;
            var record = new HttpPacketRecord
            {
                Sequence = sequence, Revision = Interlocked.Increment(ref _revision), SentAt = sentAt,
                Method = request.Method.Method, Url = actual,
                Host = request.Headers.Host ?? request.RequestUri?.Host ?? "", Source = source
            };
            var state = new State
            {
                Record = record, OriginalUrl = original, RequestHeaders = headers,
                RequestContentType = request.Content?.Headers.ContentType?.ToString() ?? "", Started = started
            };
            _states.Add(sequence, state);
            _order.AddLast(sequence);
            _retainedBytes += state.MemorySize;
            Trim();

            // The session carries the generation read at entry, not the current one, matching the
            // check just made.
            return new Session(this, sequence, generation);
        }
    }

    private bool IsSessionActive(long generation)
        => IsCapturing && generation == Volatile.Read(ref _generation);

    /// <summary>
    /// Runs the callback under the lock and measures MemorySize before and after, so string growth
    /// from the callback is charged to _retainedBytes. It then stamps a fresh revision on the
    /// record.
    /// </summary>
    private void Update(long id, long generation, Action<State> update)
    {
        if (!IsSessionActive(generation)) return;
        lock (_gate)
        {
            if (!_capturing || generation != _generation) return;
            if (!_states.TryGetValue(id, out var state)) return;
            var before = state.MemorySize;
            update(state);
            state.Record = state.Record with { Revision = Interlocked.Increment(ref _revision) };
            _retainedBytes += state.MemorySize - before;
            Trim();
        }
    }

    /// <summary>
    /// Evicts from the front of _order. Example: with 5000 entries, a new Begin makes the count
    /// 5001, and the lowest remaining sequence is removed and its buffers disposed.
    /// </summary>
    private void Trim()
    {
        while (_order.First is not null && (_order.Count > Capacity || _retainedBytes > MemoryBudget))
        {
            var id = _order.First.Value;
            _order.RemoveFirst();
            var removed = _states[id];
            _retainedBytes -= removed.MemorySize;
            _states.Remove(id);
            removed.Dispose();
        }
    }

    /// <summary>
    /// The byte counters always grow by the full chunk, but at most BodyLimit bytes are stored.
    /// Example: with 60000 bytes buffered and a 10000-byte chunk, 5536 bytes are written; later
    /// chunks get an empty slice.
    /// </summary>
    private void Append(long id, long generation, bool response, ReadOnlySpan<byte> bytes)
    {
        if (!IsSessionActive(generation)) return;
        lock (_gate)
        {
            if (!_capturing || generation != _generation) return;
            if (!_states.TryGetValue(id, out var state)) return;
            if (response) state.ResponseBytes += bytes.Length; else state.RequestBytes += bytes.Length;
            // The response content type stays empty until OnHeaders runs, and an empty type passes
            // ShouldCapture, so early bytes are stored.
            var type = response ? state.ResponseContentType : state.RequestContentType;
            var buffer = response ? state.ResponseBody : state.RequestBody;
            var before = state.MemorySize;
            if (ShouldCapture(type))
                buffer.Write(bytes[..Math.Min(bytes.Length, BodyLimit - (int)buffer.Length)]);
            _retainedBytes += state.MemorySize - before;
            // Republishes progress at most every 200 ms; LastPublished starts at 0, so the first
            // chunk always publishes. The exact counters stay in State until completion copies
            // them.
            if (Stopwatch.GetElapsedTime(state.LastPublished).TotalMilliseconds >= 200)
            {
                state.LastPublished = Stopwatch.GetTimestamp();
                state.Record = state.Record with
                {
                    ResponseBytes = state.ResponseBytes, ElapsedMilliseconds = Elapsed(state),
                    Revision = Interlocked.Increment(ref _revision)
                };
            }
            Trim();
        }
    }

    /// <summary>
    /// Substring checks on the raw Content-Type string, so parameters such as charset do not affect
    /// the result.
    /// </summary>
    private static bool ShouldCapture(string type)
        => !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
           && !type.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
           && !type.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
           && !type.Contains("octet-stream", StringComparison.OrdinalIgnoreCase)
           && !type.Contains("application/zip", StringComparison.OrdinalIgnoreCase)
           && !type.Contains("application/dns-message", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Milliseconds since Begin's Stopwatch timestamp, truncated toward zero.
    /// </summary>
    private static long Elapsed(State state) => (long)Stopwatch.GetElapsedTime(state.Started).TotalMilliseconds;

    /// <summary>
    /// Only copying happens under the lock; decompression, decryption and formatting run on the
    /// thread pool. The result is null when the sequence was evicted or cleared.
    /// </summary>
    public Task<HttpPacketDetail?> GetDetailAsync(long sequence) => Task.Run<HttpPacketDetail?>(() =>
    {
        DetailSnapshot? snapshot;
        lock (_gate)
        {
            if (!_states.TryGetValue(sequence, out var state)) return null;
            snapshot = new DetailSnapshot(state.Record, state.OriginalUrl, state.RequestHeaders,
                state.ResponseHeaders, state.RequestContentType, state.ResponseContentType, state.ResponseEncoding,
                state.RequestBody.ToArray(), state.ResponseBody.ToArray(), state.RequestBytes,
                state.ResponseBytes, state.Error);
        }
        return BuildDetail(snapshot);
    });

    private static HttpPacketDetail BuildDetail(DetailSnapshot snapshot)
    {
        var record = snapshot.Record;
        var request = BodyText(snapshot.RequestBody, snapshot.RequestType);
        var responseBytes = Unpack(snapshot.ResponseBody, snapshot.ResponseEncoding, out var unpackNote);
        // When unpacking yields nothing but a note, for example an unsupported coding, the note is
        // shown in place of the body.
        var responseRaw = responseBytes.Length == 0 && unpackNote.Length > 0
            ? unpackNote : BodyText(responseBytes, snapshot.ResponseType);
        var responseNote = "自动解压后、业务解密前；展示内容已脱敏";
        var response = HttpCaptureRedactor.Format(responseRaw);
        // Compared against OriginalUrl, which is fixed at Begin, because record.Url can be
        // replaced from the response's request URI in OnHeaders.
        var businessPath = new Uri(HttpEndpoints.Resolve(UrlType.UrlFuturesCompanyDetail)).AbsolutePath;
        // Decryption is attempted only on a complete, successfully unpacked response whose
        // buffered body matches every byte read, and only when the originally requested path is
        // the futures-company endpoint. A truncated body could not give a valid "data" field.
        if (record.BodyComplete && unpackNote.Length == 0 &&
            snapshot.ResponseBody.Length == snapshot.ResponseBytes &&
            Uri.TryCreate(snapshot.OriginalUrl, UriKind.Absolute, out var requestedUri) &&
            requestedUri.AbsolutePath == businessPath)
        {
            // A body that is not JSON or lacks a "data" field yields null, leaving the undecrypted
            // view and note in place.
            var encrypted = JsonHelper.ParseObject(responseRaw)?["data"]?.ToString();
            if (!string.IsNullOrEmpty(encrypted))
            {
                var plain = Kc9Router.AesDecrypt(3, encrypted); // 3: the company-data context, as FuturesWebDataHelper decrypts it
                if (!string.IsNullOrEmpty(plain))
                {
                    response = HttpCaptureRedactor.Format(plain);
                    responseNote = "已使用现有期货公司资料协议解密 data 字段；展示内容已脱敏";
                }
                else
                {
                    responseNote = "业务解密未成功，显示解密前响应；展示内容已脱敏";
                }
            }
        }
        // Size notes compare the kept buffer length with the total bytes read, and are empty when
        // nothing was cut.
        var requestNote = BodyNote(snapshot.RequestBody.Length, snapshot.RequestBytes);
        var responseSizeNote = BodyNote(snapshot.ResponseBody.Length, snapshot.ResponseBytes);
        if (snapshot.ResponseEncoding.Length > 0)
            responseNote += $"\n诊断解压：{snapshot.ResponseEncoding}" +
                            (unpackNote.Length == 0 ? "（完成）" : $" · {unpackNote}");
        if (responseSizeNote.Length > 0) responseNote += $"\n{responseSizeNote}";
        // The hex dump is taken from responseRaw, so it shows the text before any business
        // decryption.
        responseNote += $"\nHex 展示脱敏文本的 UTF-8 字节。";
        var summary = $"{record.Method} {record.Url}\n来源：{record.Source}    是否走sdk：{record.SdkRoute}\n" +
                      $"发送时间：{record.SentAt:yyyy-MM-dd HH:mm:ss.fff}    DNS：{record.Dns}\n" +
                      $"状态：{record.Status}    耗时：{record.ElapsedMilliseconds} ms    已读取：{snapshot.ResponseBytes} B";
        var raw = $"原始地址：{snapshot.OriginalUrl}\n实际地址：{record.Url}\n\n" +
                  $"请求头\n{snapshot.RequestHeaders}\n请求体\n{request}\n{requestNote}\n\n" +
                  $"响应头\n{snapshot.ResponseHeaders}" +
                  (snapshot.Error.Length == 0 ? "" : $"\n失败原因\n{snapshot.Error}");
        return new HttpPacketDetail(summary, raw, response, responseRaw, Hex(responseRaw), responseNote);
    }
    /// <summary>
    /// Decodes each listed coding in turn and caps each layer's output at BodyLimit. Example:
    /// "gzip, br" splits to [gzip, br] and is decoded br first, then gzip; "identity" entries are
    /// skipped.
    /// </summary>
    private static byte[] Unpack(byte[] bytes, string encoding, out string note)
    {
        note = "";
        if (encoding.Length == 0) return bytes;
        if (bytes.Length == 0)
        {
            note = "[无可解压正文]";
            return bytes;
        }
        try
        {
            // RFC 表示数组顺序；Content-Encoding 从右向左解码，所以逆序逐个套用提供者。
            foreach (var item in encoding.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                if (item.Equals("identity", StringComparison.OrdinalIgnoreCase)) continue;
                // Each pass reads from the previous layer's output, because bytes is reassigned at
                // the end of the pass.
                using var source = new MemoryStream(bytes);
                Stream decoder = item.ToLowerInvariant() switch
                {
                    "gzip" => new GZipStream(source, CompressionMode.Decompress),
                    "deflate" => new ZLibStream(source, CompressionMode.Decompress),
                    "br" => new BrotliStream(source, CompressionMode.Decompress),
                    _ => throw new InvalidDataException()
                };
                using (decoder)
                {
                    using var output = new MemoryStream();
                    var buffer = new byte[8 * 1024];
                    while (output.Length <= BodyLimit)  // 多读一个字节以区分恰好上限和截断
                    {
                        // Asks for no more than the room left up to BodyLimit + 1. Example: with
                        // 65530 bytes written, it reads at most 7, reaching 65537 and ending the
                        // loop.
                        var count = decoder.Read(buffer, 0, Math.Min(buffer.Length, BodyLimit + 1 - (int)output.Length));
                        if (count == 0) break;
                        output.Write(buffer, 0, count);
                    }
                    bytes = output.ToArray();
                    // Returning here leaves any codings still in the loop unapplied, and the note
                    // reports the cut.
                    if (bytes.Length > BodyLimit)
                    {
                        note = "解压正文超过64KB，仅展示前64KB";
                        return bytes[..BodyLimit];
                    }
                }
            }
            return bytes;
        }
        catch (InvalidDataException)
        {
            // Unknown codings raise InvalidDataException in the switch above, so they end up here
            // with an empty result and a note.
            note = "[压缩正文不完整或编码不支持，无法解压]";
            return Array.Empty<byte>();
        }
    }
    /// <summary>
    /// Example: kept 65536 of 200000 bytes read gives the note; with zero bytes read, or everything
    /// kept, it is empty.
    /// </summary>
    private static string BodyNote(int kept, long total) => total == 0 || kept >= total ? ""
        : $"正文仅保留前 {kept} B，累计读取 {total} B；二进制下载只记录大小。";
    /// <summary>
    /// Decodes with the Content-Type charset, falling back to UTF-8 when absent or unknown. Text
    /// containing control characters other than CR, LF and tab is hidden as binary.
    /// </summary>
    private static string BodyText(byte[] body, string type)
    {
        if (!ShouldCapture(type)) return "[二进制内容不保存正文，仅记录大小]";
        if (body.Length == 0) return "（无正文或尚未读取）";
        Encoding encoding = Encoding.UTF8;
        if (MediaTypeHeaderValue.TryParse(type, out var mediaType) && mediaType.CharSet is { Length: > 0 } charset)
        {
            // Charset values may be quoted; an unknown name throws ArgumentException and UTF-8 is
            // kept.
            try { encoding = Encoding.GetEncoding(charset.Trim('"')); } catch (ArgumentException) { }
        }
        var text = encoding.GetString(body);
        if (type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            text = HttpCaptureRedactor.Form(text);
        return text.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')
            ? "[非文本响应不展示正文，仅记录大小]" : HttpCaptureRedactor.Text(text);
    }
    /// <summary>
    /// Rows of 16 bytes with an 8-digit hex offset and no character column. Example: 20 bytes give
    /// rows 00000000 (16 bytes) and 00000010 (4 bytes).
    /// </summary>
    private static string Hex(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var builder = new StringBuilder();
        for (var offset = 0; offset < bytes.Length; offset += 16)
        {
            builder.Append(offset.ToString("X8")).Append("  ");
            var row = bytes.AsSpan(offset, Math.Min(16, bytes.Length - offset));
            foreach (var value in row) builder.Append(value.ToString("X2")).Append(' ');
            builder.AppendLine();
        }
        return builder.ToString();
    }

    /// <summary>
    /// All callbacks go through Update or Append with the captured id and generation, so they
    /// become no-ops after Pause, Clear or eviction.
    /// </summary>
    private sealed class Session(HttpPacketCaptureService owner, long id, long generation) : HttpCaptureSession
    {
        protected override void OnRoute(string sdk, string dns)
            => owner.Update(id, generation, state => state.Record = state.Record with { SdkRoute = sdk, Dns = dns });

        /// <summary>
        /// Header redaction and reads happen before Update takes the lock; only the assignments run
        /// inside it.
        /// </summary>
        protected override void OnHeaders(HttpResponseMessage response)
        {
            if (!owner.IsSessionActive(generation)) return;
            var headers = HttpCaptureRedactor.Headers(response.Headers, response.Content.Headers);
            var url = response.RequestMessage?.RequestUri?.AbsoluteUri is { } value
                ? HttpCaptureRedactor.Url(value) : null;
            var host = response.RequestMessage?.Headers.Host ?? response.RequestMessage?.RequestUri?.Host;
            var contentType = response.Content.Headers.ContentType?.ToString() ?? "";
            var encoding = string.Join(",", response.Content.Headers.ContentEncoding);
            var length = response.Content.Headers.ContentLength;
            owner.Update(id, generation, state =>
            {
                state.ResponseContentType = contentType;
                state.ResponseEncoding = encoding;
                // HEAD, 204 and 304 responses carry no body, so an expected length of 0 lets
                // OnComplete treat them as fully read.
                state.ExpectedLength = state.Record.Method == "HEAD"
                    || response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotModified ? 0 : length;
                state.ResponseHeaders = headers;
                state.Record = state.Record with
                {
                    Url = url ?? state.Record.Url, Host = host ?? state.Record.Host,
                    StatusCode = (int)response.StatusCode, IsFailure = !response.IsSuccessStatusCode,
                    Status = $"读取中 ({(int)response.StatusCode})", ElapsedMilliseconds = Elapsed(state)
                };
            });
        }

        protected override void OnBytes(bool response, ReadOnlySpan<byte> bytes)
            => owner.Append(id, generation, response, bytes);

        /// <summary>
        /// The Ended guard keeps an earlier stopped or failure status from being overwritten.
        /// </summary>
        protected override void OnComplete(bool fullyRead)
            => owner.Update(id, generation, state =>
            {
                if (state.Ended) return;
                // Example: Content-Length 1000 with 1000 bytes read turns fullyRead true even if
                // the reader reported false; without Content-Length it stays as passed.
                fullyRead |= state.ExpectedLength is { } expected && state.ResponseBytes >= expected;
                state.Ended = true;
                state.Record = state.Record with
                {
                    Status = $"{state.Record.StatusCode}{(fullyRead ? "" : " · 未完整读取")}",
                    BodyComplete = fullyRead, ResponseBytes = state.ResponseBytes,
                    ElapsedMilliseconds = Elapsed(state)
                };
            });

        /// <summary>
        /// An explicit status wins; otherwise cancellation, DNS resolution failure and other errors
        /// get their own labels. The message is cut to 4096 characters before redaction, and Ended
        /// is set without being checked.
        /// </summary>
        protected override void OnFailure(Exception error, string? status)
        {
            if (!owner.IsSessionActive(generation)) return;
            var failure = status ?? (error is OperationCanceledException ? "取消/超时"
                : error is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }
                ? "DNS失败" : "传输失败");
            var message = HttpCaptureRedactor.Text(error.Message.Length > 4096
                ? error.Message[..4096] : error.Message);
            owner.Update(id, generation, state =>
            {
                state.Ended = true;
                state.Error = message;
                state.Record = state.Record with
                {
                    IsFailure = true, BodyComplete = false, Status = failure,
                    ResponseBytes = state.ResponseBytes, ElapsedMilliseconds = Elapsed(state)
                };
            });
        }
    }

    /// <summary>
    /// Mutable per-request data, touched only while _gate is held; Record itself is replaced rather
    /// than changed.
    /// </summary>
    private sealed class State : IDisposable
    {
        public required HttpPacketRecord Record;
        public string OriginalUrl = "", RequestHeaders = "", ResponseHeaders = "";
        public string RequestContentType = "", ResponseContentType = "", ResponseEncoding = "", Error = "";
        public long Started, LastPublished, RequestBytes, ResponseBytes;
        public long? ExpectedLength;
        public bool Ended;
        public readonly MemoryStream RequestBody = new(), ResponseBody = new();

        /// <summary>
        /// Estimate: allocated buffer capacity, not used length, plus 2 bytes per UTF-16 char of
        /// the listed strings. Example: empty buffers and 100 chars total give 200.
        /// </summary>
        public long MemorySize => RequestBody.Capacity + ResponseBody.Capacity
            + 2L * (OriginalUrl.Length + Record.Url.Length + RequestHeaders.Length + ResponseHeaders.Length
                    + Error.Length + RequestContentType.Length + ResponseContentType.Length
                    + ResponseEncoding.Length + Record.Host.Length + Record.Source.Length + Record.Dns.Length);

        public void Dispose()
        {
            RequestBody.Dispose();
            ResponseBody.Dispose();
        }
    }

    /// <summary>
    /// Lock-free copy consumed by BuildDetail; the body arrays come from MemoryStream.ToArray.
    /// </summary>
    private sealed record DetailSnapshot(
        HttpPacketRecord Record, string OriginalUrl, string RequestHeaders, string ResponseHeaders,
        string RequestType, string ResponseType, string ResponseEncoding, byte[] RequestBody, byte[] ResponseBody,
        long RequestBytes, long ResponseBytes, string Error);
}
