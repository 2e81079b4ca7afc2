/*
 * Sends each phone call as an HTTPS POST to /v1/<name>, trusting the server's certificate only
 * when its fingerprint equals the endpoint's pin, and refusing the host through AddressCheck
 * before any request is built. CallAsync, UploadAsync and DownloadAsync all build their request
 * with Request and send it through SendAsync, which reuses one HttpClient per normalised pin from
 * a shared concurrent dictionary. An error answer becomes the caller's refuse(code, message),
 * while network errors and timeouts become TransportFailure values whose delivery says whether the
 * request could have reached the phone. CallAsync and DownloadAsync run under a 15-second limit;
 * UploadAsync is bounded only by the caller's token.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;
using ClipboardElrato.Core.Security;

namespace ClipboardElrato.Core.Transport;

/// <summary>HTTPS to the phone, trusting only the pinned certificate.</summary>
public sealed class PinnedTransport(AddressPolicy policy) : ITransport
{
    /// <summary>
    /// Client sets HttpClient.Timeout to infinite, so this limit, applied by WithinCallTimeAsync,
    /// is the only deadline on calls and downloads; uploads get none.
    /// </summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(15);
    /// <summary>One client per pinned fingerprint, so a pooled connection never serves another pin.</summary>
    private readonly ConcurrentDictionary<string, HttpClient> _clients = new();

    public async Task<T> CallAsync<T>(TransportEndpoint endpoint, string name, object? body, string? token,
        Func<string, string, Exception> refuse, CancellationToken cancellationToken)
    {
        using var request = Request(endpoint, name, token);
        // A null body is still sent as the empty JSON object {}.
        request.Content = JsonContent.Create(body ?? new { }, options: WireJson.Options);
        // One timeout for the answer's headers and its body.
        return await WithinCallTimeAsync(endpoint, async limit =>
        {
            using var response = await SendAsync(endpoint, request, refuse, limit);
            return await ReadAsync<T>(response, refuse, limit);
        }, cancellationToken);
    }

    public async Task<T> UploadAsync<T>(TransportEndpoint endpoint, string name, Stream content, IReadOnlyDictionary<string, string> headers,
        string? token, IProgress<long>? progress, Func<string, string, Exception> refuse, CancellationToken cancellationToken)
    {
        using var request = Request(endpoint, name, token);
        request.Content = new ProgressContent(content, progress);
        // TryAddWithoutValidation returns false, and the header is skipped, for a name the request
        // headers cannot hold.
        foreach (var (key, value) in headers)
            request.Headers.TryAddWithoutValidation(key, value);
        using var response = await SendAsync(endpoint, request, refuse, cancellationToken);
        return await ReadAsync<T>(response, refuse, cancellationToken);
    }

    public async Task<HttpResponseMessage> DownloadAsync(TransportEndpoint endpoint, string name, object? body, string? token,
        Func<string, string, Exception> refuse, CancellationToken cancellationToken)
    {
        using var request = Request(endpoint, name, token);
        request.Content = JsonContent.Create(body ?? new { }, options: WireJson.Options);
        // The timeout bounds the wait for the answer's headers; the caller reads the body.
        return await WithinCallTimeAsync(endpoint, limit => SendAsync(endpoint, request, refuse, limit), cancellationToken);
    }

    /// <summary>Runs <paramref name="work"/> within <see cref="CallTimeout"/>; running out is a TIMEOUT failure.</summary>
    private static async Task<T> WithinCallTimeAsync<T>(TransportEndpoint endpoint, Func<CancellationToken, Task<T>> work,
        CancellationToken cancellationToken)
    {
        // The linked source lets either the caller's token or the timer cancel the work.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(CallTimeout);
        try
        {
            return await work(limit.Token);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter tells the two cancellations apart: if the caller cancelled, the exception
            // passes through unchanged; otherwise the timer fired and it becomes a TIMEOUT
            // failure.
            throw Failure(exception, endpoint.Fingerprint);
        }
    }

    private HttpRequestMessage Request(TransportEndpoint endpoint, string name, string? token)
    {
        // A refused host throws here, so its failure is always not_sent.
        AddressCheck.Ensure(policy, endpoint.Host);
        var request = new HttpRequestMessage(HttpMethod.Post, new UriBuilder("https", endpoint.Host, endpoint.Port, "/v1/" + name).Uri);
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>Sends and returns a 2xx answer (headers read, body unread); an error answer becomes refuse(code, message).</summary>
    private async Task<HttpResponseMessage> SendAsync(TransportEndpoint endpoint, HttpRequestMessage request,
        Func<string, string, Exception> refuse, CancellationToken cancellationToken)
    {
        // The callback compares against this normalised value, and the dictionary is keyed by it,
        // so differently written forms of one fingerprint share a client.
        string pin = CertificateFingerprint.Normalise(endpoint.Fingerprint);
        var client = _clients.GetOrAdd(pin, Client);
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, leaving the body for ReadAsync
            // or for DownloadAsync's caller to stream.
            response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Under CallAsync and DownloadAsync this token is the linked limit, so a timer
            // cancellation is rethrown here and WithinCallTimeAsync turns it into TIMEOUT.
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            // An OperationCanceledException the token did not cause, such as the handler's
            // 10-second connect timeout, is mapped by Failure.
            throw Failure(exception, pin);
        }
        if (response.IsSuccessStatusCode)
            return response;
        // The error answer is never returned, so it is disposed here once its body has been read.
        using (response)
        {
            ErrorEnvelope? envelope = null;
            try
            {
                // The envelope is best effort: an unreadable or non-JSON body leaves it null and
                // the status code is used instead.
                envelope = await response.Content.ReadFromJsonAsync<ErrorEnvelope>(WireJson.Options, cancellationToken);
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException or HttpRequestException or IOException)
            {
            }
            // A 409 answer with {"code":"BUSY","message":"m"} gives refuse("BUSY", "m"); a 503
            // with no usable code gives refuse("HTTP_503", "The phone answered 503 Service
            // Unavailable.").
            throw envelope?.Code is { Length: > 0 } code
                ? refuse(code, envelope.Message ?? code)
                : refuse($"HTTP_{(int)response.StatusCode}", $"The phone answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
    }

    private static TransportFailure Failure(Exception exception, string pin)
    {
        // The validation callback's PinMismatch reaches here wrapped in an HttpRequestException,
        // so PinRefused searches the inner chain; any other TLS error falls through to
        // NETWORK_ERROR.
        if (exception is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } && PinRefused(exception))
            return new TransportFailure("CERTIFICATE_PIN_MISMATCH", "tls", "not_sent",
                $"The phone's certificate is not the pinned one ({CertificateProbe.ForDisplay(pin)}).", exception);
        if (exception is OperationCanceledException)
            // A connect timeout (inner TimeoutException) ends before anything is sent.
            return new TransportFailure("TIMEOUT", "request", exception.InnerException is TimeoutException ? "not_sent" : "unknown",
                "The phone did not answer in time.", exception);
        // Failing to connect, resolve the name or complete TLS means no request bytes left; any
        // other error may have happened after sending, so delivery is unknown.
        bool notSent = exception is HttpRequestException
        {
            HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError or HttpRequestError.SecureConnectionError
        };
        return new TransportFailure("NETWORK_ERROR", notSent ? "connect" : "request", notSent ? "not_sent" : "unknown",
            exception.Message, exception);
    }

    private static bool PinRefused(Exception? exception)
    {
        for (; exception is not null; exception = exception.InnerException)
        {
            if (exception is PinMismatch)
                return true;
        }
        return false;
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, Func<string, string, Exception> refuse, CancellationToken cancellationToken)
    {
        try
        {
            return (await response.Content.ReadFromJsonAsync<T>(WireJson.Options, cancellationToken))!;
        }
        catch (JsonException exception)
        {
            throw refuse("INVALID_RESPONSE", exception.Message);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new TransportFailure("NETWORK_ERROR", "response", "unknown", exception.Message, exception);
        }
    }

    /// <summary>
    /// Redirects are off, so an answer cannot send the request to a host AddressCheck never saw.
    /// The callback ignores chain and name errors and trusts the certificate on the pin alone,
    /// throwing on a null certificate or any other fingerprint.
    /// </summary>
    private static HttpClient Client(string pin) => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                certificate is not null && CertificateFingerprint.Of(certificate) == pin ? true : throw new PinMismatch(),
        },
    })
    { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// A private type, so PinRefused recognises only this callback's refusal.
    /// </summary>
    private sealed class PinMismatch() : Exception("certificate pin mismatch");

    private sealed record ErrorEnvelope(string? Code, string? Message);

    /// <summary>Streams the body in chunks, reporting the bytes sent so far.</summary>
    private sealed class ProgressContent(Stream source, IProgress<long>? progress) : HttpContent
    {
        /// <summary>
        /// Reads the source from its current position; with 200,000 bytes to send it reports 81920,
        /// 163840 and then 200000.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            var buffer = new byte[81920];
            long sent = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                progress?.Report(sent += read);
            }
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override bool TryComputeLength(out long length)
        {
            // A seekable source gives its remaining bytes as Content-Length; otherwise the length
            // is unknown and the body is sent chunked.
            length = source.CanSeek ? source.Length - source.Position : -1;
            return source.CanSeek;
        }
    }
}

/// <summary>The one place that decides which hosts a policy lets a call reach.</summary>
internal static class AddressCheck
{
    /// <summary>
    /// Non-IP hosts pass only as valid DNS names ending in .local. Brackets are trimmed first so
    /// "[fe80::1]" parses as an address.
    /// </summary>
    public static bool Allows(AddressPolicy policy, string host)
    {
        if (!IPAddress.TryParse(host.Trim('[', ']'), out var address))
            return host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) && Uri.CheckHostName(host) == UriHostNameType.Dns;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal)
            return true;
        var b = address.GetAddressBytes();
        return b.Length == 4 && (b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254));
    }

    /// <summary>Throws SAME_NETWORK_REQUIRED, before any connection, for a host the policy refuses.</summary>
    public static void Ensure(AddressPolicy policy, string host)
    {
        if (!Allows(policy, host))
            throw new TransportFailure("SAME_NETWORK_REQUIRED", "preflight", "not_sent",
                $"{host} is not on this computer's local network.");
    }
}
