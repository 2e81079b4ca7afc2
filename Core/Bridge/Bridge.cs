namespace ClipboardElrato.Core.Bridge;

public enum SendDisposition { Delivered, Locked }

/// <summary>One pull: what was written and how the phone confirmed it.</summary>
public sealed record ReceiveResult(string Status, string ClipId = "", string Text = "", byte[]? Image = null)
{
    public bool HasText => Text.Length > 0;
    public bool HasImage => Image is not null;
}

public enum CapabilityOutcome { Reported }

public enum PhonePlanStatus { Answered, Failed }

public sealed record PhonePlan(bool IsPremium, int ApprovedComputers, int ComputerLimit);

public sealed record PhonePlanAnswer(PhonePlanStatus Status, PhonePlan? Plan)
{
    public static PhonePlanAnswer Unreachable { get; } = new(PhonePlanStatus.Failed, null);
}

/// <summary>The phone answered with a refusal code, or a link failed with one.</summary>
public sealed class BridgeException(string code, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Code { get; } = code;
}

public sealed record PhoneFileOffer(string Id, string Name, long Bytes);

public sealed record FileReceived(string Path, string Name);

public sealed record FileSent(string Name);

public enum ReceiveOutcome { Idle, Received, NewerPendingWritten, ConfirmationRequired, Failed, Unreachable }

public enum ConnectionState { Checking, Connected, Disconnected }

/// <summary>One heartbeat: whether it ran the check, and the state it left.</summary>
public readonly record struct WatchdogTick(bool Checked, ConnectionState State);
