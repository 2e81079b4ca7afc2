using System.Security.Cryptography;

namespace ClipboardElrato.Core.Bridge;

/// <summary>How long the automatic receive loop waits before its next pull.</summary>
public sealed class AutomaticReceiveSchedule
{
    /// <summary>The wait between pulls while all is well.</summary>
    public static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(2);

    /// <summary>Failures double the wait up to this.</summary>
    private static readonly TimeSpan MaximumDelay = TimeSpan.FromSeconds(30);

    private readonly Lock _lock = new();
    private TimeSpan _delay = BaseDelay;
    private int _failures;
    private bool _stopped;

    public TimeSpan NextDelay { get { lock (_lock) return _delay; } }

    /// <summary>True after ConfirmationRequired, until <see cref="Reset"/>.</summary>
    public bool Stopped { get { lock (_lock) return _stopped; } }

    public void Record(ReceiveOutcome outcome)
    {
        lock (_lock)
        {
            switch (outcome)
            {
                // The phone already holds a newer item: pull again at once.
                case ReceiveOutcome.NewerPendingWritten:
                    _failures = 0;
                    _delay = TimeSpan.Zero;
                    return;
                case ReceiveOutcome.ConfirmationRequired:
                    _stopped = true;
                    return;
                // 4, 8, 16, then 30 seconds.
                case ReceiveOutcome.Failed or ReceiveOutcome.Unreachable:
                    _failures = Math.Min(_failures + 1, 5);
                    _delay = TimeSpan.FromTicks(Math.Min(BaseDelay.Ticks << _failures, MaximumDelay.Ticks));
                    return;
                default:
                    _failures = 0;
                    _delay = BaseDelay;
                    return;
            }
        }
    }

    /// <summary>Back to the base wait; also ends a stop.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            _stopped = false;
            _failures = 0;
            _delay = BaseDelay;
        }
    }
}

/// <summary>Decides when the heartbeat checks the phone and when misses mean Disconnected.</summary>
public sealed class ConnectionWatchdog(TimeProvider? time = null)
{
    /// <summary>A check that has not answered by then is a miss.</summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);

    /// <summary>Least time between checks; longer while disconnected. <see cref="RequestImmediateCheck"/> skips it.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan DisconnectedInterval = TimeSpan.FromSeconds(15);

    /// <summary>Misses in a row before the phone counts as disconnected.</summary>
    private const int MissesBeforeDisconnected = 2;

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Lock _lock = new();
    private ConnectionState _state = ConnectionState.Checking;
    private int _misses;
    private bool _running, _immediate;
    private DateTimeOffset? _last;

    /// <summary>The next tick checks even if the last check was just now.</summary>
    public void RequestImmediateCheck()
    {
        lock (_lock) _immediate = true;
    }

    /// <summary>Runs <paramref name="check"/> when due and none is running. Throws only when <paramref name="cancellationToken"/> is cancelled.</summary>
    public async Task<WatchdogTick> TickAsync(Func<CancellationToken, Task<bool>> check, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            DateTimeOffset now = _time.GetUtcNow();
            TimeSpan wait = _state == ConnectionState.Disconnected ? DisconnectedInterval : Interval;
            if (_running || (!_immediate && _last is { } last && now - last < wait))
                return new WatchdogTick(false, _state);
            _running = true;
            _immediate = false;
            _last = now;
        }
        bool reachable;
        try
        {
            using var deadline = new CancellationTokenSource(Deadline, _time);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
            reachable = await check(linked.Token).WaitAsync(linked.Token);
        }
        catch
        {
            reachable = false;
        }
        finally
        {
            lock (_lock) _running = false;
        }
        cancellationToken.ThrowIfCancellationRequested();
        lock (_lock)
        {
            _misses = reachable ? 0 : _misses + 1;
            if (reachable)
                _state = ConnectionState.Connected;
            else if (_misses >= MissesBeforeDisconnected)
                _state = ConnectionState.Disconnected;
            return new WatchdogTick(true, _state);
        }
    }
}

/// <summary>Remembers what this machine wrote, so the clipboard watcher does not send it back.</summary>
/// <remarks>The last text and image the phone wrote are ignored for <see cref="Memory"/>: the phone holds them anyway.</remarks>
public sealed class EchoGuard(TimeProvider? time = null)
{
    public static readonly TimeSpan Memory = TimeSpan.FromSeconds(30);

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Lock _lock = new();
    private (string Text, DateTimeOffset At)? _text;
    private (byte[] Digest, DateTimeOffset At)? _image;

    public void RecordRemoteWrite(string text)
    {
        lock (_lock) _text = (text, _time.GetUtcNow());
    }

    public void RecordRemoteWrite(byte[] png)
    {
        lock (_lock) _image = (SHA256.HashData(png), _time.GetUtcNow());
    }

    public bool ShouldIgnore(string text)
    {
        lock (_lock) return _text is var (seen, at) && seen == text && Fresh(at);
    }

    public bool ShouldIgnore(byte[]? png)
    {
        if (png is null) return false;
        byte[] digest = SHA256.HashData(png);
        lock (_lock) return _image is var (seen, at) && seen.AsSpan().SequenceEqual(digest) && Fresh(at);
    }

    private bool Fresh(DateTimeOffset at) => _time.GetUtcNow() - at < Memory;
}
