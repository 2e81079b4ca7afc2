using System;
using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.App.Services;

/// <summary>
/// The factories set exactly one of Text or Image, and give each item a fresh Id.
/// </summary>
public sealed record OutgoingClipboard(
    Guid Id,
    string? Text,
    byte[]? Image)
{
    public static OutgoingClipboard OfText(string text) => new(Guid.NewGuid(), text, null);
    public static OutgoingClipboard OfImage(byte[] png) => new(Guid.NewGuid(), null, png);
}

/// <summary>
/// Raised when a transfer had to stop because the pairing it began under stopped existing.
/// </summary>
public sealed class TransferReleasedException : Exception
{
    public TransferReleasedException()
        : base("The pairing this transfer began under has been released.")
    {
    }
}

/// <summary>
/// Holds at most one pending outbound clipboard item. Offering a newer item
/// replaces an unsent older one.
/// </summary>
public sealed class OutgoingClipboardQueue
{
    private readonly object _lock = new();
    private OutgoingClipboard? _pending;

    public bool HasPending
    {
        get { lock (_lock) return _pending is not null; }
    }

    public void Offer(OutgoingClipboard item)
    {
        lock (_lock)
        {
            // Overwrites without notice. An older unsent item is dropped here.
            _pending = item;
        }
    }

    /// <summary>
    /// Removes the item as it returns it. A caller whose send fails must TryRestore it, or it is
    /// lost.
    /// </summary>
    public OutgoingClipboard? Take()
    {
        lock (_lock)
        {
            var value = _pending;
            _pending = null;
            return value;
        }
    }

    /// <summary>
    /// Puts an item back, unless a newer one is pending or it is no longer wanted.
    /// </summary>
    public bool TryRestore(OutgoingClipboard item, Func<bool> stillWanted)
    {
        lock (_lock)
        {
            // stillWanted runs under the same lock as the pending test, so no Offer can slip in
            // between the two checks.
            if (_pending is not null || !stillWanted())
            {
                return false;
            }
            _pending = item;
            return true;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _pending = null;
        }
    }
}

/// <summary>
/// Delays between tries at an automatic send that did not happen, and the give-up condition.
/// </summary>
public sealed class AutomaticSendSchedule
{
    /// <summary>
    /// The wait after a deferral. It does not count as an attempt.
    /// </summary>
    public static readonly TimeSpan HeldDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>Before the first retry's doubling.</summary>
    public static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// With MaxAttempts at 5 the doubling peaks at 16 s, so this cap is not reached by the current
    /// constants.
    /// </summary>
    public static readonly TimeSpan MaximumDelay = TimeSpan.FromSeconds(30);

    /// <summary>Retries in all: 1, 2, 4, 8, 16 seconds — half a minute in the worst case.</summary>
    public const int MaxAttempts = 5;

    private readonly object _lock = new();
    private int _attempts;
    private TimeSpan _delay = TimeSpan.Zero;

    public int Attempts { get { lock (_lock) return _attempts; } }

    public TimeSpan NextDelay { get { lock (_lock) return _delay; } }

    /// <summary>True after <see cref="MaxAttempts"/> failures without a success between.</summary>
    public bool Exhausted { get { lock (_lock) return _attempts >= MaxAttempts; } }

    /// <summary>
    /// A success or a deferral restores the cheap wait; a further failure doubles it, and the fifth
    /// leaves it there.
    /// </summary>
    public void Record(AutomaticSendOutcome outcome)
    {
        lock (_lock)
        {
            switch (outcome)
            {
                // Leaves _attempts as it is, so a deferral neither uses up nor clears the retry
                // budget.
                case AutomaticSendOutcome.Held:
                    _delay = HeldDelay;
                    return;
                case AutomaticSendOutcome.Failed:
                    // The count is clamped at MaxAttempts: attempts 1..5 give 1, 2, 4, 8, 16 s,
                    // and any failure after the fifth stays at 16 s.
                    _attempts = Math.Min(_attempts + 1, MaxAttempts);
                    double doubled = BaseDelay.TotalSeconds * Math.Pow(2, _attempts - 1);
                    _delay = TimeSpan.FromSeconds(Math.Min(doubled, MaximumDelay.TotalSeconds));
                    return;
                // Any other outcome, such as a success, clears both the count and the delay.
                default:
                    ResetLocked();
                    return;
            }
        }
    }

    public void Reset()
    {
        lock (_lock) ResetLocked();
    }

    private void ResetLocked()
    {
        _attempts = 0;
        _delay = TimeSpan.Zero;
    }
}

/// <summary>How one automatic send ended.</summary>
public enum AutomaticSendOutcome { Idle, Cancelled, Held, Abandoned, Ignored, Locked, Sent, Refused, Failed, GaveUp, Unconfirmed }
