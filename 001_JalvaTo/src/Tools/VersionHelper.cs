namespace JalvaTo.Tools;

/// <summary>
/// Compares dotted version numbers ("1.2.10" is newer than "1.2.9").
/// </summary>
public static class VersionHelper
{
    /// <summary>
    /// True when candidate is a later version than baseline. An empty baseline with a non-empty
    /// candidate counts as newer (a first import); an empty candidate never does.
    /// </summary>
    public static bool IsNewerThan(string? candidate, string? baseline)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        if (string.IsNullOrWhiteSpace(baseline)) return true;
        return Compare(candidate, baseline) > 0;
    }

    /// <summary>
    /// Compares part by part: numeric parts as numbers, others as text; a missing part counts as
    /// 0, and an empty version sorts first.
    /// </summary>
    public static int Compare(string? a, string? b)
    {
        var pa = Split(a);
        var pb = Split(b);
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : "0";
            var y = i < pb.Length ? pb[i] : "0";
            int c = long.TryParse(x, out var nx) && long.TryParse(y, out var ny)
                ? nx.CompareTo(ny)
                : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
        }
        return 0;
    }

    private static string[] Split(string? version)
        => (version ?? string.Empty).Trim().TrimStart('v', 'V').Split('.', StringSplitOptions.RemoveEmptyEntries);
}
