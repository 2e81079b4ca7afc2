using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClipboardElrato.Core.Transport;

/// <summary>The phone-facing channel: <c>POST /v1/&lt;name&gt;</c>, pinned to the endpoint's fingerprint.</summary>
public interface ITransport
{
    /// <summary>Sends a JSON body and reads the JSON answer. An error envelope becomes <paramref name="refuse"/>(code, message).</summary>
    Task<T> CallAsync<T>(TransportEndpoint endpoint, string name, object? body, string? token,
        Func<string, string, Exception> refuse, CancellationToken cancellationToken);

    /// <summary>Streams <paramref name="content"/> as the body with the given headers; reads the JSON answer.</summary>
    Task<T> UploadAsync<T>(TransportEndpoint endpoint, string name, Stream content, IReadOnlyDictionary<string, string> headers,
        string? token, IProgress<long>? progress, Func<string, string, Exception> refuse, CancellationToken cancellationToken);

    /// <summary>Sends a JSON body and hands back the successful answer unread; the caller disposes it.</summary>
    Task<HttpResponseMessage> DownloadAsync(TransportEndpoint endpoint, string name, object? body, string? token,
        Func<string, string, Exception> refuse, CancellationToken cancellationToken);
}

/// <summary>Which hosts a call may reach.</summary>
public enum AddressPolicy
{
    /// <summary>Loopback, link-local, private addresses and <c>*.local</c> names.</summary>
    LocalOrAhead,
}

/// <summary>Host, port and the certificate fingerprint to pin.</summary>
public sealed record TransportEndpoint(string Host, int Port, string Fingerprint);

/// <summary>A call that got no answer. <paramref name="delivery"/> is <c>not_sent</c> when nothing left this machine.</summary>
public sealed class TransportFailure(string code, string stage, string delivery, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Code { get; } = code;
    /// <summary>Where the call failed.</summary>
    public string Stage { get; } = stage;

    /// <summary>True only when the request cannot have reached the phone.</summary>
    public bool IsSafeToRetry { get; } = delivery == "not_sent";
}

/// <summary>The wire's JSON form: snake_case names, nulls left out.</summary>
public static class WireJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
