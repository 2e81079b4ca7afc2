using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Core.Pairing;

namespace ClipboardElrato.Core.Bluetooth;

/// <summary>The radio: finds the paired phone, exchanges a frame, disconnects.</summary>
public interface IBluetoothCentral
{
}

public sealed class BluetoothLinkOptions
{
    /// <summary>Read on every call: false means the link answers Disabled.</summary>
    public Func<bool> Enabled { get; init; } = () => true;
}

public enum BluetoothLinkState
{
    Ready, Disabled, NotPaired, Unavailable, PoweredOff, NotFound, AuthenticationFailed, Busy, ApprovalChanged, Failed,
    Authenticated = Ready,
}

public sealed record BluetoothLinkStatus(BluetoothLinkState State);

public enum BleCentralAvailability { Unknown, Available, Unsupported, PoweredOff, Unauthorized }

public static class BleCentral
{
    /// <summary>What this PC's Bluetooth offers the phone, given whether Bluetooth is the chosen route.</summary>
    public static BleCentralAvailability ForPhone(BleCentralAvailability availability, bool chosen) => throw new NotImplementedException();
}

/// <summary>The clipboard exchange with the paired phone over Bluetooth LE.</summary>
public sealed class BluetoothLink(IBluetoothCentral central, IPairingStore store, BluetoothLinkOptions options) : IAsyncDisposable
{
    public Task<BluetoothLinkStatus> CheckAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<bool> DisconnectAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<bool> CheckDeviceAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<SendDisposition> SendImageAsync(ReadOnlyMemory<byte> png, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();
    public Task<ReceiveResult> ReceiveClipboardAsync(Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
