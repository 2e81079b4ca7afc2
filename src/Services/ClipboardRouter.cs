using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Core.Transport;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.App.Services;

/// <summary>
/// Decides whether each clipboard action goes over Wi-Fi or Bluetooth.
///
/// A manual choice is used as it stands. The automatic choice tries Wi-Fi first and
/// falls back to Bluetooth. While Bluetooth carries, Wi-Fi is probed at most every
/// WiFiProbeInterval, and a probe that reaches the phone switches back to Wi-Fi.
/// Requests are served one at a time.
/// </summary>
public sealed class ClipboardRouter : IAsyncDisposable
{
    /// <summary>
    /// How often Wi-Fi is probed while Bluetooth carries under the automatic choice.
    /// </summary>
    public static readonly TimeSpan WiFiProbeInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long a Wi-Fi answer from a probe that could not take the turn still switches
    /// the next request back to Wi-Fi.
    /// </summary>
    public static readonly TimeSpan WiFiAnswerLifetime = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Bluetooth failure codes that mean nothing of the message reached the phone.
    /// Such a failure is reported as not sent.
    /// </summary>
    private static readonly HashSet<string> NothingLeftThisMachine = new(StringComparer.Ordinal)
    {
        "BLUETOOTH_NOT_PAIRED", "BLUETOOTH_UNAVAILABLE", "BLUETOOTH_POWERED_OFF",
        "BLUETOOTH_BUSY", "BLUETOOTH_NOT_FOUND", "BLUETOOTH_OTHER_PHONE",
        "BLUETOOTH_AUTHENTICATION_FAILED",
    };

    private readonly ILanClipboardLink _lan;
    private readonly IBluetoothClipboardLink _bluetooth;
    private readonly Func<ClipboardTransport> _chosen;
    private readonly TimeProvider _time;

    /// <summary>
    /// Guards the automatic routing state: the active route, the probe
    /// timestamps and the probe in flight.
    /// </summary>
    private readonly Lock _automatic = new();

    /// <summary>
    /// Lets one request use the links at a time. A probe takes it only
    /// when it is free.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// _probe keeps the last probe's task after it ends; _probing says whether one is still
    /// running.
    /// </summary>
    private Task _probe = Task.CompletedTask;
    private bool _probing;
    private ClipboardTransport _active = ClipboardTransport.Wifi;
    private DateTimeOffset? _lastProbe;
    private DateTimeOffset? _wifiAnswered;
    private readonly CancellationTokenSource _lifetime = new();

    private int _disposed;

    public ClipboardRouter(
        ILanClipboardLink lan,
        IBluetoothClipboardLink bluetooth,
        Func<ClipboardTransport> chosen,
        TimeProvider? time = null)
    {
        _lan = lan ?? throw new ArgumentNullException(nameof(lan));
        _bluetooth = bluetooth ?? throw new ArgumentNullException(nameof(bluetooth));
        _chosen = chosen ?? throw new ArgumentNullException(nameof(chosen));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// The transport an action will actually use right now - a manual choice as it
    /// stands, or the active route under the automatic choice, so it is never handed
    /// to a caller as Automatic.
    /// </summary>
    public ClipboardTransport Transport
    {
        get
        {
            ClipboardTransport chosen = Chosen();
            if (chosen != ClipboardTransport.Automatic) return chosen;
            using (_automatic.EnterScope()) return _active;
        }
    }

    /// <summary>
    /// The latest Wi-Fi probe, or a completed task when none has run yet. Lets a
    /// caller wait for a probe to finish.
    /// </summary>
    public Task PendingWiFiCheck
    {
        get { using (_automatic.EnterScope()) return _probe; }
    }

    /// <summary>
    /// A new run is Wi-Fi's turn again: what carried before is not assumed to carry now.
    /// </summary>
    public void StartAutomaticOver()
    {
        using (_automatic.EnterScope())
        {
            // The next automatic request uses Wi-Fi directly, and no probe is due until Bluetooth
            // carries again.
            _active = ClipboardTransport.Wifi;
            _lastProbe = null;
            _wifiAnswered = null;
        }
    }

    /// <summary>
    /// Forgets the last probe and any remembered Wi-Fi answer, and probes Wi-Fi
    /// again if a probe is due.
    /// </summary>
    public void AskWiFiAgainSoon()
    {
        using (_automatic.EnterScope())
        {
            _lastProbe = null;
            _wifiAnswered = null;
        }
        ProbeWiFiIfDue();
    }

    public Task<LinkCheck> CheckAsync(CancellationToken cancellationToken = default)
        => InTurnAsync(async (transport, token) =>
            Chosen() == ClipboardTransport.Automatic
                ? await CheckAutomaticallyAsync(token).ConfigureAwait(false)
                : await CheckOverAsync(transport, token).ConfigureAwait(false),
            cancellationToken);

    public Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken = default)
        => InTurnAsync((transport, token) => ClassifiedAsync(transport, () => Link(transport).SendTextAsync(text, token)),
            cancellationToken);

