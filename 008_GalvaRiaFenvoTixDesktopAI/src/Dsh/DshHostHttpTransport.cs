/*
 * Maps IDshHostHttpTransport onto HttpHelper. A GET request goes to GetAsync with a fixed
 * form-urlencoded content type and no body. Any other method is sent through PostAsync with the
 * caller's body and content type.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Http;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshHostHttpTransport : IDshHostHttpTransport {
    public Task<HttpRequestResult> SendAsync(HttpMethod method, Uri uri, byte[]? body,
        string? contentType, Dictionary<string, string>? headers, string? cookie,
        bool applyDnsOverride, CancellationToken token) {
        // Both branches pass 15000 and 524288 as limits, follow redirects and forward the DNS
        // override flag. A null body becomes an empty array.
        return method == HttpMethod.Get
            ? HttpHelper.GetAsync(uri.AbsoluteUri, "application/x-www-form-urlencoded", 15000,
                cookie, headers, token, 524288,
                allowAutoRedirect: true, suppressSensitiveLogging: false, applyDnsOverride: applyDnsOverride)
            : HttpHelper.PostAsync(uri.AbsoluteUri, body ?? Array.Empty<byte>(), contentType,
                15000, cookie, headers, token,
                524288, allowAutoRedirect: true, suppressSensitiveLogging: false, applyDnsOverride: applyDnsOverride);
    }
}
