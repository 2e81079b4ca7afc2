using System.Text.Json;
using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Discovery;
using ClipboardElrato.Core.Pairing;
using ClipboardElrato.Core.Security;
using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Core.Bridge;

/// <summary>The clipboard exchange with the paired phone over Wi-Fi.</summary>
public sealed partial class ClipboardBridge(ITransport transport, IPairingStore store, IPhoneDiscovery discovery,
    Func<IReadOnlyList<string>>? gateways = null, Func<string, bool>? isLocalNetwork = null) : IPhoneCalls
{
    /// <summary>How long a lost phone is looked for among advertised phones.</summary>
    private static readonly TimeSpan BrowseTime = TimeSpan.FromSeconds(2);

    /// <summary>How long one address may take to answer, so the next is still tried within the watchdog's deadline.</summary>
    private static readonly TimeSpan AnswerTime = TimeSpan.FromSeconds(3);

    /// <summary>The phone's error envelope as the caller sees it.</summary>
    private static readonly Func<string, string, Exception> Refuse = (code, message) => new BridgeException(code, message);

    /// <summary>True when the paired phone answers; else it is looked for at a new address, which is then saved.</summary>
    public async Task<bool> CheckDeviceAsync(CancellationToken cancellationToken)
    {
        if (store.LoadPaired() is not (var device, var token))
            return false;
        if (await AnswersAsync(device, device.Endpoint, token, cancellationToken))
            return true;
        foreach (var endpoint in await ElsewhereAsync(device, cancellationToken))
        {
            if (!await AnswersAsync(device, endpoint, token, cancellationToken))
                continue;
            // Not over a Forget or a new pairing made meanwhile.
            if (store.LoadPairing()?.GrantId == device.GrantId)
                store.SavePairing(device with { Host = endpoint.Host, Port = endpoint.Port });
            return true;
        }
        return false;
    }

    public Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken)
        => ClipboardCalls.SendAsync(this, new { Text = text }, cancellationToken);

    public Task<SendDisposition> SendImageAsync(ReadOnlyMemory<byte> png, CancellationToken cancellationToken)
        => ClipboardCalls.SendAsync(this, new { ImagePng = png.ToArray() }, cancellationToken);

    public Task<ReceiveResult> ReceiveClipboardAsync(Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage, CancellationToken cancellationToken)
        => ClipboardCalls.ReceiveAsync(this, writeText, writeImage, cancellationToken);

    /// <summary>Tells the phone what Bluetooth this PC offers.</summary>
    public async Task<CapabilityOutcome> ShareCapabilitiesAsync(BleCentralAvailability bleCentral, CancellationToken cancellationToken)
    {
        await CallAsync<JsonElement>("capabilities",
            new { BleCentral = JsonNamingPolicy.SnakeCaseLower.ConvertName(bleCentral.ToString()) }, cancellationToken);
        return CapabilityOutcome.Reported;
    }

    /// <summary>Whether <paramref name="host"/> (at the paired port) is the paired phone.</summary>
    public Task<bool> IsPairedPhoneAtAsync(string host, CancellationToken cancellationToken)
    {
        var (device, token) = Paired();
        return AnswersAsync(device, device.Endpoint with { Host = host }, token, cancellationToken);
    }

    public async Task<PhonePlanAnswer> AskPlanAsync(CancellationToken cancellationToken)
        => new(PhonePlanStatus.Answered, await CallAsync<PhonePlan>("plan", null, cancellationToken));

    /// <summary>The pairing and its token; NOT_PAIRED without them.</summary>
    private (PairedDevice Device, string Token) Paired()
        => store.LoadPaired() ?? throw new BridgeException("NOT_PAIRED", "This computer is not paired with a phone.");

    /// <summary>One JSON call to the paired phone; refusals come back as <see cref="BridgeException"/>.</summary>
    Task<T> IPhoneCalls.CallAsync<T>(string name, object? body, CancellationToken cancellationToken)
        => CallAsync<T>(name, body, cancellationToken);

    private Task<T> CallAsync<T>(string name, object? body, CancellationToken cancellationToken)
    {
        var (device, token) = Paired();
        return transport.CallAsync<T>(device.Endpoint, name, body, token, Refuse, cancellationToken);
    }

    /// <summary>Whether the phone at <paramref name="endpoint"/> is the paired one. No answer is false.</summary>
    private async Task<bool> AnswersAsync(PairedDevice device, TransportEndpoint endpoint, string token, CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(AnswerTime);
        try
        {
            var answer = await transport.CallAsync<DeviceAnswer>(endpoint, "device/check", null, token, Refuse, limit.Token);
            return answer.PhoneDeviceId == device.PhoneDeviceId;
        }
        catch (Exception exception) when (exception is BridgeException or TransportFailure
            || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return false;
        }
    }

    /// <summary>Where else the paired phone may be: its advertisements, then the default gateways (its hotspot).</summary>
    private async Task<List<TransportEndpoint>> ElsewhereAsync(PairedDevice device, CancellationToken cancellationToken)
    {
        IReadOnlyList<AdvertisedPhone> phones = [];
        try { phones = await discovery.BrowseAsync(BrowseTime, cancellationToken); }
        catch (Exception) when (!cancellationToken.IsCancellationRequested) { }
        var found = phones
            .Where(phone => string.Equals(phone.DeviceId, device.PhoneDeviceId, StringComparison.OrdinalIgnoreCase)
                && CertificateFingerprint.Normalise(phone.Fingerprint) == device.Fingerprint)
            .SelectMany(phone => phone.Endpoints).Select(e => device.Endpoint with { Host = e.Host, Port = e.Port })
            .Concat((gateways?.Invoke() ?? []).Select(host => device.Endpoint with { Host = host }));
        return found.Where(e => e != device.Endpoint && (isLocalNetwork?.Invoke(e.Host) ?? true)).Distinct().ToList();
    }

    private sealed record DeviceAnswer(string PhoneDeviceId);
}
