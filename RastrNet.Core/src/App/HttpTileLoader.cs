/*
 * Downloads one image synchronously through the shared HTTP client and returns its bytes, or null
 * when the response is not a successful image. FetchWmsLayer sends the provider's backend base as
 * Referer. LayerCache calls Fetch directly with each layer's own headers. Failures are logged and
 * turned into null, but exceptions raised after cancellation pass on to the caller.
 */
#nullable enable
using System;
using System.Net.Http;
using System.Threading;
using RastrNet.Core.Models;
using RastrNet.Core.Services;

namespace App
{
    /// <summary>HTTP-загрузка кадров WMS и тайлов; null — сервер не отдал изображение.</summary>
    public static class HttpTileLoader
    {
        public static byte[]? FetchWmsLayer(MapProviderId provider, string url, CancellationToken ct)
        {
            // The Referer is the provider's backend base plus a trailing slash, and the Accept
            // header prefers PNG over other image types.
            return Fetch(url, MapProviders.GetProviderSiteUrls(provider).backendBase + "/", HttpClientFactory.DefaultUserAgent, "image/png,image/*;q=0.8", ct);
        }

        internal static byte[]? Fetch(string url, string? referer, string userAgent, string accept, CancellationToken ct)
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                    req.Headers.TryAddWithoutValidation("Accept", accept);
                    if (!string.IsNullOrEmpty(referer)) req.Headers.TryAddWithoutValidation("Referer", referer);
                    // The async send is blocked on so that callers on worker threads get a plain
                    // return value; the token can still abort the request.
                    using (var resp = HttpClientFactory.Shared.SendAsync(req, ct).GetAwaiter().GetResult())
                    {
                        var type = resp.Content.Headers.ContentType?.MediaType ?? "";
                        // A success status with a non-image type (an HTML error page, for example)
                        // is rejected, and so is any error status. A missing content type becomes
                        // "" and also fails the check.
                        if (!resp.IsSuccessStatusCode || !type.StartsWith("image", StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Write("[Http] " + (int)resp.StatusCode + " " + type + " ← " + url);
                            return null;
                        }
                        return resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // This runs only while the token is not cancelled, so an exception caused by
                // cancellation reaches the caller instead of becoming a null tile.
                Logger.Write("[Http] " + ex.GetType().Name + ": " + ex.Message + " ← " + url);
                return null;
            }
        }
    }
}
