namespace Ralnoza.Core.Economy;

/// <summary>
/// A way of moving credits that ties them to a named host - DEVPLAN.md > Part 3 >
/// Jobs and economy: there is no anonymous wallet; every credit has a held-long-enough
/// paper trail. Intermediaries shorten that hold (they service many clients): the
/// invoice chain is the self-service start cost, a mixer the dedicated finish and far
/// shorter. Which intermediaries exist - and so how slow "slow" is - are data.
/// </summary>
public enum LaunderingMethod
{
    /// <summary>
    /// Invoices is listed first as the self-service start cost; how long each method holds credits
    /// comes from data, not from this enum.
    /// </summary>
    Invoices,
    Mixer,
}
