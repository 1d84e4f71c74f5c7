using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using dotnet_codex_bootstrapper.Core.Configuration;

namespace dotnet_codex_bootstrapper.Services;

/// <summary>
/// One retrying, host-pinned way to reach the CDN and the runtime's own servers.
/// </summary>
public sealed class CdnClient
{
    private readonly HttpClient Http;

    /// <summary>
    /// Builds a client usable for every call inside a session.
    /// </summary>
    public CdnClient(HttpClient Http, CdnEndpoints Endpoints, RetryPolicy Retry)
    {
        this.Http = Http;
        this.Endpoints = Endpoints;
        this.Retry = Retry;
    }

    public CdnEndpoints Endpoints {get;}

    public RetryPolicy Retry {get;}

    /// <summary>
    /// The shared handler configuration used in session.
    /// </summary>
    public static HttpClient CreateHttpClient()
    {
        // Redirects are followed here without any host check, so SendAsync checks the final
        // address again. More than three hops fails the request.
        var Handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 3,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            AutomaticDecompression = DecompressionMethods.GZip |
                DecompressionMethods.Deflate,
        };

        var Client = new HttpClient(Handler)
        {
            /* Requests time out through their own cancellation tokens, not here. */
            Timeout = Timeout.InfiniteTimeSpan,
        };

        Client.DefaultRequestHeaders.UserAgent.ParseAdd("CodexBootstrapper/1");
        return Client;
    }

    /// <summary>
    /// Fetches a small file whole.
    /// </summary>
    public Task<byte[]> GetBytesAsync(Uri Url, int MaxBytes, CancellationToken Cancel)
        => Retry.RunAsync(async _ =>
        {
            // Created inside the retried lambda, so every attempt gets its own 20 second limit,
            // and the caller's token still ends it early.
            using var Limit = CancellationTokenSource.CreateLinkedTokenSource(Cancel);
            Limit.CancelAfter(SmallRequestTimeout);

            using var Response = await SendAsync(Url, null, Limit.Token);
            await using var Stream = await Response.Content.ReadAsStreamAsync(Limit.Token);

            using var Buffer = new MemoryStream();
            var Chunk = new byte[16384];
            int Read;
            while((Read = await Stream.ReadAsync(Chunk, Limit.Token)) > 0)
            {
                // Checked before writing, so the buffer never holds more than MaxBytes and a body
                // of exactly MaxBytes is accepted. With MaxBytes 20000, the second 16384-byte
                // chunk makes 32768 and throws.
                if(Buffer.Length + Read > MaxBytes)
                {
                    throw new UpdateException("E-NET",
                        "The server response is larger than expected.");
                }
                Buffer.Write(Chunk, 0, Read);
            }

            return Buffer.ToArray();
        }, Cancel, $"GET {Url.AbsolutePath}");

    /// <summary>
    /// The size and MD5 the server reports for a file, without the body.
    /// </summary>
    public Task<RemoteInfo> HeadAsync(Uri Url, CancellationToken Cancel)
        => Retry.RunAsync(async _ =>
        {
            using var Limit = CancellationTokenSource.CreateLinkedTokenSource(Cancel);
            Limit.CancelAfter(SmallRequestTimeout);

            using var Response = await SendAsync(Url, null, Limit.Token, HttpMethod.Head);
            // A missing Content-Length gives -1, the same "size unknown" value FileDownloader
            // takes for ExpectedSize.
            return new RemoteInfo(
                Md5FromETag(Response.Headers.ETag?.Tag),
                Response.Content.Headers.ContentLength ?? -1);
        }, Cancel, $"HEAD {Url.AbsolutePath}");

    /// <summary>
    /// The hex digest carried by an <c>ETag</c>, when there is one.
    /// </summary>
    public static string? Md5FromETag(string? Tag)
    {
        // Only a 32-digit hex tag counts. W/"ABC…" loses its weak prefix and quotes and is
        // lower-cased. Any other tag, or none, gives null.
        var Value = Tag?.Trim();
        if(Value is not null && Value.StartsWith("W/", StringComparison.OrdinalIgnoreCase))
        {
            Value = Value[2..];
        }
        Value = Value?.Trim('"');

        return Value is not null && Value.Length == 32 && Value.All(Uri.IsHexDigit)
            ? Value.ToLowerInvariant()
            : null;
    }

    /// <summary>
    /// Opens the response body for a download, resuming after a byte offset when
    /// <paramref name="RangeFrom"/> is set. The caller owns the stream.
    /// </summary>
    public async Task<HttpResponseMessage> OpenAsync(
        Uri Url, long? RangeFrom, CancellationToken Cancel)
        => await SendAsync(Url, RangeFrom, Cancel);

    /// <summary>
    /// Every request passes here. Hosts are checked before sending and again after redirects.
    /// OpenAsync has no retry, so its callers must retry.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Uri Url, long? RangeFrom,
        CancellationToken Cancel, HttpMethod? Method = null)
    {
        if(!Endpoints.IsAllowed(Url) &&
            !CdnEndpoints.IsAllowedRuntimeUrl(Url.AbsoluteUri) &&
            !CdnEndpoints.IsAllowedNuGetUrl(Url))
        {
            throw new UpdateException("E-NET", "The address is not on the allowed update hosts.");
        }

        using var Request = new HttpRequestMessage(Method ?? HttpMethod.Get, Url);

        // Null or 0 sends a plain request. A positive offset N asks for bytes N onward.
        if(RangeFrom is > 0)
        {
            Request.Headers.Range = new RangeHeaderValue(RangeFrom, null);
        }

        HttpResponseMessage Response;
        try
        {
            // Returns once headers arrive, so the body streams instead of being buffered. The
            // caller disposes the response.
            Response = await Http.SendAsync(Request,
                HttpCompletionOption.ResponseHeadersRead, Cancel);
        }
        catch(HttpRequestException E)
        {
            /* No connection reaches the server. */
            throw new CdnException("The update server could not be reached.", null, E);
        }

        // RequestMessage carries the URI after any redirects, which is the host that actually
        // answered.
        var Final = Response.RequestMessage?.RequestUri ?? Url;
        if(!Endpoints.IsAllowed(Final) &&
            !CdnEndpoints.IsAllowedRuntimeUrl(Final.AbsoluteUri) &&
            !CdnEndpoints.IsAllowedNuGetUrl(Final))
        {
            // The caller never receives this response, so it is disposed here.
            Response.Dispose();
            throw new UpdateException("E-NET", "The update server redirected to a host that is not allowed.");
        }

        if(!Response.IsSuccessStatusCode)
        {
            var Code = (int)Response.StatusCode;
            Response.Dispose();
            throw new CdnException($"The update server answered with HTTP {Code}.", Code);
        }

        return Response;
    }

    /// <summary>
    /// How long a quick request may take.
    /// </summary>
    public static readonly TimeSpan SmallRequestTimeout = TimeSpan.FromSeconds(20);
}
