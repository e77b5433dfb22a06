namespace Ralnoza.Core.Contracts;

/// <summary>
/// Static thresholds that map accumulated standing points to a rank.
/// </summary>
public static class Standing
{
    /// <summary>
    /// Must stay ascending and start at 0 so that any non-negative total has a rank.
    /// </summary>
    private static readonly int[] Thresholds = { 0, 2, 5, 9, 14, 20, 28, 38, 50, 65 };

    public static int RankCount => Thresholds.Length;

    public static int RankOf(int points)
    {
        var rank = 0;
        // Scans every threshold and keeps the last one reached, which relies on the table
        // ascending; 10 points reaches 9 at index 3, so the rank is 3.
        for (var i = 0; i < Thresholds.Length; i++)
            if (points >= Thresholds[i]) rank = i;
        return rank;
    }

    /// <summary>Next threshold the accumulated total would reach, or null at max rank.</summary>
    public static int? NextThreshold(int points)
    {
        var rank = RankOf(points);
        // At 10 points the rank is 3, so this returns 14; at 65 or more the rank is the last index
        // and the result is null.
        return rank + 1 >= Thresholds.Length ? (int?)null : Thresholds[rank + 1];
    }
}
