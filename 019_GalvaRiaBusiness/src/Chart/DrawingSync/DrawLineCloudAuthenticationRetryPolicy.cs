/*
 * Sends a request with the cached cookie. If the response status counts as an authentication
 * rejection, it asks for a replacement cookie and sends once more with it. The exception type
 * carries the name of the failed operation and the status code.
 */
namespace GalvaRia.Business.Chart.DrawingSync;

internal static class DrawLineCloudAuthenticationRetryPolicy
{
    internal static async Task<TResponse> ExecuteAsync<TResponse>(
        Func<string?, Task<TResponse>> sender,
        Func<TResponse, int> getStatusCode,
        Func<string?> getCachedCookie,
        Func<string?, Task<string?>> refreshRejectedCookie)
    {
        // Null and whitespace cookies both become null. The sender and the refresh callback
        // therefore see a single form of "no cookie".
        string? originalCookie = NormalizeCookie(getCachedCookie());
        TResponse response = await sender(originalCookie).ConfigureAwait(false);
        if (!DrawLineCloudStatusCodes.IsAuthenticationStatus(getStatusCode(response)))
        {
            return response;
        }

        // 接口已明确拒绝原 Cookie 后允许刷新并重放一次；重放结果无论成功失败都停止，避免无限重试。
        string? replacementCookie = NormalizeCookie(await refreshRejectedCookie(originalCookie).ConfigureAwait(false));
        // If the refresh returns null or whitespace, the first rejected response is returned as it
        // is, and no second request is sent.
        return replacementCookie is null ? response : await sender(replacementCookie).ConfigureAwait(false);
    }

    private static string? NormalizeCookie(string? cookie)
    {
        return string.IsNullOrWhiteSpace(cookie) ? null : cookie;
    }
}

internal sealed class DrawLineCloudProtocolException : Exception
{
    public DrawLineCloudProtocolException(string operation, int statusCode, string statusMessage)
        : base($"draw-line {operation} failed: status={statusCode}, message={statusMessage}")
    {
        Operation = operation;
        StatusCode = statusCode;
    }

    public string Operation { get; }

    public int StatusCode { get; }
}
