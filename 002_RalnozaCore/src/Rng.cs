namespace Ralnoza.Core;

/// <summary>
/// Deterministic random source (SplitMix64). Same seed → same run, everywhere:
/// every random outcome in the game draws from one of these.
/// </summary>
public sealed class Rng
{
    public Rng() { }
    /// <summary>
    /// Seed 0 is accepted; the first call still mixes 0x9E3779B97F4A7C15 into the state.
    /// </summary>
    public Rng(ulong seed) => State = seed;

    public ulong State { get; set; }

    public ulong NextULong()
    {
        // The increment is written back to State before mixing, so each call advances the stream
        // by exactly one step and saving State resumes it exactly.
        ulong z = State += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>Uniform in [0, 1).</summary>
    public double NextDouble() => (NextULong() >> 11) * (1.0 / (1UL << 53));

    /// <summary>Uniform int in [0, maxExclusive).</summary>
    public int Next(int maxExclusive)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxExclusive);
        return (int)(NextDouble() * maxExclusive);
    }

    /// <summary>Uniform int in [minInclusive, maxExclusive).</summary>
    public int Next(int minInclusive, int maxExclusive)
    {
        // Equal bounds are rejected because the range would be empty.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(minInclusive, maxExclusive);
        return minInclusive + Next(maxExclusive - minInclusive);
    }

    /// <summary>True with the given probability (0..1).</summary>
    public bool Chance(double probability) => NextDouble() < probability;

    public T Pick<T>(IReadOnlyList<T> items)
    {
        if (items.Count == 0) throw new ArgumentException("Cannot pick from an empty list.", nameof(items));
        // Throws on an empty list instead of indexing, since Next(0) would throw a less specific
        // error.
        return items[Next(items.Count)];
    }

    /// <summary>Independent child stream — same parent state always yields the same child.</summary>
    public Rng Fork() => new(NextULong());
}
