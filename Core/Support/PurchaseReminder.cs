namespace ClipboardElrato.Core.Support;

/// <summary>Counts today's transfers, each arrival once. The caller supplies the day and holds the lock.</summary>
public sealed class PurchaseReminder
{
    private readonly HashSet<Guid> _seen = new();
    private DateOnly _day;

    /// <summary>The calendar date of <paramref name="now"/> in its own offset.</summary>
    public static DateOnly Today(DateTimeOffset now) => DateOnly.FromDateTime(now.DateTime);

    /// <summary>Transfers counted on the last recorded day.</summary>
    public int Count => _seen.Count;

    /// <summary>Counts <paramref name="id"/> unless it was seen already that day; a new day starts over.</summary>
    public void Record(Guid id, DateOnly day)
    {
        if (day != _day)
        {
            _day = day;
            _seen.Clear();
        }
        _seen.Add(id);
    }
}
