/*
 * Exercises the Wi-Fi clipboard path end to end against the phone that PhoneHarness pairs for each
 * test. The path is a ClipboardRouter fixed on Wi-Fi, whose LAN link wraps a ClipboardBridge over
 * the harness's transport and store, with FakeLink in the Bluetooth place. Tests send, receive and
 * check through the router, drive the phone's user through Run, and read the phone's state back
 * with its show command. Advertised answers every discovery browse with a fixed list and is also
 * used by BluetoothTests. Bridge lets a test swap the discovery, the gateway list and the
 * local-network answer, to steer how the bridge looks for a phone that has moved.
 */
using System.Net;
using System.Net.Sockets;
using ClipboardElrato.App.Services;
using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Core.Discovery;
using ClipboardElrato.Core.Pairing;
using ClipboardElrato.Platform.System;
using Xunit;

namespace ClipboardElrato.Tests;

/// <summary>The clipboard jobs as the App runs them: ClipboardRouter, LanClipboardLink, ClipboardBridge, a paired stand-in.</summary>
public sealed class BridgeTests : IAsyncLifetime
{
    /// <summary>
    /// Eleven bytes, so the phone's show reports "image: 11 bytes".
    /// </summary>
    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3];
    private PhoneHarness _harness = null!;
    private ClipboardRouter _router = null!;

    public async Task InitializeAsync()
    {
        _harness = await PhoneHarness.PairAsync();
        _router = Router(Bridge(new Advertised()));
    }

    public async Task DisposeAsync()
    {
        await _router.DisposeAsync();
        await _harness.DisposeAsync();
    }

    internal sealed class Advertised(params AdvertisedPhone[] phones) : IPhoneDiscovery
    {
        /// <summary>
        /// Ignores the duration and the token and returns the same phones on every browse, so
        /// discovery finishes at once.
        /// </summary>
        public Task<IReadOnlyList<AdvertisedPhone>> BrowseAsync(TimeSpan duration, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<AdvertisedPhone>>(phones);
    }

    /// <summary>
    /// Without arguments, the gateways are none and every address counts as local network; both are
    /// lambdas, so the bridge gets these answers each time it asks.
    /// </summary>
    private ClipboardBridge Bridge(IPhoneDiscovery discovery, IReadOnlyList<string>? gateways = null, bool local = true)
        => new(_harness.Transport, _harness.Store, discovery, gateways: () => gateways ?? [], isLocalNetwork: _ => local);

    private static ClipboardRouter Router(ClipboardBridge bridge)
        => new(new LanClipboardLink(bridge), new FakeLink(), chosen: () => ClipboardTransport.Wifi);

    [Fact]
    public async Task SentTextAndImageArriveOnThePhoneLockedWhileLocked()
    {
        Assert.Equal(SendDisposition.Delivered, await _router.SendTextAsync("hello"));
        Assert.Equal(SendDisposition.Delivered, await _router.SendImageAsync(Png));
        _harness.Phone.Run("lock");
        Assert.Equal(SendDisposition.Locked, await _router.SendTextAsync("while locked"));
        Assert.StartsWith("text: hello\nimage: 11 bytes\ntext: while locked", _harness.Phone.Run("show"));
    }

    [Fact]
    public async Task PhoneRefusalsComeBackAsBridgeExceptions()
    {
        async Task<string> Refused(Func<Task> send) => (await Assert.ThrowsAsync<BridgeException>(send)).Code;
        // 1366 Hangul syllables, each three bytes in UTF-8 and 4098 bytes in all; the phone
        // refuses this as CLIPBOARD_TOO_LARGE.
        Assert.Equal("CLIPBOARD_TOO_LARGE", await Refused(() => _router.SendTextAsync(new string('가', 1366))));
        // Without a pairing, the send is refused as NOT_PAIRED and the check reports the phone as
        // unreachable.
        _harness.Store.DeletePairing();
        Assert.Equal("NOT_PAIRED", await Refused(() => _router.SendTextAsync("hello")));
        Assert.False((await _router.CheckAsync()).Reachable);
    }

    [Fact]
    public async Task ReceiveWritesThroughTheCallbacksAndAcknowledges()
    {
        var written = new List<object>();
        Task<ReceiveResult> Receive(Action? during = null) => _router.ReceiveAsync(
            (text, _) => { written.Add(text); during?.Invoke(); return Task.CompletedTask; },
            (png, _) => { written.Add(png); return Task.CompletedTask; });

        var nothing = await Receive();
        Assert.False(nothing.HasText || nothing.HasImage);

        _harness.Phone.Run("copy from phone");
        // The phone's user copies again while the PC writes: confirmed, and the newer one waits.
        var first = await Receive(() => _harness.Phone.Run("copy newer"));
        // The first receive says a newer copy is pending; the second takes that copy and reports
        // plain clipboard_written.
        Assert.Equal(("clipboard_written_newer_pending", "from phone", true), Read(first));
        Assert.Equal(("clipboard_written", "newer", true), Read(await Receive()));
        Assert.Equal(["from phone", "newer"], written);

        // An image copy goes through a file in the phone's folder named in the copy-image command;
        // the image callback then gets the same 11 bytes.
        string file = Path.Combine(_harness.Phone.Folder, "clip.png");
        await File.WriteAllBytesAsync(file, Png);
        _harness.Phone.Run($"copy-image {file}");
        var image = await Receive();
        Assert.True(image.HasImage && !image.HasText && image.Status == "clipboard_written");
        Assert.Equal(Png, written[^1]);
    }

    private static (string, string, bool) Read(ReceiveResult result) => (result.Status, result.Text, result.HasText);

    [Fact]
    public async Task ReceiveFailuresInTheCallbackOrTheAckAreTheCallersToSee()
    {
        _harness.Phone.Run("copy from phone");
        var refused = new InvalidOperationException("clipboard busy");
        // The exception from the write callback comes out unchanged, and the copy is left
        // unacknowledged, so the next receive gets it again.
        Assert.Same(refused, await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _router.ReceiveAsync((_, _) => throw refused, (_, _) => Task.CompletedTask)));
        // Not acknowledged, so it is still there; this time the phone goes away before the ack.
        var result = await _router.ReceiveAsync(async (_, _) => await _harness.Phone.DisposeAsync(), (_, _) => Task.CompletedTask);
        // The write succeeded but the ack could not reach the phone, so the result reports
        // unconfirmed rather than throwing.
        Assert.Equal(("clipboard_written_unconfirmed", "from phone", true), Read(result));
    }

    [Fact]
    public async Task PlanIsTheFreePlanAndCapabilitiesReachThePhone()
    {
        var answer = await _router.AskPlanAsync();
        // The plan comes back Answered, with the values this phone reports.
        Assert.Equal(new PhonePlanAnswer(PhonePlanStatus.Answered, new PhonePlan(false, 1, 1)), answer);
        Assert.Equal(CapabilityOutcome.Reported, await _router.ReportCapabilitiesAsync(BleCentralAvailability.PoweredOff));
        // The reported availability appears at the end of the phone's show, spelled powered_off.
        Assert.EndsWith("ble_central: powered_off", _harness.Phone.Run("show"));
    }

    [Fact]
    public async Task CheckAndWatchdogGoFromConnectedToDisconnectedWhenThePhoneStops()
    {
        var watchdog = new ConnectionWatchdog();
        async Task<ConnectionState> Tick()
        {
            // Asking for an immediate check makes each Tick run the router's check.
            watchdog.RequestImmediateCheck();
            var tick = await watchdog.TickAsync(async token => (await _router.CheckAsync(token)).Reachable, CancellationToken.None);
            return tick.State;
        }

        Assert.Equal(ConnectionState.Connected, await Tick());
        await _harness.Phone.DisposeAsync();
        // One failed check is not enough: after the phone stops, the first tick still reports
        // Connected and only the second reports Disconnected.
        Assert.Equal(ConnectionState.Connected, await Tick());
        Assert.Equal(ConnectionState.Disconnected, await Tick());
    }

    [Fact]
    public async Task PhoneFoundAtANewAddressIsSaved()
    {
        var phone = _harness.Phone;
        // The old address takes the connection but never answers: the heartbeat's deadline must still leave time to look elsewhere.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // moved points the pairing at the silent listener, while discovery advertises the phone's
        // real port.
        var moved = _harness.Device with { Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        DiscoveryEndpoint[] endpoints = [new("127.0.0.1", phone.Port)];
        var discovery = new Advertised(new AdvertisedPhone(phone.DeviceId, phone.Name, phone.Fingerprint, endpoints));

        _harness.Store.SavePairing(moved);
        // The watchdog's check finds the phone through discovery and saves its real address, so
        // the stored pairing is the original device again.
        var tick = await new ConnectionWatchdog().TickAsync(Bridge(discovery).CheckDeviceAsync, CancellationToken.None);
        Assert.Equal(ConnectionState.Connected, tick.State);
        Assert.Equal(_harness.Device, _harness.Store.Pairing);
        listener.Stop();
        _harness.Store.SavePairing(moved);
        // With the listener gone and local set to false, the check fails and the moved address
        // stays saved.
        Assert.False(await Bridge(discovery, local: false).CheckDeviceAsync(CancellationToken.None));
        Assert.Equal(moved, _harness.Store.Pairing);

        // On the phone's hotspot: the default gateway is the phone.
        _harness.Store.SavePairing(_harness.Device with { Host = "phone.invalid" });
        var bridge = Bridge(new Advertised(), gateways: ["127.0.0.1"]);
        Assert.True(await Router(bridge).IsPhoneAtAsync("127.0.0.1"));
        Assert.True((await Router(bridge).CheckAsync()).Reachable);
        Assert.Equal(_harness.Device, _harness.Store.Pairing);
    }
}
