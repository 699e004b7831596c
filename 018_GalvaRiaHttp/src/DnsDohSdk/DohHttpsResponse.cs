namespace DnsDohSdk;

/// <summary>
/// The answer to a <see cref="DohHttpsRequest" />: HTTP status, negotiated protocol version,
/// response Content-Type and the whole body, copied back into the SDK's buffers.
/// </summary>
public sealed record DohHttpsResponse(ushort Status, byte HttpMajor, byte HttpMinor, string ContentType, byte[] Body);
