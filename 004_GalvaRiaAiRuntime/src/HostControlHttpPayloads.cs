namespace GalvaRia.Ai.Runtime;

/// <summary>
/// A JSON http.request answer: status, the forwarded response headers and the body as base64.
/// </summary>
public sealed record HostControlHttpPayload(int Status, IReadOnlyDictionary<string, string> Headers, string Body);

/// <summary>
/// A binary or account answer: status, the forwarded response headers and the raw body bytes.
/// </summary>
public sealed record HostControlHttpBinaryPayload(int Status, IReadOnlyDictionary<string, string> Headers, byte[] Body);
