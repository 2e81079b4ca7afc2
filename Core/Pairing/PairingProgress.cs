namespace ClipboardElrato.Core.Pairing;

/// <summary>Paces the pairing poll: generations, one poll at a time, backoff, pause and countdown.</summary>
public sealed class PairingProgress(TimeProvider? time = null)
{
    private const string Expired = "연결 요청이 만료되었습니다. 다시 연결해 주세요.";
    private const string Unanswered = "휴대폰이 응답하지 않아 연결을 멈췄습니다.";
    /// <summary>Rounds in a row without an answer before polling pauses.</summary>
    private const int PauseAfter = 5;
    private static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(5), LongestBackoff = TimeSpan.FromSeconds(60);

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Lock _lock = new();
    private long _generation;
    private bool _polling, _paused;
    private int _unansweredStatus, _unansweredCompletion;
    private TimeSpan _backoff;
    private DateTimeOffset _backoffUntil, _deadline = DateTimeOffset.MaxValue;
    private PairingHalt? _halt;

    public PairingHalt? Halt { get { lock (_lock) return _halt; } }
    public bool Paused { get { lock (_lock) return _paused; } }

    /// <summary>Whole seconds left until the nearer of the phone's deadlines; 0 when none is known or it passed.</summary>
    public int RemainingSeconds
    {
        get
        {
            lock (_lock)
            {
                if (_deadline == DateTimeOffset.MaxValue)
                    return 0;
                double left = (_deadline - _time.GetUtcNow()).TotalSeconds;
                return left > 0 ? (int)Math.Ceiling(left) : 0;
            }
        }
    }

    /// <summary>Starts a new verification: a new generation, no halt, pause, backoff or deadline.</summary>
    public long Begin() => Invalidate();

    /// <summary>Moves the generation on so rounds already running count as stale, and clears the tracker.</summary>
    public long Invalidate()
    {
        lock (_lock)
        {
            _halt = null;
            _paused = false;
            _unansweredStatus = _unansweredCompletion = 0;
            _backoff = TimeSpan.Zero;
            _backoffUntil = DateTimeOffset.MinValue;
            _deadline = DateTimeOffset.MaxValue;
            return ++_generation;
        }
    }

    public bool IsCurrent(long generation)
    {
        lock (_lock) return generation == _generation;
    }

    /// <summary>False while a round is in flight, halted, paused or backing off; a passed deadline halts here.</summary>
    public bool TryBeginPoll()
    {
        lock (_lock)
        {
            if (_polling)
                return false;
            if (_time.GetUtcNow() >= _deadline && (_halt is null || _paused))
            {
                _paused = false;
                _halt = new PairingHalt(Expired, false);
            }
            if (_halt is not null || _time.GetUtcNow() < _backoffUntil)
                return false;
            return _polling = true;
        }
    }

    /// <summary>Ends the round in flight, whatever its generation, so the next one can start.</summary>
    public void EndPoll(long generation)
    {
        lock (_lock) _polling = false;
    }

    /// <summary>False when the verification is halted after this status round.</summary>
    public bool RecordStatus(PairingOutcome outcome) => Record(outcome, ref _unansweredStatus);

    /// <summary>Same as <see cref="RecordStatus"/>, for a completion that failed; counted apart.</summary>
    public bool RecordCompletion(PairingOutcome outcome) => Record(outcome, ref _unansweredCompletion);

    private bool Record(PairingOutcome outcome, ref int unanswered)
    {
        lock (_lock)
        {
            switch (outcome)
            {
                case PairingOutcome.Continue:
                    unanswered = 0;
                    _backoff = TimeSpan.Zero;
                    break;
                case PairingOutcome.RateLimited:
                    _backoff = _backoff == TimeSpan.Zero ? FirstBackoff : TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, LongestBackoff.Ticks));
                    _backoffUntil = _time.GetUtcNow() + _backoff;
                    break;
                case PairingOutcome.KeepVisible when ++unanswered >= PauseAfter:
                    _paused = true;
                    _halt = new PairingHalt(Unanswered, false);
                    break;
                case PairingOutcome.Abort:
                    return false;
            }
            return _halt is null;
        }
    }

    public void Stop(string reason, bool alreadyLocalized)
    {
        lock (_lock)
        {
            _paused = false;
            _halt = new PairingHalt(reason, alreadyLocalized);
        }
    }

    public void SetDeadlines(long requestRemainingMs, long sessionRemainingMs)
    {
        lock (_lock)
            _deadline = _time.GetUtcNow().AddMilliseconds(Math.Min(requestRemainingMs, sessionRemainingMs));
    }

    /// <summary>Lifts a pause; false when nothing was paused.</summary>
    public bool Resume()
    {
        lock (_lock)
        {
            if (!_paused)
                return false;
            _paused = false;
            _halt = null;
            _unansweredStatus = _unansweredCompletion = 0;
            return true;
        }
    }
}
