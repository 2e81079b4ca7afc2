namespace ClipboardElrato.Core.Transport;

/// <summary>HTTPS to the phone, trusting only the pinned certificate.</summary>
public sealed class PinnedTransport(AddressPolicy policy) : ITransport
{
    public Task<T> CallAsync<T>(TransportEndpoint endpoint, string name, object? body, string? token,
        Func<string, string, Exception> refuse, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<T> UploadAsync<T>(TransportEndpoint endpoint, string name, Stream content, IReadOnlyDictionary<string, string> headers,
        string? token, IProgress<long>? progress, Func<string, string, Exception> refuse, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<HttpResponseMessage> DownloadAsync(TransportEndpoint endpoint, string name, object? body, string? token,
        Func<string, string, Exception> refuse, CancellationToken cancellationToken) => throw new NotImplementedException();
}
