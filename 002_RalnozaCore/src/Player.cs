/*
 * Holds the player's mutable record: numeric meters, two credit balances, several string sets and
 * the stored credentials. AccountKey joins the host id and the lowercased account with a slash, so
 * ("web01", "Root") gives "web01/root".
 */
namespace Ralnoza.Core;

public sealed class Credential
{
    /// <summary>
    /// FindCredential compares this exactly, unlike Account.
    /// </summary>
    public string HostId { get; set; } = "";
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class Player
{
    public double Heat { get; set; }
    public int HeatStage { get; set; }
    public double Suspicion { get; set; }
    public double Fatigue { get; set; }
    public int Alignment { get; set; }
    /// <summary>Contractor reputation.</summary>
    public int Standing { get; set; }
    public long CleanCredits { get; set; }
    public long DirtyCredits { get; set; }
    public string CivilianName { get; set; } = "";
    public string Handle { get; set; } = "";
    public HashSet<string> KnownHosts { get; set; } = new();
    public HashSet<string> ScannedHosts { get; set; } = new();
    /// <summary>
    /// FindCredential searches this list in order, so when two entries match, the earlier one is
    /// returned. It compares the host id exactly and the account ignoring case.
    /// </summary>
    public List<Credential> Credentials { get; set; } = new();
    public HashSet<string> DictionaryMisses { get; set; } = new();
    public HashSet<string> AbandonedCracks { get; set; } = new();
    public HashSet<string> BrokenKeys { get; set; } = new();

    /// <summary>The credential store's canonical key for <paramref name="account"/> on <paramref name="hostId"/>.</summary>
    public static string AccountKey(string hostId, string account) => hostId + "/" + account.ToLowerInvariant();

    /// <summary>The first stored credential matching host and user (case-insensitive), or null.</summary>
    public Credential? FindCredential(string hostId, string account) => Credentials.FirstOrDefault(c =>
        c.HostId == hostId && string.Equals(c.Account, account, StringComparison.OrdinalIgnoreCase));
}
