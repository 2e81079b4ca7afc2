/*
 * Drives the Bluetooth side of ClipboardRouter against the phone that PhoneHarness pairs for each
 * test. The router joins a Bluetooth link that reaches the phone's Bluetooth port through
 * LoopbackBluetoothCentral and a Wi-Fi link that goes through ClipboardBridge to the same phone.
 * The field _chosen is read through lambdas by both the router's transport choice and the link's
 * Enabled option, so a test switches transports just by assigning it. Results are read back from
 * the phone with its show command. Stalling wraps the loopback radio and holds one clipboard
 * exchange open, so an interrupt can be seen while a call is in flight.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ClipboardElrato.App.Services;
using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Core.Transport;
using ClipboardElrato.Phone;
using ClipboardElrato.Platform.System;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace ClipboardElrato.Tests;

/// <summary>Bluetooth as the App runs it: ClipboardRouter, BluetoothClipboardLink, BluetoothLink and the loopback
/// radio to a paired stand-in, beside the Wi-Fi link to the same stand-in.</summary>
public sealed class BluetoothTests : IAsyncLifetime
{
    private PhoneHarness _harness = null!;
    /// <summary>
    /// Starts at Bluetooth; tests that need Wi-Fi or Automatic assign it before their calls.
    /// </summary>
    private ClipboardTransport _chosen = ClipboardTransport.Bluetooth;
    /// <summary>
    /// Set by Router each time it builds a router, so it names the link of the most recently built
    /// one; the interrupt test builds a second router and then reaches that router's link through
    /// this field.
    /// </summary>
    private IBluetoothClipboardLink _bluetooth = null!;
    private ClipboardRouter _router = null!;

    public async Task InitializeAsync()
    {
        _harness = await PhoneHarness.PairAsync();
        _router = Router(new LoopbackBluetoothCentral(_harness.Phone.BluetoothPort));
    }

    public async Task DisposeAsync()
    {
        await _router.DisposeAsync();
        await _harness.DisposeAsync();
    }

    /// <summary>Joined as AppServices joins them; the clock stands still, so Wi-Fi probes come only when asked.</summary>
    private ClipboardRouter Router(IBluetoothCentral radio)
    {
        // Enabled is a lambda over _chosen, so the link turns Disabled as soon as a test picks
        // Wi-Fi, without being rebuilt.
        _bluetooth = new BluetoothClipboardLink(new BluetoothLink(radio, _harness.Store, new BluetoothLinkOptions
        {
            Enabled = () => _chosen is ClipboardTransport.Bluetooth or ClipboardTransport.Automatic,
        }));
        var bridge = new ClipboardBridge(_harness.Transport, _harness.Store, new BridgeTests.Advertised());
        // Both links share _harness.Store, so changing the saved pairing or token in a test
        // affects the Wi-Fi side and the Bluetooth side alike.
        return new ClipboardRouter(new LanClipboardLink(bridge), _bluetooth, () => _chosen, new FakeTimeProvider());
    }

    /// <summary>
    /// The phone's show lists what reached it as lines such as "text: ..." and "image: N bytes",
    /// and ends with its reported ble_central state; tests match its start or its end.
    /// </summary>
    private string Shown() => _harness.Phone.Run("show");

    [Fact]
    public async Task ChosenBluetoothChecksSendsAndReceives()
    {
        // With Bluetooth chosen and the pairing's token valid, the check reports the Bluetooth
        // transport as reachable, authenticated and with the central available.
        var check = await _router.CheckAsync();
        Assert.Equal((ClipboardTransport.Bluetooth, true, BluetoothLinkState.Authenticated, BleCentralAvailability.Available),
            (check.Transport, check.Reachable, check.Bluetooth, check.Availability));
        Assert.Equal(SendDisposition.Delivered, await _router.SendTextAsync("over the air"));
        // Locking makes the next send come back as Locked instead of throwing, yet the image still
        // appears in show as "image: 8 bytes".
        _harness.Phone.Run("lock");
        Assert.Equal(SendDisposition.Locked, await _router.SendImageAsync(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }));
        Assert.StartsWith("text: over the air\nimage: 8 bytes", Shown());

        _harness.Phone.Run("copy from the phone");
        var written = new List<string>();
        Task<ReceiveResult> Receive() => _router.ReceiveAsync((text, _) => { written.Add(text); return Task.CompletedTask; },
            (_, _) => Task.CompletedTask);
        // The first receive writes the phone's copied text through the text callback; the second
        // finds nothing new, so the copy is taken only once.
        var received = await Receive();
        Assert.Equal(("clipboard_written", "from the phone"), (received.Status, received.Text));
        Assert.False((await Receive()).HasText);
        Assert.Equal(["from the phone"], written);

        // What the window reports to the phone while Bluetooth is chosen, and when it is not.
        await _router.ReportCapabilitiesAsync(BleCentral.ForPhone(BleCentralAvailability.Available, true));
        Assert.EndsWith("ble_central: available", Shown());
        Assert.Equal(BleCentralAvailability.Unknown, BleCentral.ForPhone(BleCentralAvailability.Available, false));
    }

    [Fact]
    public async Task RefusalsBeforeTheCallLeaveNothingOnThePhone()
    {
        // Every refusal here happens before anything is sent, so the TransportFailure must say the
        // call is safe to retry.
        async Task<string> NotSent()
        {
            var failure = await Assert.ThrowsAsync<TransportFailure>(() => _router.SendTextAsync("never"));
            Assert.True(failure.IsSafeToRetry);
            return failure.Code;
        }
        string token = _harness.Token;
        // A token that differs from the pairing's fails the send as
        // BLUETOOTH_AUTHENTICATION_FAILED, and the next check reports AuthenticationFailed.
        _harness.Store.SaveToken(_harness.Device.GrantId, "not the pairing's token");
        Assert.Equal("BLUETOOTH_AUTHENTICATION_FAILED", await NotSent());
        Assert.Equal(BluetoothLinkState.AuthenticationFailed, (await _router.CheckAsync()).Bluetooth);

        _harness.Store.SaveToken(_harness.Device.GrantId, token);
        // Restores the token but gives the pairing a new device id, so the phone that answers is
        // not the paired one.
        _harness.Store.SavePairing(_harness.Device with { PhoneDeviceId = Guid.NewGuid().ToString() });
        Assert.Equal("BLUETOOTH_OTHER_PHONE", await NotSent());
        _harness.Store.DeletePairing();
        Assert.Equal("BLUETOOTH_NOT_PAIRED", await NotSent());

        _harness.Store.SavePairing(_harness.Device);
        // With Wi-Fi chosen, Enabled is false: the link reports Disabled and refuses with a
        // BridgeException rather than a TransportFailure.
        _chosen = ClipboardTransport.Wifi;
        Assert.Equal(BluetoothLinkState.Disabled, (await _bluetooth.CheckAsync()).State);
        Assert.Equal("BLUETOOTH_DISABLED", (await Assert.ThrowsAsync<BridgeException>(() => _bluetooth.SendTextAsync("never"))).Code);
        // None of the refused sends reached the phone.
        Assert.DoesNotContain("never", Shown());
    }

    [Fact]
    public async Task AutomaticCarriesOnOverWhicheverSideStillAnswers()
    {
        _chosen = ClipboardTransport.Automatic;
        // Binding to port 0 lets the OS pick a free port; stopping the listener right away leaves
        // a port where nothing listens, for the Wi-Fi pairing to point at.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int nothingThere = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Wi-Fi does not reach the phone: Bluetooth carries.
        _harness.Store.SavePairing(_harness.Device with { Port = nothingThere });
        // Automatic settles on Bluetooth while Wi-Fi cannot reach the phone.
        Assert.Equal((ClipboardTransport.Bluetooth, true), Read(await _router.CheckAsync()));
        await _router.SendTextAsync("by bluetooth");
        // Awaits the router's pending Wi-Fi check so that it is finished before the pairing is
        // changed back.
        await _router.PendingWiFiCheck;

        // Wi-Fi is back and the phone's Bluetooth goes off: the call in flight may have left, so it is not
        // a not-sent failure; the next check settles on Wi-Fi.
        _harness.Store.SavePairing(_harness.Device);
        _harness.Phone.StopBluetooth();
        // After this the phone's radio is gone for good, which is why the link's own check later
        // reports NotFound.
        Assert.Equal("BLUETOOTH_DISCONNECTED", (await Assert.ThrowsAsync<BridgeException>(() => _router.SendTextAsync("lost"))).Code);
        Assert.Equal((ClipboardTransport.Wifi, true), Read(await _router.CheckAsync()));
        await _router.SendTextAsync("by wi-fi");
        Assert.StartsWith("text: by bluetooth\ntext: by wi-fi\n", Shown());
        Assert.Equal(BluetoothLinkState.NotFound, (await _bluetooth.CheckAsync()).State);
    }

    private static (ClipboardTransport, bool) Read(LinkCheck check) => (check.Transport, check.Reachable);

    [Fact]
    public async Task InterruptEndsACallInFlightAndTheNextOneConnectsAgain()
    {
        // Stalling holds the first clipboard/send exchange open; the send is started here but not
        // awaited.
        var radio = new Stalling(_harness.Phone.BluetoothPort);
        await using var router = Router(radio);
        var send = router.SendTextAsync("held");
        // Waits until the exchange is really held, with a 10-second limit so a broken run fails
        // instead of hanging.
        await radio.Stalled.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The interrupt ends the held exchange, so the pending send fails as
        // BLUETOOTH_DISCONNECTED, while the next send connects again and is delivered.
        await router.InterruptBluetoothAsync();
        Assert.Equal("BLUETOOTH_DISCONNECTED", (await Assert.ThrowsAsync<BridgeException>(() => send)).Code);
        Assert.Equal(SendDisposition.Delivered, await router.SendTextAsync("again"));
        // _bluetooth still names this router's link, because Router set it; once the router is
        // disposed, that link refuses with BLUETOOTH_SHUTTING_DOWN.
        await router.DisposeAsync();
        Assert.Equal("BLUETOOTH_SHUTTING_DOWN", (await Assert.ThrowsAsync<BridgeException>(() => _bluetooth.SendTextAsync("late"))).Code);
    }

    /// <summary>The loopback radio, except that the first clipboard frame's answer waits until a disconnect.</summary>
    private sealed class Stalling(int port) : IBluetoothCentral
    {
        private readonly LoopbackBluetoothCentral _radio = new(port);
        private readonly CancellationTokenSource _dropped = new();
        public TaskCompletionSource Stalled { get; } = new();

        public Task ConnectAsync(string phoneDeviceId, CancellationToken cancellationToken)
            => _radio.ConnectAsync(phoneDeviceId, cancellationToken);

        public async Task<byte[]> ExchangeAsync(byte[] payload, CancellationToken cancellationToken)
        {
            // Once the stall has happened, and for any payload that is not a clipboard/send frame,
            // it passes straight through, so the frames before the held one still get answers.
            if (Stalled.Task.IsCompleted || !Encoding.UTF8.GetString(payload).Contains("clipboard/send"))
                return await _radio.ExchangeAsync(payload, cancellationToken);
            // Either the caller's token or a disconnect ends the wait; Task.Delay then throws an
            // OperationCanceledException, so the empty return is never reached.
            using var either = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _dropped.Token);
            // Signals the test before waiting, so the test interrupts only once the frame is
            // really held.
            Stalled.SetResult();
            await Task.Delay(Timeout.Infinite, either.Token);
            return [];
        }

        public Task DisconnectAsync()
        {
            // Only a disconnect after the stall cancels; disconnects before it leave _dropped
            // untouched, so the later stall can still wait.
            if (Stalled.Task.IsCompleted)
                _dropped.Cancel();
            return _radio.DisconnectAsync();
        }
    }
}
