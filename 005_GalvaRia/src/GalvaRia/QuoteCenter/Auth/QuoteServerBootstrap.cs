namespace GalvaRia.QuoteCenter.Auth;

/// <summary>
/// Raw quote service endpoint configuration extracted from passport V1.
/// </summary>
public readonly record struct QuoteServerBootstrap
{
    /// <summary>
    /// Raw V2 quote server configuration string from passport data.
    /// </summary>
    public string RawV2ServerConfig { get; }

    /// <summary>
    /// Raw V3 quote server configuration string from passport data.
    /// </summary>
    public string RawV3ServerConfig { get; }

    /// <summary>
    /// Create quote bootstrap endpoint configuration.
    /// </summary>
    /// <param name="rawV2ServerConfig">Raw V2 server configuration string.</param>
    /// <param name="rawV3ServerConfig">Raw V3 server configuration string.</param>
    public QuoteServerBootstrap(string rawV2ServerConfig, string rawV3ServerConfig)
    {
        // Null becomes empty so consumers can rely on non-null strings. The default struct value
        // still leaves both properties null, because this constructor does not run for it.
        RawV2ServerConfig = rawV2ServerConfig ?? string.Empty;
        RawV3ServerConfig = rawV3ServerConfig ?? string.Empty;
    }
}
