// The phone stand-in's Bluetooth side: the frames the phone app serves over GATT, here on a second loopback TCP port.
// Each connection answers a challenge first (a nonce the PC proves with HMAC-SHA256 of a paired token), then the same calls as HTTPS.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Phone;

public sealed partial class PhoneStandIn
{
    private readonly HashSet<TcpClient> _links = new();
    private TcpListener? _bluetooth;

    /// <summary>Where the Bluetooth frames are served (the loopback radio connects here).</summary>
    public int BluetoothPort { get; private set; }

    partial void AddBluetooth()
    {
        _bluetooth = new TcpListener(IPAddress.Loopback, 0);
        _bluetooth.Start();
        BluetoothPort = ((IPEndPoint)_bluetooth.LocalEndpoint).Port;
        _ = AcceptBluetoothAsync(_bluetooth);
    }

    /// <summary>The phone's Bluetooth turns off: the port closes and open connections drop.</summary>
    public void StopBluetooth()
    {
        lock (_lock)
        {
            _bluetooth?.Stop();
            _bluetooth = null;
            foreach (var link in _links)
                link.Dispose();
            _links.Clear();
        }
    }

    private async Task AcceptBluetoothAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var link = await listener.AcceptTcpClientAsync();
                lock (_lock)
                {
                    if (_bluetooth != listener)
                    {
                        link.Dispose();
                        return;
                    }
                    _links.Add(link);
                }
                _ = ServeBluetoothAsync(link);
            }
        }
        catch (Exception) when (_bluetooth != listener)
        {
            // Stopped.
        }
    }

    private async Task ServeBluetoothAsync(TcpClient link)
    {
        var stream = link.GetStream();
        string nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        string? token = null;
        try
        {
            while (await BluetoothFrame.ReadAsync(stream, CancellationToken.None) is { } frame)
            {
                object reply;
                try
                {
                    var request = JsonSerializer.Deserialize<JsonElement>(frame);
                    var body = request.TryGetProperty("body", out var value) ? value : default;
                    reply = new
                    {
                        Answer = request.GetProperty("call").GetString() switch
                        {
                            "bluetooth/hello" => new { PhoneDeviceId = DeviceId, Nonce = nonce },
                            "bluetooth/auth" => (token = Proven(body.GetProperty("proof").GetString(), nonce)) is null
                                ? throw new PhoneError("NOT_PAIRED", "The proof matches no paired computer.", 401)
                                : new { },
                            var name => await CallAsync(name!, body, token),
                        },
                    };
                }
                catch (PhoneError error)
                {
                    reply = new { error.Code, error.Message };
                }
                await stream.WriteAsync(BluetoothFrame.Prefixed(JsonSerializer.SerializeToUtf8Bytes(reply, WireJson.Options)));
            }
        }
        catch (Exception)
        {
            // The connection dropped or sent what is no frame.
        }
        finally
        {
            lock (_lock)
                _links.Remove(link);
            link.Dispose();
        }
    }

    /// <summary>The paired token whose HMAC of the nonce is the proof, if any.</summary>
    private string? Proven(string? proof, string nonce)
    {
        var given = Encoding.UTF8.GetBytes(proof ?? "");
        lock (_lock)
            return _tokens.FirstOrDefault(token =>
                CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(BluetoothFrame.Proof(token, nonce)), given));
    }
}
