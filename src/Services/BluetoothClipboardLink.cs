using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Bridge;

namespace ClipboardElrato.App.Services;

/// <summary>
/// The router's view of the Bluetooth link to the phone.
/// </summary>
public interface IBluetoothClipboardLink : IClipboardLink, IAsyncDisposable
{
    Task<BluetoothLinkStatus> CheckAsync(CancellationToken cancellationToken = default);
    Task<bool> DisconnectAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Thin adapter: BluetoothLink already has exactly these signatures, this just
/// makes it implement the interface the router takes. No logic of its own.
/// </summary>
public sealed class BluetoothClipboardLink(BluetoothLink link) : IBluetoothClipboardLink
{
    /// <summary>
    /// Each member forwards to the wrapped link unchanged, so results, exceptions and cancellation
    /// reach the router exactly as that link produces them.
    /// </summary>
    public Task<BluetoothLinkStatus> CheckAsync(CancellationToken cancellationToken = default)
        => link.CheckAsync(cancellationToken);

    /// <summary>
    /// The router calls this outside its turn to interrupt an exchange in progress.
    /// </summary>
    public Task<bool> DisconnectAsync(CancellationToken cancellationToken = default)
        => link.DisconnectAsync(cancellationToken);

    public Task<bool> CheckDeviceAsync(CancellationToken cancellationToken = default)
        => link.CheckDeviceAsync(cancellationToken);

    public Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken = default)
        => link.SendTextAsync(text, cancellationToken);

    public Task<SendDisposition> SendImageAsync(ReadOnlyMemory<byte> png, CancellationToken cancellationToken = default)
        => link.SendImageAsync(png, cancellationToken);

    public Task<ReceiveResult> ReceiveClipboardAsync(
        Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage,
        CancellationToken cancellationToken = default)
        => link.ReceiveClipboardAsync(writeText, writeImage, cancellationToken);

    /// <summary>
    /// Disposing this adapter disposes the wrapped link, so the adapter owns it once constructed.
    /// </summary>
    public ValueTask DisposeAsync() => link.DisposeAsync();
}
