/*
 * Tests the clipboard routing layer with FakeLink doubles for both links and a FakeTimeProvider
 * for probe timing. The router tests check the Automatic fallback to Bluetooth, the switch back to
 * Wi-Fi after a probe, and which Bluetooth send failures are rewrapped. The remaining tests cover
 * the outgoing queue's restore rule, the automatic-send backoff, and TransferEpochs, whose release
 * calls cancel particular kinds of transfer and make them stale.
 */
using ClipboardElrato.App.Services;
using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Core.Pairing;
using ClipboardElrato.Core.Transport;
using ClipboardElrato.Platform.System;
using Microsoft.Extensions.Time.Testing;

namespace ClipboardElrato.Tests;

/// <summary>A link double: reachable or not, failing or not, recording what it sent.</summary>
internal sealed class FakeLink : IBluetoothClipboardLink, ILanClipboardLink
{
    /// <summary>
    /// One flag drives both CheckDeviceAsync and CheckAsync, so the fake is reachable or not on
    /// either link interface.
    /// </summary>
    public bool Reachable;
    /// <summary>
    /// When set, SendTextAsync throws it before recording anything.
    /// </summary>
    public Exception? Failure;
    /// <summary>
    /// Texts delivered through this link, in order.
    /// </summary>
    public List<string> Sent = new();
    public Task<bool> CheckDeviceAsync(CancellationToken cancellationToken = default) => Task.FromResult(Reachable);
    public Task<BluetoothLinkStatus> CheckAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new BluetoothLinkStatus(Reachable ? BluetoothLinkState.Ready : BluetoothLinkState.NotFound));
    public Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken = default)
    {
        if (Failure is not null) throw Failure;
        Sent.Add(text);
        return Task.FromResult(SendDisposition.Delivered);
    }
    public Task<SendDisposition> SendImageAsync(ReadOnlyMemory<byte> png, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<ReceiveResult> ReceiveClipboardAsync(Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<bool> DisconnectAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
    public Task<CapabilityOutcome> ShareCapabilitiesAsync(BleCentralAvailability bleCentral, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<bool> IsPairedPhoneAtAsync(string host, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<PhonePlanAnswer> AskPlanAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public class RouterTests
{
    [Fact]
    public async Task AutomaticChoiceFallsBackToBluetoothAndAWiFiProbeSwitchesBack()
    {
        // Wi-Fi starts unreachable and Bluetooth reachable, and the chooser always answers
        // Automatic.
        var wifi = new FakeLink();
        var bluetooth = new FakeLink { Reachable = true };
        var time = new FakeTimeProvider();
        await using var router = new ClipboardRouter(wifi, bluetooth, () => ClipboardTransport.Automatic, time);

        // The check settles on Bluetooth as the reachable route.
        var check = await router.CheckAsync();
        Assert.Equal((ClipboardTransport.Bluetooth, true), (check.Transport, check.Reachable));
        await router.SendTextAsync("over bluetooth");

        wifi.Reachable = true;
        time.Advance(ClipboardRouter.WiFiProbeInterval);
        // Once Wi-Fi is reachable and a probe interval has passed, this send goes over Wi-Fi.
        // Awaiting PendingWiFiCheck lets the probe finish before Transport is read.
        await router.SendTextAsync("over wifi");
        await router.PendingWiFiCheck;

        Assert.Equal(["over bluetooth"], bluetooth.Sent);
        Assert.Equal(["over wifi"], wifi.Sent);
        Assert.Equal(ClipboardTransport.Wifi, router.Transport);
    }

    [Fact]
    public async Task OnlyBluetoothFailuresThatLeftNothingAreRewrappedAsNotSent()
    {
        var bluetooth = new FakeLink { Failure = new BridgeException("BLUETOOTH_NOT_FOUND", "no phone") };
        await using var router = new ClipboardRouter(new FakeLink(), bluetooth, () => ClipboardTransport.Bluetooth);

        // BLUETOOTH_NOT_FOUND comes out as a TransportFailure marked safe to retry.
        var failure = await Assert.ThrowsAsync<TransportFailure>(() => router.SendTextAsync("x"));
        Assert.Equal("BLUETOOTH_NOT_FOUND", failure.Code);
        Assert.True(failure.IsSafeToRetry);

        bluetooth.Failure = new BridgeException("BLUETOOTH_DISCONNECTED", "cut off");
        // BLUETOOTH_DISCONNECTED keeps its BridgeException.
        Assert.Equal("BLUETOOTH_DISCONNECTED", (await Assert.ThrowsAsync<BridgeException>(() => router.SendTextAsync("x"))).Code);
    }

    [Fact]
    public void QueueRestoresOnlyWhenNothingNewerIsPendingAndTheItemIsStillWanted()
    {
        var queue = new OutgoingClipboardQueue();
        var first = OutgoingClipboard.OfText("first");
        queue.Offer(first);
        Assert.Same(first, queue.Take());
        // Take has emptied the queue, and a restore is refused when the predicate says the item is
        // no longer wanted.
        Assert.False(queue.TryRestore(first, () => false));
        queue.Offer(OutgoingClipboard.OfText("newer"));
        // A pending newer item also blocks the restore; once it is taken, the old item can go
        // back.
        Assert.False(queue.TryRestore(first, () => true));
        Assert.Equal("newer", queue.Take()!.Text);
        Assert.True(queue.TryRestore(first, () => true));
        Assert.Same(first, queue.Take());
    }

    [Fact]
    public void SendScheduleBacksOffFromOneToSixteenSecondsAndHeldKeepsTheCount()
    {
        var schedule = new AutomaticSendSchedule();
        var delays = new List<double>();
        for (int i = 0; i < 6; i++)
        {
            schedule.Record(AutomaticSendOutcome.Failed);
            delays.Add(schedule.NextDelay.TotalSeconds);
        }
        // Each failure doubles the delay from 1 s up to a 16 s cap, and after these six failures
        // the schedule is exhausted.
        Assert.Equal([1, 2, 4, 8, 16, 16], delays);
        Assert.True(schedule.Exhausted);

        schedule.Record(AutomaticSendOutcome.Held);
        // Held switches to the fixed HeldDelay and leaves the attempt count, which reads 5, as it
        // was.
        Assert.Equal((AutomaticSendSchedule.HeldDelay, 5), (schedule.NextDelay, schedule.Attempts));
        schedule.Record(AutomaticSendOutcome.Sent);
        // Sent clears both the delay and the count.
        Assert.Equal((TimeSpan.Zero, 0), (schedule.NextDelay, schedule.Attempts));
    }

    [Fact]
    public void ReleasesMakeOlderTicketsStaleAndCancelOnlyTheirScopes()
    {
        var device = new PairedDevice("phone", "pc", "binding", "grant", 1, 1, "Phone", "127.0.0.1", 48620, "ab");
        var epochs = new TransferEpochs();
        using var check = epochs.Begin(TransferKind.Check, device)!;
        using var receive = epochs.Begin(TransferKind.AutomaticReceive, device)!;
        // One device holds three tickets: a check, an automatic receive and a manual send, each
        // with its own token.
        using var send = epochs.Begin(TransferKind.ManualSend, device)!;

        // ReleaseRoute cancels the check and makes it stale, and the receive keeps running.
        epochs.ReleaseRoute();
        Assert.True(check.Token.IsCancellationRequested);
        Assert.False(epochs.IsCurrent(check.Ticket, device));
        Assert.False(receive.Token.IsCancellationRequested);

        // This cancels and stales the receive. The send stays current for the same device, but not
        // once its CredentialGeneration goes from 1 to 2.
        epochs.ReleaseAutomaticReceive();
        Assert.True(receive.Token.IsCancellationRequested);
        Assert.False(epochs.IsCurrent(receive.Ticket, device));
        Assert.True(epochs.IsCurrent(send.Ticket, device));
        Assert.False(epochs.IsCurrent(send.Ticket, device with { CredentialGeneration = 2 }));

        // ReleasePairing makes even the manual send stale.
        epochs.ReleasePairing();
        Assert.False(epochs.IsCurrent(send.Ticket, device));
    }
}
