namespace ClipboardElrato.Core.Pairing;

/// <summary>Paces the pairing poll: generations, one poll at a time, backoff, pause and countdown.</summary>
public sealed class PairingProgress(TimeProvider? time = null)
{
    public PairingHalt? Halt => throw new NotImplementedException();
    public bool Paused => throw new NotImplementedException();
    public int RemainingSeconds => throw new NotImplementedException();
    public long Begin() => throw new NotImplementedException();
    public long Invalidate() => throw new NotImplementedException();
    public bool IsCurrent(long generation) => throw new NotImplementedException();
    public bool TryBeginPoll() => throw new NotImplementedException();
    public void EndPoll(long generation) => throw new NotImplementedException();
    public bool RecordStatus(PairingOutcome outcome) => throw new NotImplementedException();
    public bool RecordCompletion(PairingOutcome outcome) => throw new NotImplementedException();
    public void Stop(string reason, bool alreadyLocalized) => throw new NotImplementedException();
    public void SetDeadlines(long requestRemainingMs, long sessionRemainingMs) => throw new NotImplementedException();
    public bool Resume() => throw new NotImplementedException();
}
