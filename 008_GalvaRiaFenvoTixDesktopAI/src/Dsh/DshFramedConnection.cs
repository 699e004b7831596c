/*
 * Exchanges length-prefixed JSON frames over a stream: four big-endian length bytes, then a UTF-8
 * body of 1 to MaxBodyBytes bytes that must be a JSON object. Reads and writes take separate
 * one-slot gates, so one reader and one writer can run at the same time while calls of the same
 * kind queue. Any failed read or failed stream write disposes the connection, and later calls then
 * throw ObjectDisposedException.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Threading;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Reports a valid Dsh frame whose transmitter exceeds the peer's receive limit.</summary>
internal sealed class DshFrameTooLargeException : IOException
{
    public DshFrameTooLargeException(int length)
        : base("Dsh frame exceeds the peer's receive limit.") => Length = length;

    internal int Length { get; }
}

internal sealed class DshFramedConnection : IDisposable
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _readGate = new(1, 1), _writeGate = new(1, 1);
    /// <summary>
    /// Set to 1 by Dispose and read with Volatile, so both gates see a closed connection.
    /// </summary>
    private int _closed;
    internal const int MaxBodyBytes = 1024 * 1024;
    internal DshFramedConnection(Stream stream) => _stream = stream;

    internal async ValueTask<JsonDocument?> ReadAsync(CancellationToken cancellationToken)
    {
        await _readGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _closed) != 0, this);
            var header = new byte[4];
            // Reading the first byte alone separates a clean end of stream at a frame boundary,
            // which closes and returns null, from a stream cut inside a header, which
            // ReadExactlyAsync reports as an error.
            if (await _stream.ReadAsync(header.AsMemory(0, 1), cancellationToken).ConfigureAwait(false) == 0) { Dispose(); return null; }
            await _stream.ReadExactlyAsync(header.AsMemory(1), cancellationToken).ConfigureAwait(false);
            var length = BinaryPrimitives.ReadUInt32BigEndian(header);
            // A zero length is refused too, since an empty body cannot hold an object; a header of
            // 00 10 00 01 means 1,048,577 bytes, one over the limit.
            if (length is > MaxBodyBytes or 0) throw new InvalidDataException("Invalid Dsh frame length.");
            var body = new byte[checked((int)length)]; await _stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
            var document = JsonDocument.Parse(body);
            // The caller owns the returned document and must dispose it.
            if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
            document.Dispose(); throw new InvalidDataException("Dsh frame must contain a JSON object.");
        } catch { Dispose(); throw; }
        finally { _readGate.Release(); }
    }

    internal async ValueTask WriteAsync(JsonElement message, CancellationToken cancellationToken)
        => await WriteIfAsync(message, cancellationToken, () => true).ConfigureAwait(false);

    /// <summary>Serializes one frame only after the caller-owned generation and direction gate is still open.</summary>
    internal async ValueTask<bool> WriteIfAsync(JsonElement message, CancellationToken cancellationToken, Func<bool> canWrite, CancellationToken waitCancellation = default)
    {
        // Validation and serialization happen before the gate, and an oversized body throws
        // without closing the connection.
        if (message.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Dsh frame must contain a JSON object.");
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        if (body.Length > MaxBodyBytes) throw new DshFrameTooLargeException(body.Length);
        // waitCancellation can only abandon the wait for the gate; once writing starts, only
        // cancellationToken applies.
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, waitCancellation);
        await _writeGate.WaitAsync(waiting.Token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _closed) != 0, this);
            // canWrite is evaluated while the gate is held, so no other write can slip in between
            // the check and this frame.
            if (!canWrite()) return false;
            try { var header = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(header, (uint)body.Length); await _stream.WriteAsync(header, cancellationToken).ConfigureAwait(false); await _stream.WriteAsync(body, cancellationToken).ConfigureAwait(false); await _stream.FlushAsync(cancellationToken).ConfigureAwait(false); return true; }
            catch { Dispose(); throw; }
        }
        finally { _writeGate.Release(); }
    }

    public void Dispose()
    {
        // The exchange makes repeated calls no-ops, so the stream is disposed once.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _stream.Dispose();
    }
}
