// A stand-in for the PC's Bluetooth radio: carries BluetoothLink's frames over a loopback TCP port to the phone
// stand-in's Bluetooth side, where WindowsBluetoothCentral would use GATT. Compiled into the tests.
using System.Net;
using System.Net.Sockets;
using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Bridge;

namespace ClipboardElrato.Phone;

public sealed class LoopbackBluetoothCentral(int port) : IBluetoothCentral
{
    private readonly Lock _lock = new();
    private TcpClient? _client;

    /// <summary>The port is the phone: nothing listening there is a phone not found.</summary>
    public async Task ConnectAsync(string phoneDeviceId, CancellationToken cancellationToken)
    {
        var client = new TcpClient();
        try { await client.ConnectAsync(IPAddress.Loopback, port, cancellationToken); }
        catch (SocketException exception)
        {
            client.Dispose();
            throw new BridgeException("BLUETOOTH_NOT_FOUND", "Nothing answers on the Bluetooth port.", exception);
        }
        TcpClient? old;
        lock (_lock) (old, _client) = (_client, client);
        old?.Dispose();
    }

    public async Task<byte[]> ExchangeAsync(byte[] payload, CancellationToken cancellationToken)
    {
        TcpClient? client;
        lock (_lock) client = _client;
        var stream = client?.GetStream() ?? throw new IOException("Not connected.");
        await stream.WriteAsync(BluetoothFrame.Prefixed(payload), cancellationToken);
        return await BluetoothFrame.ReadAsync(stream, cancellationToken) ?? throw new IOException("The phone closed the connection.");
    }

    public Task DisconnectAsync()
    {
        TcpClient? client;
        lock (_lock) (client, _client) = (_client, null);
        client?.Dispose();
        return Task.CompletedTask;
    }
}
