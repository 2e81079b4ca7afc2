/*
 * Drives three bridge timing helpers through ordered call sequences, using a FakeTimeProvider
 * where time matters so no test waits on the real clock. The receive schedule is checked on the
 * delay it picks after each outcome, the connection watchdog on pacing, miss counting, deadlines
 * and cancellation, and the echo guard on how long it remembers what the phone wrote. Each step's
 * assertion depends on the calls before it.
 */
using ClipboardElrato.Core.Bridge;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace ClipboardElrato.Tests;

public class ScheduleTests
{
    [Fact]
    public void ReceiveScheduleBacksOffStopsAndResets()
    {
        var schedule = new AutomaticReceiveSchedule();
        Assert.Equal(AutomaticReceiveSchedule.BaseDelay, schedule.NextDelay);
        // A newer pending item means another receive should run at once, so the delay drops to
        // zero.
        schedule.Record(ReceiveOutcome.NewerPendingWritten);
        Assert.Equal(TimeSpan.Zero, schedule.NextDelay);

        var delays = new List<double>();
        // Failed and Unreachable alternate to show that both feed one back-off: it starts at 4 s,
        // doubles to 8 and 16, and the next doubling, 32, is capped at 30, where it stays.
        for (int i = 0; i < 6; i++)
        {
            schedule.Record(i % 2 == 0 ? ReceiveOutcome.Failed : ReceiveOutcome.Unreachable);
            delays.Add(schedule.NextDelay.TotalSeconds);
        }
        Assert.Equal([4, 8, 16, 30, 30, 30], delays);
        // A success clears the back-off back to the base delay.
        schedule.Record(ReceiveOutcome.Received);
        Assert.Equal(AutomaticReceiveSchedule.BaseDelay, schedule.NextDelay);

        // ConfirmationRequired stops the schedule, and a later Received does not restart it; only
        // Reset does.
        schedule.Record(ReceiveOutcome.ConfirmationRequired);
        schedule.Record(ReceiveOutcome.Received);
        Assert.True(schedule.Stopped);
        schedule.Reset();
        Assert.False(schedule.Stopped);
    }

    [Fact]
    public async Task WatchdogNeedsTwoMissesAndPacesItsChecks()
    {
        var time = new FakeTimeProvider();
        var watchdog = new ConnectionWatchdog(time);
        var answers = new Queue<Func<Task<bool>>>([
            () => Task.FromResult(true),
            () => Task.FromResult(false),
            () => throw new InvalidOperationException("no answer"),
            () => Task.FromResult(true)]);
        // Each checked tick dequeues one answer, so the four answers line up with the four ticks
        // expected to check; a skipped tick that called the probe would shift the queue.
        Task<WatchdogTick> Tick() => watchdog.TickAsync(_ => answers.Dequeue()(), CancellationToken.None);

        Assert.Equal(new WatchdogTick(true, ConnectionState.Connected), await Tick());
        // Too soon after the last check: skipped, unless asked for.
        Assert.Equal(new WatchdogTick(false, ConnectionState.Connected), await Tick());
        watchdog.RequestImmediateCheck();
        // One false answer is a single miss, so the state stays Connected.
        Assert.Equal(new WatchdogTick(true, ConnectionState.Connected), await Tick());
        time.Advance(ConnectionWatchdog.Interval);
        // The throwing probe is a second consecutive miss, which moves the state to Disconnected.
        Assert.Equal(new WatchdogTick(true, ConnectionState.Disconnected), await Tick());
        // Disconnected waits longer between checks.
        time.Advance(ConnectionWatchdog.Interval);
        // Only Interval has passed since the last check, which is not enough while disconnected.
        Assert.False((await Tick()).Checked);
        time.Advance(ConnectionWatchdog.DisconnectedInterval);
        // One true answer is enough to return to Connected.
        Assert.Equal(new WatchdogTick(true, ConnectionState.Connected), await Tick());
    }

    [Fact]
    public async Task WatchdogDeadlineIsAMissAndOnlyTheCallersCancelThrows()
    {
        var time = new FakeTimeProvider();
        var watchdog = new ConnectionWatchdog(time);
        var hanging = new TaskCompletionSource<bool>();
        // The probe never completes and the fake clock has not moved, so this tick stays pending.
        Task<WatchdogTick> first = watchdog.TickAsync(_ => hanging.Task, CancellationToken.None);
        // One check at a time.
        watchdog.RequestImmediateCheck();
        // The immediate-check request does not start a second check while one is in flight.
        Assert.False((await watchdog.TickAsync(_ => Task.FromResult(true), CancellationToken.None)).Checked);
        time.Advance(ConnectionWatchdog.Deadline);
        // Reaching Deadline ends the hung probe as a miss rather than an exception; with no
        // earlier success the state is Checking. WaitAsync stops a faulty watchdog from hanging
        // the test.
        Assert.Equal(new WatchdogTick(true, ConnectionState.Checking), await first.WaitAsync(TimeSpan.FromSeconds(5)));

        using var cancel = new CancellationTokenSource();
        watchdog.RequestImmediateCheck();
        // The clock never reaches the deadline here, so only the caller's token can end this tick,
        // and it ends with an exception instead of a result.
        Task<WatchdogTick> cancelled = watchdog.TickAsync(_ => new TaskCompletionSource<bool>().Task, cancel.Token);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
    }

    [Fact]
    public void EchoGuardIgnoresWhatThePhoneWroteForAWhile()
    {
        var time = new FakeTimeProvider();
        var guard = new EchoGuard(time);
        guard.RecordRemoteWrite("from phone");
        guard.RecordRemoteWrite(new byte[] { 1, 2, 3 });
        // Checked at queue time and again at send time.
        Assert.True(guard.ShouldIgnore("from phone"));
        Assert.True(guard.ShouldIgnore("from phone"));
        // A fresh array with the same bytes matches, so bytes compare by content; one differing
        // byte does not match.
        Assert.True(guard.ShouldIgnore(new byte[] { 1, 2, 3 }));
        Assert.False(guard.ShouldIgnore("typed here"));
        Assert.False(guard.ShouldIgnore(new byte[] { 1, 2, 4 }));
        Assert.False(guard.ShouldIgnore((byte[]?)null));

        // Exactly Memory after recording, both entries have expired.
        time.Advance(EchoGuard.Memory);
        Assert.False(guard.ShouldIgnore("from phone"));
        Assert.False(guard.ShouldIgnore(new byte[] { 1, 2, 3 }));
    }
}
