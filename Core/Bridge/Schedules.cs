namespace ClipboardElrato.Core.Bridge;

/// <summary>How long the automatic receive loop waits before its next pull.</summary>
public sealed class AutomaticReceiveSchedule
{
    public TimeSpan NextDelay => throw new NotImplementedException();
    public bool Stopped => throw new NotImplementedException();
    public void Record(ReceiveOutcome outcome) => throw new NotImplementedException();
    public void Reset() => throw new NotImplementedException();
}

/// <summary>Decides when the heartbeat checks the phone and when misses mean Disconnected.</summary>
public sealed class ConnectionWatchdog
{
    public void RequestImmediateCheck() => throw new NotImplementedException();
    public Task<WatchdogTick> TickAsync(Func<CancellationToken, Task<bool>> check, CancellationToken cancellationToken)
        => throw new NotImplementedException();
}

/// <summary>Remembers what this machine wrote, so the clipboard watcher does not send it back.</summary>
public sealed class EchoGuard
{
    public void RecordRemoteWrite(string text) => throw new NotImplementedException();
    public void RecordRemoteWrite(byte[] png) => throw new NotImplementedException();
    public bool ShouldIgnore(string text) => throw new NotImplementedException();
    public bool ShouldIgnore(byte[]? png) => throw new NotImplementedException();
}
