using System.Globalization;

namespace ClipboardElrato.Core.Support;

/// <summary>A "Major.Minor.Build" release number, compared part by part as numbers (1.10.0 &gt; 1.9.0).</summary>
public sealed record ReleaseVersion(int Major, int Minor, int Build)
{
    /// <summary>Null unless the text is exactly three dot-separated decimal numbers.</summary>
    public static ReleaseVersion? Parse(string text)
    {
        var parts = text.Split('.');
        var numbers = new int[3];
        if (parts.Length != 3)
            return null;
        for (int i = 0; i < 3; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        }
        return new(numbers[0], numbers[1], numbers[2]);
    }

    private static int Compare(ReleaseVersion a, ReleaseVersion b) =>
        (a.Major, a.Minor, a.Build).CompareTo((b.Major, b.Minor, b.Build));

    public static bool operator <(ReleaseVersion a, ReleaseVersion b) => Compare(a, b) < 0;
    public static bool operator >(ReleaseVersion a, ReleaseVersion b) => Compare(a, b) > 0;
}