    public Task<SendDisposition> SendImageAsync(ReadOnlyMemory<byte> png, CancellationToken cancellationToken = default)
        => InTurnAsync((transport, token) => ClassifiedAsync(transport, () => Link(transport).SendImageAsync(png, token)),
            cancellationToken);

    public Task<ReceiveResult> ReceiveAsync(
        Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage,
        CancellationToken cancellationToken = default)
        => InTurnAsync((transport, token) => Link(transport).ReceiveClipboardAsync(writeText, writeImage, token), cancellationToken);

    /// <summary>
    /// Reports this machine's capabilities over Wi-Fi, in turn with other requests.
    /// </summary>
    public Task<CapabilityOutcome> ReportCapabilitiesAsync(
        BleCentralAvailability bleCentral,
        CancellationToken cancellationToken = default)
        => InTurnAsync((_, token) => _lan.ShareCapabilitiesAsync(bleCentral, token), cancellationToken);

    /// <summary>
    /// The phone's plan, asked over Wi-Fi only. Any other route, or a failed ask,
    /// answers Unreachable.
    /// </summary>
    public Task<PhonePlanAnswer> AskPlanAsync(CancellationToken cancellationToken = default)
        => InTurnAsync(async (transport, token) =>
        {
            if (transport != ClipboardTransport.Wifi) return PhonePlanAnswer.Unreachable;
            // Only bridge and transport failures become Unreachable. Cancellation and other
            // exceptions still reach the caller.
            try { return await _lan.AskPlanAsync(token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is BridgeException or TransportFailure)
            {
                return PhonePlanAnswer.Unreachable;
            }
        }, cancellationToken);

    /// <summary>
    /// Whether a discovery result is this machine's phone. Over Wi-Fi only; any other
    /// route, or a failed ask, answers false.
    /// </summary>
    public Task<bool> IsPhoneAtAsync(string host, CancellationToken cancellationToken = default)
        => InTurnAsync(async (transport, token) =>
        {
            if (transport != ClipboardTransport.Wifi) return false;
            // Only bridge and transport failures become false. Cancellation and other exceptions
            // still reach the caller.
            try { return await _lan.IsPairedPhoneAtAsync(host, token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is BridgeException or TransportFailure)
            {
                return false;
            }
        }, cancellationToken);

    /// <summary>
    /// Ends the phone's Bluetooth exchange at once. Bypasses the turn on purpose, so
    /// it is not queued behind the request it is meant to stop.
    /// </summary>
    public async Task InterruptBluetoothAsync()
    {
        // A failure here is not owed to anyone: the disconnect's only job is to interrupt what an
        // exchange is waiting on.
        try { await _bluetooth.DisconnectAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes. Later requests are refused before they touch the gate.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling first tells queued requests and a running probe to stop. They are not awaited
        // before Bluetooth is disposed.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        await _bluetooth.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Every transport other than Bluetooth maps to Wi-Fi. Resolve never returns Automatic, because
    /// _active only holds Wifi or Bluetooth.
    /// </summary>
    private IClipboardLink Link(ClipboardTransport transport)
        => transport == ClipboardTransport.Bluetooth ? _bluetooth : _lan;

    /// <summary>
    /// Asks one route whether it can carry the clipboard now.
    /// </summary>
    private async Task<LinkCheck> CheckOverAsync(ClipboardTransport transport, CancellationToken token)
    {
        if (transport != ClipboardTransport.Wifi)
        {
            BluetoothLinkStatus status = await _bluetooth.CheckAsync(token).ConfigureAwait(false);
            return new LinkCheck(transport, status.State == BluetoothLinkState.Ready, status.State, status.Availability);
        }
        return new LinkCheck(transport, await _lan.CheckDeviceAsync(token).ConfigureAwait(false));
    }

    /// <summary>
    /// Wi-Fi first, Bluetooth only when Wi-Fi does not answer. The route that answers
    /// becomes the active one.
    /// </summary>
    private async Task<LinkCheck> CheckAutomaticallyAsync(CancellationToken token)
    {
        LinkCheck wifi = await CheckOverAsync(ClipboardTransport.Wifi, token).ConfigureAwait(false);
        if (wifi.Reachable) { Settle(ClipboardTransport.Wifi); return wifi; }
        // A Wi-Fi check cut short by cancellation must not fall through to Bluetooth and settle
        // there.
        token.ThrowIfCancellationRequested();
        LinkCheck bluetooth = await CheckOverAsync(ClipboardTransport.Bluetooth, token).ConfigureAwait(false);
        if (bluetooth.Reachable) { Settle(ClipboardTransport.Bluetooth); return bluetooth; }
        // Neither answered: Wi-Fi's result, with Bluetooth's availability.
        return wifi with { Availability = bluetooth.Availability };
    }

    private void Settle(ClipboardTransport transport)
    {
        using (_automatic.EnterScope())
        {
            _active = transport;
            _wifiAnswered = null;
            // Probing Wi-Fi starts afresh once Bluetooth carries.
            if (transport == ClipboardTransport.Bluetooth) _lastProbe = null;
        }
    }

    /// <summary>
    /// The transport a request uses. Under the automatic choice, a Wi-Fi answer that a
    /// probe left behind switches back to Wi-Fi if it is younger than WiFiAnswerLifetime;
    /// the answer is used up either way.
    /// </summary>
    private ClipboardTransport Resolve()
    {
        ClipboardTransport chosen = Chosen();
        if (chosen != ClipboardTransport.Automatic) return chosen;
        using (_automatic.EnterScope())
        {
            if (_active == ClipboardTransport.Bluetooth
                && _wifiAnswered is { } answered)
            {
                // For example, a probe answering at t=0 switches a request at t=10 back to Wi-Fi,
                // but not one at t=16. That request stays on Bluetooth and the answer is dropped.
                if (_time.GetUtcNow() - answered < WiFiAnswerLifetime)
                    _active = ClipboardTransport.Wifi;
                _wifiAnswered = null;
            }
            return _active;
        }
    }

    /// <summary>
    /// Starts a Wi-Fi probe when Bluetooth carries under the automatic choice, no probe
    /// is running and the last one is at least WiFiProbeInterval old. The caller does
    /// not wait for it.
    /// </summary>
    private void ProbeWiFiIfDue()
    {
        if (Volatile.Read(ref _disposed) != 0 || Chosen() != ClipboardTransport.Automatic) return;
        using (_automatic.EnterScope())
        {
            DateTimeOffset now = _time.GetUtcNow();
            // With the 5-second interval, a probe at t=0 blocks another at t=3 and allows one at
            // t=5. A null _lastProbe makes a probe due at once.
            if (_active != ClipboardTransport.Bluetooth
                || _probing
                || (_lastProbe is { } last && now - last < WiFiProbeInterval))
                return;
            _probing = true;
            _lastProbe = now;
        }
        // The probe is started outside the lock. Setting _probing first keeps a second caller from
        // starting another probe in the meantime.
        var probe = ProbeWiFiAsync();
        // This is assigned after the start, so a probe that finishes at once still leaves its task
        // here for PendingWiFiCheck.
        using (_automatic.EnterScope()) _probe = probe;
    }

    /// <summary>
    /// One Wi-Fi attempt. When Wi-Fi reaches the phone and no request holds the turn,
    /// the router switches to Wi-Fi at once; otherwise the answer is remembered for the
    /// next request to switch on.
    /// </summary>
    private async Task ProbeWiFiAsync()
    {
        try
        {
            if (!await _lan.CheckDeviceAsync(_lifetime.Token).ConfigureAwait(false))
                return;
            // Only a free turn: a request in progress is never cut into.
            if (await _gate.WaitAsync(0).ConfigureAwait(false))
            {
                try
                {
                    using (_automatic.EnterScope())
                    {
                        // The choice may have changed while the probe ran.
                        if (Chosen() == ClipboardTransport.Automatic)
                        {
                            _active = ClipboardTransport.Wifi;
                            _wifiAnswered = null;
                        }
                    }
                    return;
                }
                finally
                {
                    _gate.Release();
                }
            }
            using (_automatic.EnterScope())
            {
                // If the route already went back to Wi-Fi meanwhile, there is no answer to
                // remember.
                if (_active == ClipboardTransport.Bluetooth)
                    _wifiAnswered = _time.GetUtcNow();
            }
        }
        catch (Exception)
        {
            // A failed probe switches nothing.
        }
        finally
        {
            using (_automatic.EnterScope()) _probing = false;
        }
    }

    private ClipboardTransport Chosen()
    {
        // A choice delegate that throws counts as a manual Wi-Fi choice, which also stops probing
        // and automatic switching.
        try { return _chosen(); }
        catch (Exception) { return ClipboardTransport.Wifi; }
    }

    /// <summary>
    /// A Bluetooth failure that left nothing of the message on the phone is reported as
    /// a transport failure that was not sent.
    /// </summary>
    private static async Task<T> ClassifiedAsync<T>(ClipboardTransport transport, Func<Task<T>> send)
    {
        try { return await send().ConfigureAwait(false); }
        catch (BridgeException exception)
            when (transport == ClipboardTransport.Bluetooth && NothingLeftThisMachine.Contains(exception.Code))
        {
            // Only Bluetooth failures with a listed code are rewrapped, keeping the original as
            // the inner exception. Wi-Fi failures and other codes propagate unchanged.
            throw new TransportFailure(exception.Code, "preflight", "not_sent", exception.Message, exception);
        }
    }

    /// <summary>
    /// Runs a request in its turn: a due Wi-Fi probe is started first, then the request
    /// waits for the gate and runs on the transport resolved at that moment.
    /// </summary>
    private async Task<T> InTurnAsync<T>(
        Func<ClipboardTransport, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _disposed) != 0) throw new OperationCanceledException("The router is shutting down.");
        // Cancelled by the caller or by the router's shutdown.
        using CancellationTokenSource scope = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        ProbeWiFiIfDue();
        // The due probe was started before queuing here, so a waiting request does not delay it.
        await _gate.WaitAsync(scope.Token).ConfigureAwait(false);
        try
        {
            scope.Token.ThrowIfCancellationRequested();
            // The route is resolved only after the turn is taken, so a switch that a probe made
            // while this request waited is honoured.
            T result = await work(Resolve(), scope.Token).ConfigureAwait(false);
            // A result that arrives after cancellation is dropped and the caller sees
            // cancellation, even though the work may already have reached the phone.
            scope.Token.ThrowIfCancellationRequested();
            return result;
        }
        finally { _gate.Release(); }
    }
}

/// <summary>
/// The answer of a link check: the route asked, whether it answered, Bluetooth's own
/// state when it was asked, and the availability reported.
/// </summary>
public sealed record LinkCheck(
    ClipboardTransport Transport,
    bool Reachable,
    BluetoothLinkState? Bluetooth = null,
    BleCentralAvailability Availability = default);
