using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Discovery;
using ClipboardElrato.Core.Pairing;
using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Core.Bridge;

/// <summary>The clipboard exchange with the paired phone over Wi-Fi.</summary>
public sealed partial class ClipboardBridge(ITransport transport, IPairingStore store, IPhoneDiscovery discovery,
    Func<IReadOnlyList<string>>? gateways = null, Func<string, bool>? isLocalNetwork = null)
{
    public Task<bool> CheckDeviceAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<SendDisposition> SendImageAsync(ReadOnlyMemory<byte> png, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<ReceiveResult> ReceiveClipboardAsync(Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<CapabilityOutcome> ShareCapabilitiesAsync(BleCentralAvailability bleCentral, CancellationToken cancellationToken)
        => throw new NotImplementedException();
    public Task<bool> IsPairedPhoneAtAsync(string host, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PhonePlanAnswer> AskPlanAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
}
