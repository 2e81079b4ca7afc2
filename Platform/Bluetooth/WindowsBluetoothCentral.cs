/*
 * Reaches the paired phone over Bluetooth LE: ConnectAsync checks the radio, scans for an
 * advertisement carrying the phone's tag, opens a GATT connection and only after that succeeds
 * swaps it in as the current one, disposing the previous. ExchangeAsync sends one length-prefixed
 * frame as a series of write-with-response chunks and waits while notifications reassemble the
 * answer; a new exchange cancels any earlier waiter on the same connection. The outer lock guards
 * only the current-connection reference, while each Connection has its own lock for answer state
 * shared by the caller, notification and status callbacks. Disposing, or the phone disconnecting,
 * fails a waiting exchange with IOException.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Platform.System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace ClipboardElrato.Platform.Bluetooth;

/// <summary>The PC's Bluetooth LE radio as a GATT central: finds the paired phone's advertisement, writes
/// request frames to the service's write characteristic and gathers answer frames from its notifications.</summary>
public sealed class WindowsBluetoothCentral(BluetoothCapabilityProbe probe) : IBluetoothCentral
{
    /// <summary>How long to listen for the phone's advertisement.</summary>
    private static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Guards only the _connection reference; work on a connection runs outside it.
    /// </summary>
    private readonly Lock _lock = new();
    private Connection? _connection;

    public async Task ConnectAsync(string phoneDeviceId, CancellationToken cancellationToken)
    {
        // Only PoweredOff, Unsupported and Unauthorized stop here; any other availability goes on
        // to the scan.
        switch (await probe.CheckAsync(cancellationToken).ConfigureAwait(false))
        {
            case BleCentralAvailability.PoweredOff:
                throw new BridgeException("BLUETOOTH_POWERED_OFF", "This PC's Bluetooth is off.");
            case BleCentralAvailability.Unsupported or BleCentralAvailability.Unauthorized:
                throw new BridgeException("BLUETOOTH_UNAVAILABLE", "This PC cannot use Bluetooth LE.");
        }
        var (address, type) = await FindAsync(BluetoothGatt.Tag(phoneDeviceId), cancellationToken).ConfigureAwait(false);
        // A null device from Windows is reported as not found.
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address, type).AsTask(cancellationToken).ConfigureAwait(false)
            ?? throw NotFound();
        var connection = new Connection(device);
        try { await connection.OpenAsync(cancellationToken).ConfigureAwait(false); }
        catch
        {
            // A failed open releases the new device and session and rethrows; the existing current
            // connection is left in place.
            connection.Dispose();
            throw;
        }
        Connection? old;
        // Swapped under the lock, disposed outside it, so the old connection's waiting exchange
        // fails with "closed".
        lock (_lock) (old, _connection) = (_connection, connection);
        old?.Dispose();
    }

    public Task<byte[]> ExchangeAsync(byte[] payload, CancellationToken cancellationToken)
    {
        Connection? connection;
        lock (_lock) connection = _connection;
        // With no connection the error comes back as a faulted task, surfacing when the caller
        // awaits.
        return connection?.ExchangeAsync(payload, cancellationToken)
            ?? Task.FromException<byte[]>(new IOException("Not connected."));
    }

    public Task DisconnectAsync()
    {
        Connection? connection;
        // Clears the reference before disposing; with no connection it does nothing.
        lock (_lock) (connection, _connection) = (_connection, null);
        connection?.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>Listens for the advertisement whose manufacturer data carries the phone's tag.</summary>
    private static async Task<(ulong, BluetoothAddressType)> FindAsync(byte[] tag, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the watcher's
        // event callback.
        var found = new TaskCompletionSource<(ulong, BluetoothAddressType)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Active, so the phone's scan response is seen too.
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.Received += (_, args) =>
        {
            // Only manufacturer data under the company id counts, and its bytes must equal the tag
            // exactly; TrySetResult keeps the first match.
            foreach (var data in args.Advertisement.GetManufacturerDataByCompanyId(BluetoothGatt.CompanyId))
            {
                if (data.Data.ToArray().AsSpan().SequenceEqual(tag))
                    found.TrySetResult((args.BluetoothAddress, args.BluetoothAddressType));
            }
        };
        // When the scan stops by itself, Success maps to not found, an unavailable radio to
        // powered off and any other error to unavailable; a stop after the result is set changes
        // nothing.
        watcher.Stopped += (_, args) => found.TrySetException(args.Error switch
        {
            BluetoothError.Success => NotFound(),
            BluetoothError.RadioNotAvailable => new BridgeException("BLUETOOTH_POWERED_OFF", "This PC's Bluetooth is off."),
            _ => new BridgeException("BLUETOOTH_UNAVAILABLE", $"Windows stopped the Bluetooth scan ({args.Error})."),
        });
        watcher.Start();
        // The 10-second wait ends in TimeoutException, reported as not found, while the caller's
        // cancellation passes through; either way the watcher is stopped.
        try { return await found.Task.WaitAsync(ScanTime, cancellationToken).ConfigureAwait(false); }
        catch (TimeoutException) { throw NotFound(); }
        finally { watcher.Stop(); }
    }

    private static BridgeException NotFound() => new("BLUETOOTH_NOT_FOUND", "The paired phone was not found over Bluetooth.");

    /// <summary>One GATT connection to the phone's service; notifications fill the answer being awaited.</summary>
    private sealed class Connection(BluetoothLEDevice device) : IDisposable
    {
        /// <summary>
        /// Guards _answer and _received, which ExchangeAsync, OnValueChanged and Fail touch from
        /// different threads.
        /// </summary>
        private readonly Lock _lock = new();
        private readonly MemoryStream _received = new();
        private GattSession? _session;
        private GattDeviceService? _service;
        private GattCharacteristic? _write;
        private GattCharacteristic? _notify;
        /// <summary>
        /// Null when no exchange is waiting, so notifications that arrive then are dropped.
        /// </summary>
        private TaskCompletionSource<byte[]>? _answer;

        public async Task OpenAsync(CancellationToken cancellationToken)
        {
            device.ConnectionStatusChanged += OnConnectionStatusChanged;
            _session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId).AsTask(cancellationToken).ConfigureAwait(false);
            // Asks Windows to keep the link open between exchanges.
            _session.MaintainConnection = true;
            // Uncached makes Windows ask the phone for its services rather than reuse a stored
            // list; the first matching service is used.
            var services = await device.GetGattServicesForUuidAsync(BluetoothGatt.Service, BluetoothCacheMode.Uncached)
                .AsTask(cancellationToken).ConfigureAwait(false);
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
                throw NotFound();
            _service = services.Services[0];
            _write = await CharacteristicAsync(BluetoothGatt.Write, cancellationToken).ConfigureAwait(false);
            _notify = await CharacteristicAsync(BluetoothGatt.Notify, cancellationToken).ConfigureAwait(false);
            // The handler is attached before notifications are switched on.
            _notify.ValueChanged += OnValueChanged;
            var subscribed = await _notify.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(cancellationToken).ConfigureAwait(false);
            if (subscribed.Status != GattCommunicationStatus.Success)
                throw NotFound();
        }

        public async Task<byte[]> ExchangeAsync(byte[] payload, CancellationToken cancellationToken)
        {
            var answer = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                // A new exchange cancels the previous waiter and empties the buffer, so bytes left
                // over from an earlier answer cannot prefix this one.
                _answer?.TrySetCanceled();
                _answer = answer;
                _received.SetLength(0);
            }
            var frame = BluetoothFrame.Prefixed(payload);
            // A write with response carries at most 512 bytes, and no more than the PDU less its 3-byte header.
            int chunk = Math.Min(512, _session!.MaxPduSize - 3);
            for (int offset = 0; offset < frame.Length; offset += chunk)
            {
                // Each chunk is awaited before the next, so the phone receives them in order.
                var written = await _write!.WriteValueWithResultAsync(frame.AsBuffer(offset, Math.Min(chunk, frame.Length - offset)),
                    GattWriteOption.WriteWithResponse).AsTask(cancellationToken).ConfigureAwait(false);
                if (written.Status != GattCommunicationStatus.Success)
                    throw new IOException($"The phone did not take the write ({written.Status}).");
            }
            // No time limit applies here: the wait ends with the answer, a disconnect, disposal, a
            // newer exchange or the caller's cancellation.
            return await answer.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            // The waiter is woken with the closed error before the handles it depends on are
            // released.
            Fail(new IOException("The Bluetooth connection was closed."));
            device.ConnectionStatusChanged -= OnConnectionStatusChanged;
            if (_notify is not null)
                _notify.ValueChanged -= OnValueChanged;
            _service?.Dispose();
            _session?.Dispose();
            device.Dispose();
        }

        private async Task<GattCharacteristic> CharacteristicAsync(Guid uuid, CancellationToken cancellationToken)
        {
            var found = await _service!.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached)
                .AsTask(cancellationToken).ConfigureAwait(false);
            return found.Status == GattCommunicationStatus.Success && found.Characteristics.Count > 0
                ? found.Characteristics[0] : throw NotFound();
        }

        private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            var bytes = args.CharacteristicValue.ToArray();
            lock (_lock)
            {
                if (_answer is null)
                    return;
                // Notifications are appended until the 4-byte length prefix and the whole payload
                // are present. For a length of 10 arriving as notifications of 6 and 8 bytes, the
                // first leaves 6 < 14 and waits; the second completes with bytes 4 to 13, and any
                // bytes past them are ignored.
                _received.Write(bytes);
                if (_received.Length < 4)
                    return;
                // GetBuffer hands back the underlying array without copying; only its first Length
                // bytes are valid, which the checks above ensure.
                var buffer = _received.GetBuffer();
                int length;
                try { length = BluetoothFrame.Length(buffer.AsSpan(0, 4)); }
                catch (InvalidDataException exception)
                {
                    // A malformed prefix fails this exchange, and later notifications are dropped
                    // until the next one starts.
                    _answer.TrySetException(exception);
                    _answer = null;
                    return;
                }
                if (_received.Length < 4 + length)
                    return;
                _answer.TrySetResult(buffer.AsSpan(4, length).ToArray());
                _answer = null;
            }
        }

        private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // Only the waiting exchange fails; the connection stays current in the central until
            // it is replaced or disconnected.
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                Fail(new IOException("The phone disconnected."));
        }

        private void Fail(Exception exception)
        {
            lock (_lock)
            {
                _answer?.TrySetException(exception);
                _answer = null;
            }
        }
    }
}
